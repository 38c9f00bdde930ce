/*
 * Builds three layout widgets for a remote-control page. Each is a LayoutObject that exposes a
 * view through LayoutView, a health flag and Update(timeOnly). LO_ChatControl and LO_ChatSelect
 * show the chat log of a group taken from Utils.Flow by index. They read the text from
 * Utils.ChatLogs, ask for missing channels over UDP, and pass button presses to dialogues on the
 * RemotePage main page. LO_ChatSelect differs by stepping its index through a fixed range.
 * LO_Picture paints a named image from Utils.Images with a coloured, captioned circle for each
 * blob, and all three ignore time-only updates.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace WinterRemote
{
    /// <summary>
    /// Chat panel for one group in Utils.Flow, chosen by a fixed index given as "#N". It shows the
    /// group's log, opens the chat dialogue, and collects a pending colour, time and size that
    /// CONFIRM sends as one change message.
    /// </summary>
    internal class LO_ChatControl : LayoutObject
    {
        // Private data
        private readonly string _channel;
        /// <summary>
        /// Prefix for every chat button caption; a description of "Left" gives captions such as
        /// "Left: G1 (4)".
        /// </summary>
        private readonly string Description;
        /// <summary>
        /// Index into Utils.Flow. It is read on every property access, so the panel follows
        /// whatever group sits at that slot when the list changes.
        /// </summary>
        private readonly int _channelGroupIndex; // if channel is dynamic
        /// <summary>
        /// Set only by Update, and true only when a chat log exists for the channel; all button
        /// handlers do nothing while it is false.
        /// </summary>
        private bool _isLive;

        // Chat Controls
        private readonly Button ChatButton;
        private readonly Button NewColourButton;
        private readonly Button NewSizeButton;
        private readonly Button NewCommitButton;
        private readonly TimePicker NewTimePicker;
        private readonly Label ChatText;
        private readonly Label UpdateLabel;
        private readonly Grid NewDataGrid;
        private readonly ScrollView ChatScroll;

        //local state
        private readonly bool ChannelIsDynamic;
        /// <summary>
        /// Pending colour for the CONFIRM message; Update overwrites it with the group's current
        /// colour whenever the button caption changes.
        /// </summary>
        private NamedColour _newColour = new NamedColour("Gray");
        /// <summary>
        /// Pending size, which stays -1 until NewSize accepts a value from 0 to 20.
        /// </summary>
        private int _newSize = -1;



        // Control Methods
        public LO_ChatControl(string prms, double size)
        {
            // Splits "ID/#DynamicIndex,Description" on commas. Only the "#N" form with an integer
            // N yields a healthy control: "#2,Left" gives index 2 and description "Left", while
            // "#x,Left" or a plain ID leaves it unhealthy. The widgets are built either way.
            List<string> cmd = Utils.DivideCommand(prms, ",", false);
            // COMMAND FORMAT: LO_ChatControl(ID/#DynamicIndex,Description)

            // parse params
            if (cmd.Count == 2)
            {
                if (cmd[0].StartsWith("#"))
                {
                    // dynamic channel based on channelGroup index
                    ChannelIsDynamic = true;
                    // Strips the leading '#' so that "#2" parses to 2.
                    _channel = cmd[0].Substring(1);
                    isHealthy = Int32.TryParse(_channel, out _channelGroupIndex);
                }
                else
                {
                    _channel = "void";
                    // A plain ID is rejected and the channel becomes "void".
                    isHealthy = false; // not supported yet
                }
                Description = cmd[1];
            }
            else
            {
                _channel = "void";
                isHealthy = false;
            }

            // layout
            LayoutView = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Chat Controls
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

            // The caption is empty until the first full Update sets it, and Update compares
            // against it to detect changes.
            ChatButton = new Button
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontSize = size / UIScaleDivisors.MediumFont,
                HeightRequest = size / UIScaleDivisors.ChatButtonHeight,
                FontAttributes = FontAttributes.Bold
            };
            ChatButton.Clicked += HandleChatButton;

            // Wraps the log label so long logs can scroll; Update scrolls to the end after each
            // text change.
            ChatScroll = new ScrollView
            {
                Content = ChatText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            NewColourButton = new Button
            {
                Text = "Colour",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            // The colour, size and CONFIRM buttons share one handler, which tells them apart by
            // sender.
            NewColourButton.Clicked += HandleGroupValueChangeButton;

            NewSizeButton = new Button
            {
                Text = "Size",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            NewSizeButton.Clicked += HandleGroupValueChangeButton;

            NewCommitButton = new Button
            {
                Text = "CONFIRM",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont,
                BackgroundColor = Color.White
            };
            NewCommitButton.Clicked += HandleGroupValueChangeButton;

            // Holds the pending time for CONFIRM. It starts at 12:00 and is reset to the group's
            // time by Update whenever the caption changes.
            NewTimePicker = new TimePicker
            {
                Format = "HH:mm",
                Time = new TimeSpan(12, 0, 0),
                BackgroundColor = Color.LightBlue,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            NewTimePicker.PropertyChanged += OnTimePickerPropertyChanged;

            // Two-by-two grid: colour and time in the top row, size and CONFIRM in the bottom row.
            NewDataGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Padding = 5,
                BackgroundColor = Color.FromRgb(0.2, 0.2, 0.2)
            };
            NewDataGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.Children.Add(NewColourButton, 0, 0);
            NewDataGrid.Children.Add(NewTimePicker, 1, 0);
            NewDataGrid.Children.Add(NewSizeButton, 0, 1);
            NewDataGrid.Children.Add(NewCommitButton, 1, 1);

            UpdateLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start,
                Text = "Update Group Details",
                TextColor = Color.White,
                BackgroundColor = Color.FromRgb(0.2, 0.2, 0.2),
                FontSize = size / UIScaleDivisors.MediumFont
            };

            // compile
            (LayoutView as StackLayout).Children.Add(ChatScroll);
            (LayoutView as StackLayout).Children.Add(ChatButton);
            (LayoutView as StackLayout).Children.Add(UpdateLabel);
            (LayoutView as StackLayout).Children.Add(NewDataGrid);
        }


        // public getters and setters
        public string Channel
        {
            // Resolves the group ID live from Utils.Flow and gives "void" when the index is
            // outside the list. A non-dynamic channel returns the stored value, which the
            // constructor sets to "void".
            get
            {
                if (ChannelIsDynamic)
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].ID;
                    }
                    else return "void";
                }
                else return _channel;
            }
        }

        public NamedColour Colour
        {
            get
            {
                // Gray is the fallback whenever no group backs the control; Update uses this
                // colour for the button and log backgrounds.
                if (ChannelIsDynamic)
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].Colour;
                    }
                    else return new NamedColour("Gray");
                }
                else return new NamedColour("Gray");
            }
        }
        public TimeSpan Time
        {
            get
            {
                // Returns a zero TimeSpan when the index is outside Utils.Flow.
                if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                {
                    return Utils.Flow[_channelGroupIndex].Time;
                }
                else return new TimeSpan(0);
            }
        }
        public string Size
        {
            get
            {
                // Returns "error" for an out-of-range index and "N/A" for a fixed channel. Neither
                // parses as a number, so copying them into NewSize leaves the pending size
                // unchanged.
                if (ChannelIsDynamic)
                {
                    if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                    {
                        return Utils.Flow[_channelGroupIndex].Size.ToString();
                    }
                    else return "error";
                }
                else return "N/A";
            }
        }

        public string NewSize
        {
            get { return _newSize.ToString(); }
            set
            {
                // Accepts only integers from 0 to 20. Any other text, such as "21", "-1" or
                // "error", is ignored and leaves both the value and the caption as they were.
                if (Int32.TryParse(value, out int num))
                {
                    if (num >= 0 && num < 21)
                    {
                        _newSize = num;
                        NewSizeButton.Text = "Size: " + _newSize.ToString();
                    }
                }
            }
        }

        public NamedColour NewColour
        {
            get { return _newColour; }
            set
            {
                _newColour = value;
                // A group whose ID is "empty", in any letter case, shows "---" instead of a colour
                // name.
                if (Channel.ToLower() == "empty") { NewColourButton.Text = "---"; }
                else { NewColourButton.Text = _newColour.Name; }
                NewColourButton.BackgroundColor = _newColour.Colour;
            }
        }

        private void OnTimePickerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Time") { }
        }

        // Child Element Event Handle Methods

        private void HandleChatButton(object sender, EventArgs ags)
        {
            // Opens the chat dialogue only after Update has found a log for the channel. The call
            // is queued on the main thread and casts the main page to RemotePage.
            if (ChatButton.Text != "---" && _isLive)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    (Application.Current.MainPage as RemotePage).ChatDialogue(Channel);
                });
            }
        }

        private void HandleGroupValueChangeButton(object sender, EventArgs ags)
        {
            if (_isLive)
            {
                // Passing true asks the dialogue for a colour and false asks for a size. The
                // dialogue gets this control so it can set NewColour or NewSize.
                if (sender == NewColourButton)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        (Application.Current.MainPage as RemotePage).GroupChangeDialogue(this, true);
                    });
                }
                else if (sender == NewSizeButton)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        (Application.Current.MainPage as RemotePage).GroupChangeDialogue(this, false);
                    });
                }
                else if (sender == NewCommitButton)
                {
                    // Sends only when at least one pending value differs from the group's current
                    // one. The message is "@wm_changegroup:" followed by channel, colour name,
                    // time and size joined by '|', e.g. "@wm_changegroup:G1|Gray|13:30:00|5",
                    // since TimeSpan.ToString renders 13:30 as "13:30:00".
                    if (NewTimePicker.Time != Time || NewSize != Size || NewColour != Colour)
                    {
                        UDP.SendUdp("@wm_changegroup:" + Channel + "|" + NewColour.Name + "|" + NewTimePicker.Time.ToString() + "|" + NewSize, UDP.wmEP.Address, UDP.wmEP.Port);
                    }
                }
            }
        }



        // Methods called on xaml elements by parent page

        public override bool Update(bool timeOnly)
        {

            // A time-only update changes nothing here and returns false. A full update rebuilds
            // the button and log text and returns true only if either differs from what is shown.
            if(!timeOnly)
            {
                // new state code defaults
                string stateButton;
                string stateLabel;

                // Chat logs are keyed by the lower-case channel, so "G1" is looked up as "g1".
                if (Utils.ChatLogs.TryGetValue(Channel.ToLower(), out ChatChannel chatData))
                {
                    // We have data!
                    if (ChannelIsDynamic)
                    {
                        // A non-empty alias replaces the group ID in the caption. For example,
                        // description "Left", ID "G1", no alias and size 4 give "Left: G1 (4)".
                        if (chatData.Alias != "")
                        {
                            stateButton = Description + ": " + chatData.Alias + " (" + Size + ")";
                        }
                        else
                        {
                            stateButton = Description + ": " + Channel + " (" + Size + ")";
                        }
                    }
                    else
                    {
                        stateButton = Description + ": " + Channel;
                    }
                    stateLabel = chatData.Text;
                    _isLive = true;
                }
                else if (Channel.ToLower() == "empty")
                {
                    // An "empty" group has no log to show and is not live.
                    stateButton = Description + ": Empty";
                    stateLabel = "";
                    _isLive = false;
                }
                else
                {
                    // we do not have this chat channel yet
                    stateButton = Description + ": no data";
                    stateLabel = "waiting for data...";
                    _isLive = false;
                    // This request is sent again on every full update until the log arrives,
                    // because the channel stays in this branch until then.
                    UDP.SendUdp("@wm_requestchat:" + Channel, UDP.wmEP.Address, UDP.wmEP.Port);
                }

                // A new caption means a different group or changed details, so the pending colour,
                // size and time are reset to the group's current values. This runs before the
                // caption is overwritten below, because it relies on the old text.
                if (stateButton != ChatButton.Text)
                {
                    NewColour = Colour;
                    NewSize = Size;
                    NewSizeButton.BackgroundColor = Color.LightGray;
                    NewTimePicker.Time = Time;
                }

                // Update xaml elements
                if (stateButton != ChatButton.Text || stateLabel != ChatText.Text)
                {
                    ChatButton.Text = stateButton;
                    ChatButton.BackgroundColor = Colour.Colour;
                    ChatText.Text = stateLabel;
                    ChatText.BackgroundColor = Colour.LightColour;
                    // Keeps the newest chat lines in view; the returned task is not awaited.
                    ChatScroll.ScrollToAsync(ChatText, position: ScrollToPosition.End, animated: false);
                    return true;
                }
            }

            return false;
        }

    }


    /// <summary>
    /// Chat panel that pages through a range of Utils.Flow groups with &lt;&lt;&lt; and
    /// &gt;&gt;&gt; buttons. It shows the selected group's log and offers a dialogue to change the
    /// group's size.
    /// </summary>
    internal class LO_ChatSelect : LayoutObject
    {
        // Private data
        private readonly string Description;
        /// <summary>
        /// Inclusive bounds of the selectable indices; the panel starts at the maximum.
        /// </summary>
        private readonly int _maxGroupIndex;
        private readonly int _minGroupIndex;
        /// <summary>
        /// Current index, moved one step at a time by HandleScrollButton and kept within min..max.
        /// </summary>
        private int _channelGroupIndex; // if channel is dynamic
        private bool _isLive;

        // Chat Controls
        private readonly Button ChatButton;
        private readonly Button IncButton;
        private readonly Button DecButton;
        private readonly Button NewSizeButton;
        private readonly Label ChatText;
        private readonly Label SelectLabel;
        private readonly Grid NewDataGrid;
        private readonly ScrollView ChatScroll;

        //local state
        private int _newSize = -1;

        // Control Methods
        public LO_ChatSelect(string prms, double size)
        {
            // Expects "min,max,Description" with two integers; "1,4,Right" selects groups 1 to 4
            // and starts at group 4.
            List<string> cmd = Utils.DivideCommand(prms, ",", false);
            // COMMAND FORMAT: LO_ChatSelect(FlowMinIndex#,FlowMaxIndex#,Description)

            // parse params
            if (cmd.Count == 3)
            {
                isHealthy = Int32.TryParse(cmd[0], out _minGroupIndex);
                isHealthy &= Int32.TryParse(cmd[1], out _maxGroupIndex);
                _channelGroupIndex = _maxGroupIndex;
                // The range must be non-empty and lie within the groups loaded at construction
                // time, so the maximum must be below Flow.Count.
                if (_minGroupIndex >= _maxGroupIndex || _minGroupIndex < 0 || _maxGroupIndex >= Utils.Flow.Count)
                { isHealthy = false; }
                Description = cmd[2];
            }
            else
            {
                isHealthy = false;
            }

            // layout
            LayoutView = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // An unhealthy control stops here with an empty StackLayout, and its child controls
            // stay null.
            if (!isHealthy)
            {
                return;
            }

            // Chat Controls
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
                HeightRequest = size / UIScaleDivisors.ChatButtonHeight,
                FontAttributes = FontAttributes.Bold
            };
            ChatButton.Clicked += HandleChatButton;

            ChatScroll = new ScrollView
            {
                Content = ChatText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            NewSizeButton = new Button
            {
                Text = "Size",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            NewSizeButton.Clicked += HandleGroupValueChangeButton;

            DecButton = new Button
            {
                Text = "<<<",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            DecButton.Clicked += HandleScrollButton;

            IncButton = new Button
            {
                Text = ">>>",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = size / UIScaleDivisors.DataButtonHeight,
                FontSize = size / UIScaleDivisors.MediumFont
            };
            IncButton.Clicked += HandleScrollButton;


            NewDataGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Padding = 5,
                BackgroundColor = Color.FromRgb(0.2, 0.2, 0.2)
            };
            NewDataGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            NewDataGrid.Children.Add(DecButton, 0, 1);
            NewDataGrid.Children.Add(IncButton, 1, 1);
            // The size button spans both columns of the top row, and the two arrow buttons share
            // the bottom row.
            NewDataGrid.Children.Add(NewSizeButton, 0, 2, 0, 1);

            SelectLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start,
                Text = "Group X of X",
                TextColor = Color.White,
                BackgroundColor = Color.FromRgb(0.2, 0.2, 0.2),
                FontSize = size / UIScaleDivisors.MediumFont
            };

            // compile
            (LayoutView as StackLayout).Children.Add(ChatScroll);
            (LayoutView as StackLayout).Children.Add(ChatButton);
            (LayoutView as StackLayout).Children.Add(SelectLabel);
            (LayoutView as StackLayout).Children.Add(NewDataGrid);
        }


        // public getters and setters
        public string Channel
        {
            get
            {
                // Uses the same live lookup as Colour, Size and Time, and gives "void" for an
                // out-of-range index.
                if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                {
                    return Utils.Flow[_channelGroupIndex].ID;
                }
                else return "void";
            }
        }

        public NamedColour Colour
        {
            get
            {
                if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                {
                    return Utils.Flow[_channelGroupIndex].Colour;
                }
                else return new NamedColour("Gray");
            }
        }

        public string Size
        {
            get
            {
                if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                {
                    // Returns "error" for an out-of-range index; that text does not parse, so
                    // NewSize ignores it.
                    return Utils.Flow[_channelGroupIndex].Size.ToString();
                }
                else return "error";
            }
        }

        public string NewSize
        {
            get { return _newSize.ToString(); }
            set
            {
                // Accepts only integers from 0 to 20; any other input is ignored and leaves the
                // value and caption unchanged.
                if (Int32.TryParse(value, out int num))
                {
                    if (num >= 0 && num < 21)
                    {
                        _newSize = num;
                        NewSizeButton.Text = "Size: " + _newSize.ToString();
                    }
                }
            }
        }

        public TimeSpan Time
        {
            get
            {
                if (_channelGroupIndex >= 0 && _channelGroupIndex < Utils.Flow.Count)
                {
                    return Utils.Flow[_channelGroupIndex].Time;
                }
                else return new TimeSpan(0);
            }
        }

        // Child Element Event Handle Methods

        private void HandleChatButton(object sender, EventArgs ags)
        {
            // Opens the chat dialogue only while the selected group has a log. The call is queued
            // on the main thread and casts the main page to RemotePage.
            if (ChatButton.Text != "---" && _isLive)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    (Application.Current.MainPage as RemotePage).ChatDialogue(Channel);
                });
            }
        }

        private void HandleScrollButton(object sender, EventArgs ags)
        {
            // A step is refused at either bound, so the index never leaves min..max. A full Update
            // runs straight away so the caption and log follow the newly selected group.
            if (sender == DecButton && _channelGroupIndex > _minGroupIndex)
            {
                _channelGroupIndex--;
                Update(false);
            }
            else if (sender == IncButton && _channelGroupIndex < _maxGroupIndex)
            {
                _channelGroupIndex++;
                Update(false);
            }
        }

        private void HandleGroupValueChangeButton(object sender, EventArgs ags)
        {
            if (_isLive)
            {
                // The dialogue is queued on the main thread, while the echo carrying the current
                // size is sent at once.
                Device.BeginInvokeOnMainThread(() =>
                {
                    (Application.Current.MainPage as RemotePage).GroupSizeDialogue(this);
                });
                UDP.SendUdp("@wm_echo: Old Group Size - " + Size, UDP.wmEP.Address, UDP.wmEP.Port);
            }
        }

        // Methods called on xaml elements by parent page
        public override bool Update(bool timeOnly)
        {
            if(!timeOnly) // group change so most recalc
            {
                // Counts the position from the minimum. With min 1 and max 4, index 4 gives "Group
                // 3 of 3" and index 1 gives "Group 0 of 3".
                SelectLabel.Text = "Group " + (_channelGroupIndex - _minGroupIndex).ToString() + " of " + (_maxGroupIndex - _minGroupIndex).ToString();

                // new state code defaults
                string stateButton;
                string stateLabel;

                // Chat logs are keyed by the lower-case channel.
                if (Utils.ChatLogs.TryGetValue(Channel.ToLower(), out ChatChannel chatData))
                {
                    // We have data!
                    if (chatData.Alias != "")
                    {
                        stateButton = Description + ": " + chatData.Alias + " (" + Size + ")";
                    }
                    else
                    {
                        stateButton = Description + ": " + Channel + " (" + Size + ")";
                    }
                    stateLabel = chatData.Text;
                    _isLive = true;
                }
                else if (Channel.ToLower() == "empty")
                {
                    stateButton = Description + ": Empty";
                    stateLabel = "";
                    _isLive = false;
                }
                else
                {
                    // we do not have this chat channel yet
                    stateButton = Description + ": no data";
                    stateLabel = "waiting for data...";
                    _isLive = false;
                    // This request is sent again on every full update until the log for this group
                    // arrives.
                    UDP.SendUdp("@wm_requestchat:" + Channel, UDP.wmEP.Address, UDP.wmEP.Port);
                }

                // When the caption changes, the pending size is reset to the group's size. This
                // check runs before the caption is overwritten below.
                if (stateButton != ChatButton.Text)
                {
                    NewSize = Size;
                    NewSizeButton.BackgroundColor = Color.LightGray;
                }

                // Update xaml elements
                if(stateButton != ChatButton.Text || stateLabel != ChatText.Text)
                {
                    ChatButton.Text = stateButton;
                    ChatButton.BackgroundColor = Colour.Colour;
                    ChatText.Text = stateLabel;
                    ChatText.BackgroundColor = Colour.LightColour;
                    ChatScroll.ScrollToAsync(ChatText, position: ScrollToPosition.End, animated: false);
                    return true;
                }
            }

            return false;
        }

    }


    /// <summary>
    /// Canvas view that paints a named image from Utils.Images, scaled to fill the view and
    /// overlaid with one coloured, captioned circle per blob.
    /// </summary>
    internal class LO_Picture: LayoutObject
    {
        private readonly SKCanvasView cv;
        /// <summary>
        /// May be null until the image is registered; the paint handler retries the lookup.
        /// </summary>
        private ImageDef id;
        private readonly string idName;
        /// <summary>
        /// Copy of the source bitmap with the markers drawn on it, kept so it can be disposed on
        /// the next paint.
        /// </summary>
        private SKBitmap bm;


        public LO_Picture(string parameters, double size)
        {
            cv = new SKCanvasView();
            cv.PaintSurface += OnCanvasViewPaintSurface;

            idName = parameters;
            // The lookup may fail if the image is not registered yet; the control is marked
            // healthy regardless.
            Utils.Images.TryGetValue(idName, out id);

            LayoutView = cv;
            isHealthy = true;
        }

        public override bool Update(bool timeOnly)
        {
            if(!timeOnly)
            {
                cv.InvalidateSurface(); // Invalidate surface every update
            }
            // Returns true for every full update, because each full update requests a repaint.
            return !timeOnly;
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();


            // Retries the lookup on each paint until the image appears.
            if (id == null)
            {
                Utils.Images.TryGetValue(idName, out id);
            }
            if (id != null)
            {
                // Until the image reports Loaded, the view is only cleared.
                if (id.Loaded)
                {
                    // The markers are drawn on a copy, so the source bitmap stays free of them and
                    // each repaint starts from the clean image. The previous copy held in bm is
                    // released and replaced on every paint.
                    bm?.Dispose();
                    bm = id.IdBitmap.Copy();
                    SKCanvas gl = new SKCanvas(bm);
                    foreach(ImageBlob blob in id.Blobs)
                    {
                        // Blobs whose index falls outside Utils.Flow are skipped.
                        if (blob.Index >= 0 && blob.Index < Utils.Flow.Count)
                        {
                            SKPaint bp = new SKPaint
                            {
                                Color = Utils.Flow[blob.Index].Colour.Colour.ToSKColor()
                            };
                            SKPaint tp = new SKPaint
                            {
                                Color = SKColors.Black
                            };
                            string blobString = Utils.Flow[blob.Index].BlobString;

                            // Blob X, Y and Size are in bitmap pixels, and Size is used as the
                            // circle radius.
                            gl.DrawCircle(blob.X, blob.Y, blob.Size, bp);
                            float scaler = tp.MeasureText(blobString);
                            // Scales the font linearly so the text width becomes 1.6 times the
                            // radius. If a starting TextSize of 12 measures 30 px wide and the
                            // radius is 25, TextSize becomes 1.6 × 25 × 12 / 30 = 16 and the width
                            // about 40.
                            tp.TextSize = 1.6f * blob.Size * tp.TextSize / scaler;
                            SKRect bounds = new SKRect();
                            tp.MeasureText(blobString, ref bounds);
                            // Bounds are relative to the text origin on the baseline, so
                            // subtracting their midpoint centres the text on the circle. MidY is
                            // negative for text above the baseline, which moves the baseline down.
                            float textX = blob.X - bounds.MidX;
                            float textY = blob.Y - bounds.MidY;

                            gl.DrawText(blobString, textX, textY, tp); // remember fontbase is off bottom
                            bp.Dispose();
                            tp.Dispose();
                        }
                    }
                    gl.Dispose();

                    // calculate position offset
                    float scale = Math.Max((float)info.Width / id.IdBitmap.Width, (float)info.Height / id.IdBitmap.Height);
                    float x = (info.Width - scale * id.IdBitmap.Width) / 2;
                    float y = (info.Height - scale * id.IdBitmap.Height) / 2;
                    SKRect dest = new SKRect(x, y, x + scale * id.IdBitmap.Width, y + scale * id.IdBitmap.Height);

                    // draw scaled to canvas
                    canvas.DrawBitmap(bm, dest);
                }
            }
        }

    }

}
