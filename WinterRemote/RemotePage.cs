/*
 * Acts as the app's only screen and handles every text command the UDP listener delivers.
 * ParseCommand splits a message at its first colon, finds the name in the parser table and passes
 * the rest to a Remote* handler. The handler splits that text on '|' and updates shared state in
 * Utils, Buttons, UIScaleDivisors or the page picker. Replies go by UDP to UDP.wmEP. Pages are
 * kept in Utils.Pages and in the picker in the same order, and SetPage puts the chosen page's view
 * into the lower grid row. Two countdowns, stepped on each remote_overview, keep asking the sender
 * for a reset and then a setup until the matching commands arrive.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System.Net;
using System;
using Xamarin.Essentials;

namespace WinterRemote
{
    class RemotePage : ContentPage
    {
        /// <summary>
        /// Row 0 holds mainlabel in column 0 and pagemenu in column 1, and row 1 holds the shown
        /// page's view. SetPage depends on the label and picker being the first two children.
        /// </summary>
        readonly Grid maingrid;
        readonly Picker pagemenu;
        readonly Label mainlabel;
        /// <summary>
        /// Request countdowns. -1 means nothing is needed. 0 means the next RemoteOverview sends
        /// the request and restarts the count at 10. Higher values count down by one per overview.
        /// </summary>
        int _needReset;
        int _needSetup;

        /// <summary>
        /// Scratch split result shared by the handlers; each one overwrites it before reading it.
        /// </summary>
        List<string> fields;
        PageObject currentPage;

        readonly Dictionary<string, Func<string, bool>> parser;

        public RemotePage()
        {
            Utils.deviceIsWindows = Device.RuntimePlatform == "UWP";

            Utils.deviceScreenWidth = DeviceDisplay.MainDisplayInfo.Width;

            // Placeholder reply address, used until ParseCommand sees a remote-prefixed command;
            // sends before then go to loopback port 1.
            UDP.wmEP = new IPEndPoint(IPAddress.Loopback, 1);
            Utils.RemoteName = "  WinterRemote";

            Utils.Timers.Add("Flow", "Init");
            Utils.CurrentTimer = "Flow";


            // Keyed by the text before a message's first colon. Each handler gets the text after
            // that colon, or "" when there is none.
            this.parser = new Dictionary<string, Func<string, bool>> {
                    { "remote_reset", this.RemoteReset},
                    {"remote_setuifonts", this.RemoteSetUIFonts },
                    {"remote_setuiheights", this.RemoteSetUIHeights },
                {"remote_buttoncue", this.RemoteButtonCue },
                {"remote_buttoncommand", this.RemoteButtonCommand },
                {"remote_addpage",  this.RemoteAddPage},
                {"remote_setpage",  this.RemoteSetPage},
                {"remote_currenttimer", this.RemoteCurrentTimer },
                {"remote_overview", this.RemoteOverview },
                { "remote_tick",  this.RemoteTick },
                {"remote_chat", this.RemoteChat },
                {"remote_addimage", this.RemoteAddImage },
                {"remote_lockout", this.RemoteLockOut }
            };

            maingrid = new Grid
            {
                RowDefinitions = {new RowDefinition
                    { Height = GridLength.Auto
                    },
                    new RowDefinition
                    {Height=new GridLength(1,GridUnitType.Star) }
                },

                BackgroundColor = Color.Black,
                RowSpacing = 2
            };

            mainlabel = new Label
            {
                Text = Utils.RemoteName,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center,
            };

            maingrid.Children.Add(mainlabel, 0, 0);

            pagemenu = new Picker
            {
                Title = "Select Page",
                TextColor = Color.White,
                TitleColor = Color.LightGray,
                HorizontalOptions = LayoutOptions.End,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                BackgroundColor = Color.FromRgb(50, 50, 50),
            };

            this.pagemenu.SelectedIndexChanged += HandleMenu;

            maingrid.Children.Add(pagemenu, 1, 0);

            Content = maingrid;
            // Starting at 0 makes the first remote_overview ask for a reset. Setup requests stay
            // off until RemoteReset sets _needSetup to 0.
            _needReset = 0;
            _needSetup = -1;
        }

        /// <summary>
        /// Updates the layout objects of every non-button page and lays the screen out again only
        /// if something on the shown page changed. timeOnly is passed straight to each Update.
        /// </summary>
        private void UpdateLayoutObjects(bool timeOnly)
        {
            bool doUpdate = false;
            foreach (PageObject p in Utils.Pages)
            {
                if (!p.isButtonPage)
                {
                    foreach (LayoutObject lo in p.ChildObjects)
                    {
                        // Update is the left operand, so it runs for every child of every page.
                        // Only a true result on currentPage sets doUpdate.
                        doUpdate |= lo.Update(timeOnly) && p == this.currentPage;
                    }
                }
                // doUpdate is never cleared, so once it is set the relayout repeats after each
                // later page in the loop.
                if (doUpdate)
                {
                    this.UpdateChildrenLayout();
                }
            }
        }

        private void SetPage(int index)
        {
            // The bound is the picker's item count. RemoteReset and RemoteAddPage add to
            // Utils.Pages and pagemenu.Items together, so one index names the same page in both
            // lists.
            if (index < 0 || index >= pagemenu.Items.Count)
            {
                return;
            }

            // Removes the previous page view and keeps the label and picker.
            while (maingrid.Children.Count > 2)
            {
                maingrid.Children.RemoveAt(maingrid.Children.Count - 1);
            }

            Grid.SetRow(Utils.Pages[index].viewObject, 1);
            Grid.SetColumn(Utils.Pages[index].viewObject, 0);
            Grid.SetColumnSpan(Utils.Pages[index].viewObject, 2);
            maingrid.Children.Add(Utils.Pages[index].viewObject);
            currentPage = Utils.Pages[index];
            this.UpdateChildrenLayout();
        }

        
        /// <summary>
        /// An index of -1, meaning no selection, is ignored here.
        /// </summary>
        void HandleMenu(object sender, EventArgs ags)
        {
            if (pagemenu.SelectedIndex >= 0 && pagemenu.SelectedIndex < Utils.Pages.Count)
            {
                SetPage(pagemenu.SelectedIndex);
            }
        }

        /// <summary>
        /// Prompts for up to 200 characters and sends them as a chat message on channel. Cancel
        /// gives null and an empty entry sends nothing.
        /// </summary>
        public async void ChatDialogue(string channel)
        {
            string result = await DisplayPromptAsync("Channel: " + channel, "Enter Messsage", "Send", "Cancel", null, 200, Keyboard.Chat, "");
            if (result != "" && result != null)
            {
                // '|' separates fields, and '<' and '>' mark the attribute header that ChatChannel
                // parses, so all three are removed from the text.
                UDP.SendUdp("@wm_chat:" + channel + "|" + result.Replace(">", "").Replace("<", "").Replace("|", ""), UDP.wmEP.Address, UDP.wmEP.Port);
            }
        }

        public async void GroupChangeDialogue(LO_ChatControl cc, bool DoColour)
        {
            if (DoColour)
            {
                string result = await DisplayActionSheet(cc.Channel + ": New Colour", "Cancel", null, Utils.FlowColours.ToArray());
                if (result != null && result != "" && result != "Cancel")
                {
                    try
                    {
                        cc.NewColour = new NamedColour(result);
                    }
                    catch (InvalidOperationException)
                    {
                        // A colour name that doesn't convert leaves the staged colour as it was.
                    }
                }
            }
            else
            {
                string result = await DisplayPromptAsync(cc.Channel, "Set Size", "OK", "Cancel", null, 2, Keyboard.Numeric, "");
                if (int.TryParse(result, out int intResult))
                {
                    // A size of 0 means clearing the group and needs a second confirmation; if the
                    // user answers No, "0" is staged as the new size instead.
                    bool doChange = intResult == 0;
                    if (doChange)
                    {
                        doChange = await DisplayAlert("Clear group " + cc.Channel + "?", "This cannot be undone!", "Yes", "No");
                    }
                    if (doChange)
                    {
                        UDP.SendUdp("@wm_emptygroup:" + cc.Channel, UDP.wmEP.Address, UDP.wmEP.Port);
                    }
                    else
                    {
                        // The raw entry is staged, so "05" stays "05" here, unlike in
                        // GroupSizeDialogue.
                        cc.NewSize = result;
                    }
                }
            }
        }

        public async void GroupSizeDialogue(LO_ChatSelect cc)
        {
            string result = await DisplayPromptAsync(cc.Channel, "Set Size", "OK", "Cancel", null, 2, Keyboard.Numeric, "");
            if (int.TryParse(result, out int intResult))
            {
                // Converting through int normalises the entry, so "07" becomes "7" before the
                // comparison.
                cc.NewSize = intResult.ToString();
                if (cc.NewSize != cc.Size)
                {
                    UDP.SendUdp("@wm_changegroup:" + cc.Channel + "|" + cc.Colour.Name + "|" + cc.Time.ToString() + "|" + cc.NewSize, UDP.wmEP.Address, UDP.wmEP.Port);
                }
            }
        }

        /// <summary>
        /// For "remote_chat:main|hi" the split is ["remote_chat", "main|hi"], so RemoteChat gets
        /// "main|hi"; colons after the first stay in the argument. Unknown names are ignored and
        /// handler results are discarded.
        /// </summary>
        public void ParseCommand(string command, IPEndPoint ep)
        {
            List<string> commands = Utils.DivideCommand(command, ":", true);

            // When the sender's address is not the current reply address object, a remote-prefixed
            // command moves replies to that sender, at udpPort rather than the port it sent from.
            if (UDP.wmEP.Address != ep.Address && commands[0].StartsWith("remote"))
            {
                UDP.wmEP = new IPEndPoint(ep.Address, UDP.udpPort);
            }

            if (parser.TryGetValue(commands[0], out Func<string, bool> f)) //if it's in the parser list
            {
                if(commands.Count==1)
                {
                    f("");
                }
                else
                {
                    f(commands[1]);
                }
            } 
        }

        /// <summary>
        /// Expects name|pages|x|y. Clears pages, images, picker entries and chat logs, then
        /// rebuilds the button page PageObject(pages, x, y) as "Cue Buttons" and shows it. It stops
        /// reset requests and makes the next remote_overview request setup. Any other shape returns
        /// false and changes nothing.
        /// </summary>
        public bool RemoteReset(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);

            if (fields.Count == 4 && int.TryParse(fields[1], out int pages) && int.TryParse(fields[2], out int x) && int.TryParse(fields[3], out int y))
            {
                _needReset = -1;
                Utils.RemoteName = fields[0];
                Utils.Pages.Clear();
                Utils.Images.Clear();
                pagemenu.Items.Clear();
                // Both lists were just cleared, so these checks always pass and the button page is
                // always index 0.
                if (Utils.Pages.Count == 0)
                {
                    Utils.Pages.Add(new PageObject(pages,x,y));
                }
                if (pagemenu.Items.Count == 0)
                {
                    pagemenu.Items.Add("Cue Buttons");
                }
                Utils.ChatLogs.Clear();
                SetPage(0);
                _needSetup = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects four integers, stored in order as the small, medium, large and button font
        /// values, then acknowledged.
        /// </summary>
        bool RemoteSetUIFonts(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 4 && int.TryParse(fields[0], out int s1) && int.TryParse(fields[1], out int s2) && int.TryParse(fields[2], out int s3) && int.TryParse(fields[3], out int s4))
            {
                UIScaleDivisors.SmallFont = s1;
                UIScaleDivisors.MediumFont = s2;
                UIScaleDivisors.LargeFont = s3;
                UIScaleDivisors.ButtonFont = s4;
                UDP.SendUdp("@wm_echo: Font sizes updated", UDP.wmEP.Address, UDP.wmEP.Port);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects two integers, the chat button and data button heights.
        /// </summary>
        bool RemoteSetUIHeights(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 2 && int.TryParse(fields[0], out int s1) && int.TryParse(fields[1], out int s2))
            {
                UIScaleDivisors.ChatButtonHeight = s1;
                UIScaleDivisors.DataButtonHeight = s2;
                UDP.SendUdp("@wm_echo: UI heights updated", UDP.wmEP.Address, UDP.wmEP.Port);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects five fields whose first two are integers, page and index. The CueButton gets the
        /// third, fifth and fourth fields in that order, with true last. Any well-formed message
        /// stops setup requests and returns true, even when nothing is stored.
        /// </summary>
        bool RemoteButtonCue(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 5 && int.TryParse(fields[0], out int page) && int.TryParse(fields[1], out int index))
            {
                _needSetup = -1;
                foreach (PageObject p in Utils.Pages)
                {
                    // The accepted range is page from 0 to Buttons.Pages - 1 and index from 0 to
                    // Buttons.Count - 2. Only the button just written is placed again, and only
                    // while its page is showing.
                    if (p.isButtonPage && page >= 0 && page < Buttons.Pages && index >= 0 && index < Buttons.Count - 1)
                    {
                        Buttons.cueButtons[page, index] = new CueButton(fields[2], fields[4], fields[3], true);
                        if (Buttons.CurrentPage == page)
                        {
                            p.PlaceButtons(index, index + 1);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        bool RemoteButtonCommand(string prms)
        {
            // Splits only at the first "::", so the command text after it can hold '|' and colons.
            // The part before it has four '|' fields, with page and index first.
            List<string> buttoninfo = Utils.DivideCommand(prms, "::", true);
            if (buttoninfo.Count == 2)
            {
                fields = Utils.DivideCommand(buttoninfo[0], "|", false);
                if (fields.Count == 4 && int.TryParse(fields[0], out int page) && int.TryParse(fields[1], out int index))
                {
                    _needSetup = -1;
                    foreach (PageObject p in Utils.Pages)
                    {
                        if (p.isButtonPage && page >= 0 && page < Buttons.Pages && index >= 0 && index < Buttons.Count - 1)
                        {
                            // Same range check and placement as RemoteButtonCue, but the command
                            // text is the second argument and false the last.
                            Buttons.cueButtons[page, index] = new CueButton(fields[2], buttoninfo[1], fields[3], false);
                            if (Buttons.CurrentPage == page)
                            {
                                p.PlaceButtons(index, index + 1);
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Expects title|field|params..., where every field after the second goes to PageObject as
        /// a parameter. A title already present is refused with an echo. A healthy page gets one
        /// full update of each child and is added to Utils.Pages and the picker together, which
        /// keeps their indexes aligned. Returns false in every case.
        /// </summary>
        bool RemoteAddPage(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count >= 2)
            {
                _needSetup = -1;
                List<string> ParseParams = new List<string>();
                PageObject newPage;
                for (int i = 2; i < fields.Count; i++)
                {
                    ParseParams.Add(fields[i]);
                }
                foreach (PageObject p in Utils.Pages)
                {
                    if (p.Title == fields[0])
                    {
                        UDP.SendUdp("@wm_echo: Page already added - " + fields[0], UDP.wmEP.Address, UDP.wmEP.Port);
                        return false;
                    }
                }

                newPage = new PageObject(fields[0], fields[1], ParseParams);
                if (newPage.isHealthy)
                {
                    Utils.Pages.Add(newPage);
                    foreach (LayoutObject lo in newPage.ChildObjects)
                    {
                        lo.Update(false);
                    }
                    pagemenu.Items.Add(newPage.Title);
                }
                else
                {
                    UDP.SendUdp("@wm_echo: page not healthy, params " + prms, UDP.wmEP.Address, UDP.wmEP.Port);
                }

                return false;
            }
            return false;
        }

        /// <summary>
        /// Shows the page whose title matches the single field. An unknown title still returns true
        /// and changes nothing.
        /// </summary>
        bool RemoteSetPage(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 1)
            {
                foreach (PageObject p in Utils.Pages)
                {
                    if (p.Title == fields[0])
                    {
                        SetPage(Utils.Pages.IndexOf(p));
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only "false", in any case, enables the picker. Anything else, including no argument,
        /// disables it so the page can't be changed.
        /// </summary>
        bool RemoteLockOut(string prms)
        {
            if (prms.ToLower()=="false")
            {
                pagemenu.IsEnabled = true;
            }
            else
            {
                pagemenu.IsEnabled = false;
            }
            return true;
        }

        /// <summary>
        /// Expects interval|colours|flow. Flow groups are rebuilt and fully updated only when the
        /// flow string changed, and the colour list only when its string changed. It then steps
        /// both request countdowns.
        /// </summary>
        bool RemoteOverview(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 3 && int.TryParse(fields[0], out int i))
            {
                Utils.FlowInterval = i;
                if (fields[2] != Utils.FlowString)
                {
                    Utils.FlowString = fields[2];
                    UpdateLayoutObjects(false);
                }

                if (fields[1] != Utils.FlowColoursString)
                {
                    Utils.FlowColoursString = fields[1];
                }

                // From 0 the request is sent and the count set to 10, which takes ten more
                // overviews to get back to 0, so an unanswered request repeats every eleventh
                // overview.
                if (_needReset >= 0)
                {
                    if (_needReset == 0)
                    {
                        UDP.SendUdp("@wm_requestreset:", UDP.wmEP.Address, UDP.wmEP.Port);
                        _needReset = 10;
                    }
                    else
                    {
                        _needReset--;
                    }
                }

                if (_needSetup >= 0)
                {
                    if (_needSetup == 0)
                    {
                        UDP.SendUdp("@wm_requestsetup:", UDP.wmEP.Address, UDP.wmEP.Port);
                        _needSetup = 10;
                    }
                    else
                    {
                        _needSetup--;
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes '|'-separated name,value pairs. The current timer is first marked "Not running",
        /// so it keeps that value unless the tick lists it. For "flow,00:05:00|other,1:00" with
        /// CurrentTimer "Flow", Timers["flow"] becomes "00:05:00", FlowTime becomes five minutes
        /// and the label reads "Flow - 00:05:00".
        /// </summary>
        bool RemoteTick(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            Utils.Timers[Utils.CurrentTimer.ToLower()] = "Not running";
            foreach (string s in fields)
            {
                List<string> timerString = Utils.DivideCommand(s, ",", false);
                if (timerString.Count == 2)
                {
                    if (!Utils.Timers.ContainsKey(timerString[0].ToLower()))
                    {
                        Utils.Timers.Add(timerString[0].ToLower(), timerString[1]);
                    }
                    Utils.Timers[timerString[0].ToLower()] = timerString[1];
                }
            }
            // A value that isn't a TimeSpan, such as "Not running", leaves FlowTime unchanged.
            if (TimeSpan.TryParse(Utils.Timers[Utils.CurrentTimer.ToLower()], out TimeSpan tmspn))
            {
                Utils.FlowTime = tmspn;
            }
            mainlabel.Text = Utils.CurrentTimer + " - " + Utils.Timers[Utils.CurrentTimer.ToLower()];
            UpdateLayoutObjects(true);
            // Answers each tick, after a time-only update of layout objects.
            UDP.SendUdp("tock_", UDP.wmEP.Address, UDP.wmEP.Port);
            return true;
        }

        /// <summary>
        /// Chooses the timer that RemoteTick shows and uses for FlowTime, and adds a "not set"
        /// entry under its lowercased name if it is new. Blank input is rejected.
        /// </summary>
        bool RemoteCurrentTimer(string prms)
        {
            string s = prms.Trim();
            if (s != "")
            {
                Utils.CurrentTimer = s;
                if (!Utils.Timers.ContainsKey(s.ToLower()))
                {
                    Utils.Timers.Add(s.ToLower(), "not set");
                }
                UDP.SendUdp("@wm_echo: current timer set to: " + s, UDP.wmEP.Address, UDP.wmEP.Port);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects channel|text; text holding another '|' gives more than two fields and is
        /// dropped. Channel keys are lowercased, and an existing channel reparses only text that
        /// changed.
        /// </summary>
        bool RemoteChat(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if (fields.Count == 2)
            {
                if (Utils.ChatLogs.TryGetValue(fields[0].ToLower(), out ChatChannel cl))
                {
                    cl.Text = fields[1];
                }
                else
                {
                    Utils.ChatLogs.Add(fields[0].ToLower(), new ChatChannel(fields[1]));
                }
                UpdateLayoutObjects(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects name|path|blob..., each blob being four comma-separated integers. A name already
        /// in Utils.Images is refused.
        /// </summary>
        bool RemoteAddImage(string prms)
        {
            fields = Utils.DivideCommand(prms, "|", false);
            if(fields.Count >= 2)
            {
                _needSetup = -1;
                List<string> ParseParams = new List<string>();
                ImageDef newImage;
                if(fields.Count>=3)
                {
                    for (int i = 2; i < fields.Count; i++)
                    {
                        ParseParams.Add(fields[i]);
                    }
                }

                if(Utils.Images.ContainsKey(fields[0]))
                {
                    UDP.SendUdp("@wm_echo: Image " + fields[0] + " already loaded", UDP.wmEP.Address, UDP.wmEP.Port);
                    return false;
                }

                newImage = new ImageDef(fields[0], fields[1], ParseParams);
                // Healthy here covers the blob parsing and whatever the load reaches before its
                // first incomplete await, such as a missing file. A later read or decode failure
                // clears Healthy on the stored ImageDef.
                if(newImage.Healthy)
                {
                    Utils.Images.Add(fields[0], newImage);
                    return true;
                }
                else
                {
                    UDP.SendUdp("@wm_echo: Image " + fields[0] + " not added - unhealthy definition", UDP.wmEP.Address, UDP.wmEP.Port);
                    return false;
                }
            }
            UDP.SendUdp("@wm_echo: Image " + fields[0] + " not added - bad formatting", UDP.wmEP.Address, UDP.wmEP.Port);
            return false;
        }
    }

}
