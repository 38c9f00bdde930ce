/*
 * Holds one remote button: its display text, the command it sends and a colour parsed from a
 * string. The keypad reads Text, Colour and RehearsalOnly to draw a pad, and sends GetUDP when the
 * pad is tapped.
 */
using Xamarin.Forms;

namespace WinterRemote
{
    public class CueButton
    {
        readonly bool _isCue;
        readonly string _command;
        readonly string _text;

        public CueButton(string text, string command, string colour, bool isCue)
        {
            _text = text;
            _command = command;
            _isCue = isCue;
            TypeConverter col = new ColorTypeConverter();
            // If the Xamarin.Forms converter rejects the colour string, the button falls back to
            // gray and construction still succeeds.
            try
            {
                Colour = (Color)col.ConvertFromInvariantString(colour);
            }
            catch
            {
                Colour = Color.Gray;
            }
        }

        public string Text
        {
            get
            {
                if (RehearsalOnly) {return "{" + _text+"}";}
                else {return _text;}
            }
        }

        public string GetUDP
        {
            get
            {
                if (_isCue)
                {
                    return "@wm_sendcue: " + _command;
                }
                else
                {
                    return "@wm_runcommand: " + _command;
                }
            }
        }

        public bool RehearsalOnly
        {
            get
            {
                // Only commands starting with "%%" count as live. Anything shorter than two
                // characters, or with another prefix, is rehearsal-only, so Text wraps it in
                // braces: text "Go" shows as "{Go}".
                if (_command.Length < 2)
                {
                    return true;
                }
                else
                {
                    return _command.Substring(0,2)!="%%";
                }
            }
        }

        public Color Colour { get; private set; }
    }
}
