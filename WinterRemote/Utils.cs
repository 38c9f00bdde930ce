/*
 * Shared static state: pages, images, chat logs, timers and the current flow, plus the
 * DivideCommand splitter every parser uses. Setting FlowString or FlowColoursString rebuilds the
 * matching Flow or FlowColours list at once.
 */
using System;
using System.Collections.Generic;

namespace WinterRemote
{
    static class Utils
    {
        public static List<PageObject> Pages = new List<PageObject>();
        public static bool deviceIsWindows = false;
        public static double deviceScreenWidth;
        public static string CurrentTimer;
        public static int FlowInterval;
        public static string RemoteName;

        private static string _flowString, _flowcoloursstring;

        /// <summary>
        /// Splits on delimit and trims each piece; with onlyFirst it splits only once. "a | b|c"
        /// gives ["a","b","c"], and "x:y:z" with onlyFirst gives ["x","y:z"]. "" gives an empty
        /// list, "a||b" keeps an empty middle piece, and a trailing delimiter adds no empty last
        /// piece.
        /// </summary>
        public static List<string> DivideCommand(string command, string delimit, bool onlyFirst)
        {
            List<string> o = new List<string>();
            int i;
            bool foundFirst = false;
            string s = command;
            while (s != "")
            {
                i = s.IndexOf(delimit);
                if (i >= 0 && foundFirst == false)
                {
                    o.Add(s.Substring(0, i).Trim());
                    s = s.Substring(i + delimit.Length, s.Length - (i + delimit.Length));
                    if (onlyFirst)
                    {
                        foundFirst = true;
                    }
                }
                else
                {
                    o.Add(s.Trim());
                    s = "";
                }

            }
            return o;
        }

        public static bool lockOutMenu = false; 
        public static List<Group> Flow = new List<Group>();
        public static Dictionary<string, ImageDef> Images = new Dictionary<string, ImageDef>();
        public static Dictionary<string, ChatChannel> ChatLogs = new Dictionary<string, ChatChannel>();
        public static Dictionary<string, string> Timers = new Dictionary<string, string>();
        public static TimeSpan FlowTime = new TimeSpan();
        public static List<string> FlowColours = new List<string>();

        public static string FlowString
        {
            get
            {
                return _flowString;
            }
            set
            {
                // Every comma token becomes a Group, healthy or not, in order.
                _flowString = value;
                Flow.Clear();
                foreach (string s in Utils.DivideCommand(value, ",", false))
                {
                    Flow.Add(new Group(s));
                }
            }
        }

        public static string FlowColoursString
        {
            get
            {
                return _flowcoloursstring;
            }
            set
            {
                // The old list is cleared before it is replaced, so code still holding it sees it
                // empty.
                _flowcoloursstring = value;
                FlowColours.Clear();
                FlowColours = Utils.DivideCommand(_flowcoloursstring, ",", false);
            }
        }
    }
}
