/*
 * Builds the remote's screen widgets from a type name and a parameter string, each wrapping one
 * Xamarin.Forms view in LayoutView. CreateInstance picks the subclass, and each constructor parses
 * its parameters and sets isHealthy to say whether they made sense. Update redraws a widget from
 * shared state in Utils and Buttons and returns whether it reports a change. It is called with
 * timeOnly true for clock refreshes and false for full ones. The keypad sends cue commands to
 * UDP.wmEP when tapped, and chat widgets request missing chat data from the same endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WinterRemote
{
    abstract class LayoutObject
    {
        public View LayoutView
        {
            get;
            set;
        }

        /// <summary>
        /// With timeOnly true, only time-dependent content should be refreshed; the keypad and chat
        /// widgets return false at once in that case, and the timer ignores the flag.
        /// </summary>
        public abstract bool Update(bool timeOnly);
        public bool isHealthy;

        /// <summary>
        /// The type is matched after lower-casing, so "Timer" and "TIMER" both build a timer. Any
        /// unrecognised type becomes a title label that shows the raw parameter string as its text.
        /// </summary>
        public static LayoutObject CreateInstance(string type, string parameters, double size)
        {
            switch (type.ToLower())
            {
                case "timer":
                    return new LO_Timer(parameters, size);
                case "chatfixed":
                    return new LO_ChatFixed(parameters, size);
                case "chatcontrol":
                    return new LO_ChatControl(parameters, size);
                case "picture":
                    return new LO_Picture(parameters, size);
                case "chatselect":
                    return new LO_ChatSelect(parameters, size);
                case "keypad":
                    return new LO_Keypad(parameters, size);
                case "imagebutton":
                    return new LO_ImageButton(parameters, size);
                default:
                    return new LO_Title(parameters, size);
            }
        }

        public double SizeMultiplier = 1;
    }

    class LO_Title : LayoutObject
    {
        public LO_Title(string parameters, double size)
        {
            // The title font scales directly with size: a size of 600 gives a 30-point font.
            LayoutView = new Label 
            { 
                Text = parameters,
                TextColor = Color.White,
                FontSize = size / 20,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            isHealthy = true;
        }

        public override bool Update(bool timeOnly)
        {
            return false;
        }
    }

    class LO_Keypad : LayoutObject
    {
        readonly int _page;
        readonly int _offset;
        readonly Button[] Pads;

        public LO_Keypad(string prms, double size)
        {
            List<string> parameters = Utils.DivideCommand(prms, ",", false);
            // Parameters must be exactly "page,offset", both integers; anything else leaves _page
            // and _offset at zero and the widget unhealthy.
            if (parameters.Count == 2 && int.TryParse(parameters[0], out int p) && int.TryParse(parameters[1], out int o))
            {
                // The offset may be at most Count-4, so the four pads at offset to offset+3 stay
                // inside one page of Buttons.cueButtons. With a Count of 20, offsets 0 to 16 are
                // accepted, and 16 covers slots 16 to 19.
                if (p >= 0 && p < Buttons.Pages && o >= 0 && o <= Buttons.Count-4)
                {
                    _page = p;
                    _offset = o;
                    isHealthy = true;
                }
                else
                {
                    isHealthy = false; 
                }
            }
            else
            {
                isHealthy = false;
            }
            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Padding = 5, 
                BackgroundColor = Color.FromRgb(0.2,0.2,0.2)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            LayoutView = grid;

            // Pad a always shows cue slot _offset+a; the grid puts pads 0 and 1 on the top row and
            // pads 2 and 3 on the bottom row.
            Pads = new Button[4];
            for (int a = 0; a < 4; a++)
            {
                Pads[a] = new Button
                {
                    FontSize = size / UIScaleDivisors.MediumFont
                };
                Pads[a].Clicked += HandleKeypadButton;
            }
            grid.Children.Add(Pads[0], 0, 0);
            grid.Children.Add(Pads[1], 1, 0);
            grid.Children.Add(Pads[2], 0, 1);
            grid.Children.Add(Pads[3], 1, 1);
        }

        public override bool Update(bool timeOnly)
        {
            // Keypad content does not depend on time, so clock refreshes leave the pads untouched.
            if (!timeOnly)
            {
                for (int a = 0; a < 4; a++)
                {
                    if (Buttons.cueButtons[_page, _offset + a] != null)
                    {
                        Pads[a].Text = Buttons.cueButtons[_page, _offset + a].Text;
                        Pads[a].BackgroundColor = Buttons.cueButtons[_page, _offset + a].Colour;
                        // Rehearsal-only cues are drawn plain and live cues bold, alongside the
                        // braces that CueButton.Text adds.
                        if (Buttons.cueButtons[_page, _offset + a].RehearsalOnly)
                        {
                            Pads[a].FontAttributes = FontAttributes.None;
                        }
                        else
                        {
                            Pads[a].FontAttributes = FontAttributes.Bold;
                        }
                    }
                    else
                    {
                        // Empty slots get a fixed placeholder so a pad that once held a cue is
                        // cleared.
                        Pads[a].Text = "Un- assigned";
                        Pads[a].BackgroundColor = Color.DarkGray;
                        Pads[a].FontAttributes = FontAttributes.None;
                    }
                }
                // A full refresh reports a change even when every pad already showed the same
                // content.
                return true;
            }
            else
            {
                return false;
            }
        }

        private void HandleKeypadButton(object sender, EventArgs ags)
        {
            // The tapped pad's index is the cue slot offset; a sender that is not one of Pads
            // gives -1 and is ignored.
            int a = Array.IndexOf(Pads, sender as Button);
            if (a >= 0)
            {
                // The slot is checked again at tap time because it may have been cleared since the
                // last Update.
                if (Buttons.cueButtons[_page, a+_offset] != null)
                {
                    UDP.SendUdp(Buttons.cueButtons[_page, a+_offset].GetUDP, UDP.wmEP.Address, UDP.wmEP.Port);
                }
            }
        }

    }

    class LO_Timer : LayoutObject
    {
        public List<Label> Labels;
        public int ToPoint { get; private set; }

        public LO_Timer(string parameters, double size)
        {
            // The single integer parameter is the index into Utils.Flow of the group shown in the
            // bottom label; the two labels above show the groups before it.
            if (int.TryParse(parameters, out int k))
            {
                ToPoint = k;
                Labels = new List<Label>();
                LayoutView = new StackLayout();
                (LayoutView as StackLayout).VerticalOptions = LayoutOptions.FillAndExpand;
                (LayoutView as StackLayout).HorizontalOptions = LayoutOptions.FillAndExpand;
                for (int i = 0; i < 3; i++)
                {
                    Label l = new Label
                    {
                        FontSize = size / UIScaleDivisors.LargeFont, 
                        BackgroundColor = Color.White,
                        Text = "Timer Label",
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center
                    };
                    Labels.Add(l);
                    (LayoutView as StackLayout).Children.Add(l);
                }
                isHealthy = true;
            }
            else
            {
                isHealthy = false;
            }

            
        }

        /// <summary>
        /// Runs on every refresh, clock-only or full, because the minutes in each label change with
        /// Utils.FlowTime.
        /// </summary>
        public override bool Update(bool timeOnly)
        {
            bool updated = false;
            
            for (int k = 0; k < Labels.Count; k++)
            {
                string text = "";
                Color col = Color.Black;
                // The elapsed minutes are capped at 10 before being subtracted from each group's
                // wait.
                int minLeft = Math.Min(10, Utils.FlowTime.Minutes);
                // Label k reads group ToPoint-k and writes to label Count-(k+1), so k = 0 fills
                // the bottom label with group ToPoint and k = 2 fills the top label with group
                // ToPoint-2.
                int g = ToPoint - k;
                int l = Labels.Count - (k+1);
                // Indices outside Utils.Flow keep empty text on a black background.
                if (g >= 0 && g < Utils.Flow.Count)
                {
                    if (Utils.Flow[g].ID.ToLower() == "empty")
                    {
                        text = "-- Empty Group --";
                        col = Color.LightGray;
                    }
                    else
                    {
                        col = Utils.Flow[g].Colour.LightColour;
                        // Group k waits FlowInterval*(k+1) minus the capped minutes: with
                        // FlowInterval 10 and FlowTime.Minutes 3, the bottom label reads 7 minutes
                        // and the next one up reads 17.
                        text = Utils.Flow[g].ID + " (" + Utils.Flow[g].Size + ") - " + ((Utils.FlowInterval * (k + 1)) - minLeft) + " minutes";
                    }
                }

                // The label's colours are rewritten only together with a text change, and the
                // method reports true if any label changed.
                if (Labels[l].Text != text)
                {
                    Labels[l].TextColor = Color.Black;
                    Labels[l].BackgroundColor = col;
                    Labels[l].Text = text;
                    updated = true;
                }
            }
            return updated;
        }
    }

    class LO_ChatFixed : LayoutObject
    {
        readonly string _channel;
        readonly string Description;
        readonly int _channelGroupIndex;
        readonly Button ChatButton;
        readonly Label ChatText;
        readonly ScrollView ChatScroll;
        readonly bool ChannelIsDynamic;

        bool _isLive;

        public LO_ChatFixed(string prms, double size)
        {
            // Parameters are "channel,description", where the channel is "@name" for a fixed chat
            // channel or "#n" for the group at index n of Utils.Flow.
            List<string> parameters = Utils.DivideCommand(prms, ",", true);
            if (parameters.Count == 2)
            {
                if (parameters[0].StartsWith("@"))
                {
                    ChannelIsDynamic = false;
                    isHealthy = true;
                    _channel = parameters[0].Substring(1);
                }
                else if (parameters[0].StartsWith("#"))
                {
                    ChannelIsDynamic = true;
                    _channel = parameters[0].Substring(1);
                    // A dynamic channel is healthy only if the part after "#" parses as an
                    // integer; the index is not range-checked here because Utils.Flow can change
                    // later.
                    isHealthy = int.TryParse(_channel, out _channelGroupIndex);
                }
                else
                {
                    // "void" stands for an unusable channel spec; Channel returns the same value
                    // for an out-of-range group index.
                    _channel = "void";
                    isHealthy = false;
                }
                Description = parameters[1];
            }
            else
            {
                _channel = "void";
                isHealthy = false;
            }

            LayoutView = new StackLayout();
            (LayoutView as StackLayout).VerticalOptions = LayoutOptions.FillAndExpand;
            (LayoutView as StackLayout).HorizontalOptions = LayoutOptions.FillAndExpand;

            ChatText = new Label 
            { 
                HorizontalOptions = LayoutOptions.FillAndExpand, 
                VerticalOptions = LayoutOptions.FillAndExpand, 
                HorizontalTextAlignment = TextAlignment.Start, 
                VerticalTextAlignment = TextAlignment.Start, 
                Text = "Wating...", 
                TextColor = Color.Black, 
                FontSize = size / UIScaleDivisors.SmallFont
            };
            ChatButton = new Button 
            { 
                HorizontalOptions = LayoutOptions.FillAndExpand, 
                VerticalOptions = LayoutOptions.Center, 
                FontSize = size / UIScaleDivisors.MediumFont,
                HeightRequest = size/UIScaleDivisors.ChatButtonHeight,
                FontAttributes= FontAttributes.Bold
            };
            ChatButton.Clicked += HandleChatButton;

            ChatScroll = new ScrollView
            {
                Content = ChatText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            (LayoutView as StackLayout).Children.Add(ChatScroll);
            (LayoutView as StackLayout).Children.Add(ChatButton);
        }

        /// <summary>
        /// A dynamic channel is resolved on every read, so the widget follows whichever group
        /// currently sits at that Flow index.
        /// </summary>
        public string Channel
        {
            get
            {
                if (!ChannelIsDynamic)
                {
                    return _channel;
                }
                else
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].ID;
                    }
                    else
                    {
                        return "void";
                    }
                }
            }
        }

        /// <summary>
        /// Fixed channels and out-of-range indices are drawn gray; a dynamic channel takes its
        /// group's colour.
        /// </summary>
        public NamedColour Colour
        {
            get
            {
                if (!ChannelIsDynamic)
                {
                    return new NamedColour("Gray");
                }
                else
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].Colour;
                    }
                    else
                    {
                        return new NamedColour("Gray");
                    }
                }
            }
        }

        public string Size
        {
            get
            {
                if (!ChannelIsDynamic)
                {
                    return "N/A";
                }
                else
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].Size.ToString();
                    }
                    else
                    {
                        return "error";
                    }
                }
            }
        }

        public int ChannelGroupIndex
        {
            get
            {
                return _channelGroupIndex;
            }
        }

        private void HandleChatButton(object sender, EventArgs ags)
        {
            // Taps do nothing until Update has found the channel in Utils.ChatLogs and set
            // _isLive.
            if (ChatButton.Text != "---" && _isLive)
            {
                // The dialogue is opened on the main thread and relies on MainPage being the
                // RemotePage that App sets at start-up.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ((RemotePage)Xamarin.Forms.Application.Current.MainPage).ChatDialogue(Channel);
                });
            }
        }

        public override bool Update(bool timeOnly)
        {
            if (!timeOnly)
            {
                string buttonText;
                string chatText;
                // Chat logs are looked up by the lower-cased channel name.
                if (Utils.ChatLogs.TryGetValue(Channel.ToLower(), out ChatChannel c))
                {
                    // Channel exists...
                    if (ChannelIsDynamic)
                    {
                        // Dynamic channels show the log's alias when it has one, otherwise the
                        // group ID, followed by the group size.
                        if (c.Alias != "")
                        {
                            buttonText = Description + ": " + c.Alias + " (" + Size + ")";
                        }
                        else
                        {
                            buttonText = Description + ": " + Channel + " (" + Size + ")";
                        }
                    }
                    else
                    {
                        buttonText = Description + ": " + Channel;
                    }
                    chatText = c.Text;
                    _isLive = true;
                }
                else
                {
                    // A channel named "empty" (in any case) is shown as empty and never requested.
                    if (Channel.ToLower() == "empty")
                    {
                        buttonText = Description + ": Empty";
                        chatText = "";
                        _isLive = false;
                    }
                    else
                    {
                        buttonText = Description + ": no data";
                        chatText = "waiting for data...";
                        _isLive = false;
                        // While the channel has no log, a request goes to UDP.wmEP on every full
                        // refresh until data arrives.
                        UDP.SendUdp("@wm_requestchat:" + Channel, UDP.wmEP.Address, UDP.wmEP.Port);
                    }
                }
                // The widget is redrawn only when the button or chat text differs, then scrolled
                // to the end so the newest chat lines are visible.
                if (buttonText != ChatButton.Text || chatText != ChatText.Text)
                {
                    ChatButton.Text = buttonText;
                    ChatButton.BackgroundColor = Colour.Colour;
                    ChatText.Text = chatText;
                    ChatText.BackgroundColor = Colour.LightColour;
                    ChatScroll.ScrollToAsync(ChatText, ScrollToPosition.End, false);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
