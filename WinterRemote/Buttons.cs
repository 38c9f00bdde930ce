/*
 * Static state for the cue-button pages, read and written by RemotePage's cue-button command
 * handlers.
 */
using Xamarin.Forms;

namespace WinterRemote
{
    static class Buttons {
        public static int Pages;
        public static int Count;
        public static int CurrentPage;
        public static int X, Y;
        public static CueButton[,] cueButtons;
        public static double UIWidth;
    }
}
