/*
 * Drives the app end to end through its remote commands. Each test sends command strings as the
 * desk, reads the phone's described screen line by line, and taps, picks and answers as a person
 * would. It then checks both what is shown and what the app sends back to the desk. Tests named
 * BeforeReset look at the app as it starts; the others call Reset before their desk commands. The
 * picture test needs an SMB share whose folder is named in WINTERREMOTE_SHARE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace WinterRemote.Tests
{
    // One test a job of shared/JOBS.md, in its order.
    public partial class RemoteTests
    {
        /// <summary>
        /// A desk overview holds 15, then the known group colours, then groups as name#size, with
        /// empty for an empty slot. Job08 shows that it yields the groups red-19:00, blue-19:15 and
        /// Empty and the colours Red, Blue and Green.
        /// </summary>
        const string Overview = "remote_overview:15|Red,Blue,Green|red-19:00#12,blue-19:15#8,empty";

        [Fact]
        public void Job01_StartSleepResume_BeforeReset()
        {
            // The start screen begins with the title label and then the page menu, enabled.
            string[] screen = Lines();
            Assert.Equal("label \"  WinterRemote\" White on Default", screen[0]);
            Assert.Equal("menu \"Select Page\" enabled:", screen[1]);

            // The app takes port 7100 here, which the desk holds on 127.0.0.2, so the desk lets go.
            On(() => Phone.App.SendSleep());
            desk.Close();
            try
            {
                On(() => Phone.App.SendStart());
                // A lockout sent after a fresh start must reach the app and disable the menu.
                // WaitFor allows it about five seconds.
                Poke("remote_lockout:true");
                Assert.True(WaitFor(() => Screen().Contains("menu \"Select Page\" disabled")));

                On(() => Phone.App.SendSleep());
                // After sleep the app must have let go of 7100. A lockout sent now is therefore
                // not received, and the menu stays disabled.
                Assert.False(Held(7100));
                Poke("remote_lockout:false");
                Thread.Sleep(300);
                Assert.Contains("menu \"Select Page\" disabled", Screen());

                // Resume listens again, so the same message now re-enables the menu.
                On(() => Phone.App.SendResume());
                Poke("remote_lockout:false");
                Assert.True(WaitFor(() => Screen().Contains("menu \"Select Page\" enabled")));
                On(() => Phone.App.SendSleep());
            }
            finally
            {
                // The port is handed back whatever failed above: the app listens on AppPort again
                // and the desk reopens, so later tests get their usual setup.
                On(() => UDP.StartListen(AppPort));
                OpenDesk();
            }
        }

        [Fact]
        public void Job02_Reset()
        {
            Reset();
            // A reset clears the pages, chat log and images from before it. The screen then shows
            // only the cue page, with five unassigned buttons and the page button.
            Desk("remote_addpage:Words|single|title,Hello", "remote_chat:crew|hello", "remote_reset:Show|2|3|2");
            string[] screen = Lines();
            Assert.Equal("menu \"Select Page\" enabled: [0] Cue Buttons", screen[1]);
            Assert.Equal(Enumerable.Repeat("button \"Un- assigned\" on DarkGray", 5).Append("button \"Page 0\" on White"), screen.Skip(2).Select(Unnumbered));
            Assert.Empty(Utils.ChatLogs);
            Assert.Empty(Utils.Images);

            // A reset with too few fields, or with a word where a number belongs, is ignored, so
            // the screen stays exactly as it was.
            Desk("remote_reset:Show|2|4", "remote_reset:Show|2|four|3");
            Assert.Equal(screen, Lines());
        }

        [Fact]
        public void Job03_AssignCueButtons()
        {
            Reset();
            // Cues written with %% show bold and others in braces. An unknown colour such as
            // Nonsense shows Gray. The last three commands aim at the page button's slot, a
            // negative slot and a page beyond the grid.
            Desk("remote_buttoncue:0|0|Go|Red|%%1", "remote_buttoncue:0|1|Try|Blue|2", "remote_buttoncommand:0|2|Lights|Orange::%%lights",
                "remote_buttoncommand:0|3|Fog|Nonsense::fog", "remote_buttoncue:0|11|Page|Red|%%9", "remote_buttoncue:0|-1|Less|Red|%%9",
                "remote_buttoncue:2|0|Far|Red|%%9");
            string[] screen = Lines();
            Assert.Equal(new[] { "[0] button \"Go\" on Red bold", "[1] button \"{Try}\" on Blue", "[2] button \"Lights\" on Orange bold", "[3] button \"{Fog}\" on Gray" },
                screen.Skip(2).Take(4));
            Assert.Equal("[11] button \"Page 0\" on White", screen.Last());
            // Twelve buttons in all: four assigned, seven unassigned and the page button. None of
            // the last three commands took effect.
            Assert.Equal(7, screen.Count(line => line.EndsWith("button \"Un- assigned\" on DarkGray")));
        }

        [Fact]
        public void Job04_FireCuesFromTheGrid()
        {
            Reset();
            Desk("remote_buttoncue:0|0|Go|Red|%%1", "remote_buttoncommand:0|1|Lights|Orange::%%lights", "remote_buttoncue:1|0|Next|Red|%%2");
            // A cue button sends @wm_sendcue, a command button sends @wm_runcommand, and an
            // unassigned one sends nothing.
            Assert.Equal(new[] { "@wm_sendcue: %%1" }, Tap("Go"));
            Assert.Equal(new[] { "@wm_runcommand: %%lights" }, Tap("Lights"));
            Assert.Empty(Tap("Un- assigned"));

            // The page button sends nothing to the desk and turns the grid to page 1, where Next
            // sits in slot 0. Tapping it again goes back to page 0.
            Assert.Empty(Tap("Page 0"));
            string[] screen = Lines();
            Assert.Equal("[0] button \"Next\" on Red bold", screen[2]);
            Assert.Equal("[1] button \"Un- assigned\" on DarkGray", screen[3]);
            Assert.Equal("[11] button \"Page 1\" on White", screen.Last());
            Tap("Page 1");
            Assert.Equal("[11] button \"Page 0\" on White", Lines().Last());
        }

        [Fact]
        public void Job05_LayoutPages()
        {
            Reset();
            // A duplicate name is echoed back. A page whose objects don't fit its kind, or whose
            // numbers don't parse, is reported unhealthy. None of these three reach the menu.
            List<string> replies = Desk(Overview, "remote_addpage:Test|test", "remote_addpage:One|single|title,Hello",
                "remote_addpage:Two|double|timer,1|chatfixed,@crew,Crew", "remote_addpage:Three|triple|chatcontrol,#0,Group|chatselect,0,2,Browse|keypad,0,0",
                "remote_addpage:Room|room|picture,Stage|imagebutton,Stage,0,1|words,a,b|timer,2|timer,0",
                "remote_addpage:One|single|timer,1", "remote_addpage:Misfit|double|timer,1", "remote_addpage:Broken|single|timer,x");
            Assert.Contains("@wm_echo: Page already added - One", replies);
            Assert.Contains("@wm_echo: page not healthy, params Misfit|double|timer,1", replies);
            Assert.Contains("@wm_echo: page not healthy, params Broken|single|timer,x", replies);
            Assert.Equal("menu \"Select Page\" enabled: [0] Cue Buttons [1] Test [2] One [3] Two [4] Three [5] Room", Lines()[1]);
            // After the cue page, test holds 0 objects, single 1, double 2, triple 3 and room 5.
            Assert.Equal(new[] { 0, 1, 2, 3, 5 }, Utils.Pages.Skip(1).Select(page => page.ChildObjects.Count));
            // The objects of Two, Three and Room in their given order; the words object is made as
            // an LO_Title.
            Assert.Equal(new[] { typeof(LO_Timer), typeof(LO_ChatFixed), typeof(LO_ChatControl), typeof(LO_ChatSelect), typeof(LO_Keypad),
                typeof(LO_Picture), typeof(LO_ImageButton), typeof(LO_Title), typeof(LO_Timer), typeof(LO_Timer) },
                Utils.Pages.Skip(3).SelectMany(page => page.ChildObjects).Select(o => o.GetType()));

            ShowPage("Test");
            Assert.Equal("label \"This is a test page\" Default on Default", Lines()[2]);
            ShowPage("One");
            Assert.Equal("label \"Hello\" White on Default", Lines()[2]);
            ShowPage("Room");
            Assert.Contains("label \"a,b\" White on Default", Lines());
        }

        [Fact]
        public void Job06_ChooseAPage()
        {
            Reset();
            Desk("remote_addpage:Words|single|title,Hello", "remote_addpage:More|single|title,More");
            // Picking 1 through the menu shows Words: the menu marks it chosen and its title label
            // appears below.
            Person("pick 1");
            string[] screen = Lines();
            Assert.Equal("menu \"Select Page\" enabled: [0] Cue Buttons [1] Words (chosen) [2] More", screen[1]);
            Assert.Equal("label \"Hello\" White on Default", screen[2]);

            ShowPage("More");
            Assert.Equal("label \"More\" White on Default", Lines()[2]);
        }

        [Fact]
        public void Job07_LockTheMenu()
        {
            Reset();
            Desk("remote_addpage:Words|single|title,Hello", "remote_lockout:true");
            // With the menu locked, the pick is not taken and the cue grid stays on screen.
            Person("pick 1");
            string[] screen = Lines();
            Assert.Equal("menu \"Select Page\" disabled: [0] Cue Buttons [1] Words", screen[1]);
            Assert.DoesNotContain("label \"Hello\" White on Default", screen);

            Desk("remote_lockout:false");
            // After unlocking, the same pick goes through.
            Person("pick 1");
            Assert.Equal("label \"Hello\" White on Default", Lines()[2]);
        }

        [Fact]
        public void Job08_Overview_BeforeReset()
        {
            string[] overviews = Enumerable.Repeat(Overview, 12).ToArray();
            // Before any reset, twelve identical overviews draw two reset requests, yet they still
            // set the flow groups and colours.
            Assert.Equal(new[] { "@wm_requestreset:", "@wm_requestreset:" }, Desk(overviews));
            Assert.Equal(new[] { "red-19:00", "blue-19:15", "Empty" }, Utils.Flow.Select(group => group.ID));
            Assert.Equal(new[] { "Red", "Blue", "Green" }, Utils.FlowColours);

            Reset();
            // After a reset the same overviews ask for setup twice. Once a cue button is assigned,
            // they ask for nothing.
            Assert.Equal(new[] { "@wm_requestsetup:", "@wm_requestsetup:" }, Desk(overviews));
            Desk("remote_buttoncue:0|0|Go|Red|%%1");
            Assert.Empty(Desk(overviews));
        }

        [Fact]
        public void Job09_Tick()
        {
            Reset();
            Desk("remote_overview:15|Red|red-19:00#12", "remote_tick:flow,00:01:00", "remote_addpage:Timers|single|timer,0", "remote_setpage:Timers");
            // A tick carrying two timers is answered with tock_. With no current timer chosen, the
            // header shows the flow timer.
            Assert.Equal(new[] { "tock_" }, Desk("remote_tick:flow,00:04:00|show,01:00:00"));
            string[] screen = Lines();
            Assert.Equal("label \"Flow - 00:04:00\" White on Default", screen[0]);
            Assert.Equal("label \"red-19:00 (12) - 11 minutes\" Black on #FFFF7F7F", screen.Last());
        }

        [Fact]
        public void Job10_CurrentTimer()
        {
            Reset();
            // Naming a current timer is echoed. An empty name draws no reply and leaves show as
            // the current timer, as the header then proves.
            Assert.Equal(new[] { "@wm_echo: current timer set to: show" }, Desk("remote_currenttimer:show"));
            Assert.Empty(Desk("remote_currenttimer:"));
            Desk("remote_tick:flow,00:04:00|show,01:00:00");
            Assert.Equal("label \"show - 01:00:00\" White on Default", Lines()[0]);
        }

        [Fact]
        public void Job11_TimerObject()
        {
            Reset();
            Desk(Overview, "remote_tick:flow,00:04:00", "remote_addpage:Timers|single|timer,2", "remote_setpage:Timers");
            // timer,2 gives one label per group, in that group's colour with its size and minutes.
            // The empty slot shows on LightGray.
            Assert.Equal(new[] { "label \"red-19:00 (12) - 41 minutes\" Black on #FFFF7F7F", "label \"blue-19:15 (8) - 26 minutes\" Black on #FF7F7FFF",
                "label \"-- Empty Group --\" Black on LightGray" }, Lines().Skip(2));

            // A group whose colour the app doesn't know is bad data.
            Desk("remote_overview:15|Red|red-19:00#12,mauve-19:15#8,empty");
            Assert.Equal("label \"Bad Data (8) - 26 minutes\" Black on LightGray", Lines()[3]);
        }

        [Fact]
        public void Job12_ChatPanels()
        {
            Reset();
            Desk("remote_overview:15|Red|red-19:00#12");
            // Adding the page asks the desk for each panel's channel; #0 stands for the first
            // group, here red-19:00.
            Assert.Equal(new[] { "@wm_requestchat:crew", "@wm_requestchat:red-19:00" }, Desk("remote_addpage:Chat|double|chatfixed,@crew,Crew|chatfixed,#0,Group"));
            // A channel name matches whatever its case. The group panel's button takes the alias
            // from the tag, the crew panel's button keeps the channel name, and the tag is not
            // shown in the text.
            Desk("remote_chat:crew|<alias=Stage>Hello crew", "remote_chat:RED-19:00|<alias=Reds>Hi reds", "remote_setpage:Chat");
            Assert.Equal(new[] { "label \"Hello crew\" Black on #FFBFBFBF", "[0] button \"Crew: crew\" on Gray bold",
                "label \"Hi reds\" Black on #FFFF7F7F", "[1] button \"Group: Reds (12)\" on Red bold" }, Lines().Skip(2));
        }

        [Fact]
        public void Job13_SendAChat()
        {
            Reset();
            Desk("remote_addpage:Chat|single|chatfixed,@crew,Crew", "remote_setpage:Chat");
            // Before any chat arrives, the button reads no data and opens no prompt.
            Tap("Crew: no data");
            Assert.Null(Dialog());

            Desk("remote_chat:crew|hello");
            Tap("Crew: crew");
            Assert.Equal("prompt \"Channel: crew\" \"Enter Messsage\" [Send] [Cancel]", Dialog());
            // The characters <, > and | are dropped from what is sent, so "a <b>|c" goes out as "a
            // bc".
            Assert.Equal(new[] { "@wm_chat:crew|a bc" }, Person("answer a <b>|c"));
            Tap("Crew: crew");
            // An empty answer, or a cancel, sends nothing.
            Assert.Empty(Person("answer"));
            Tap("Crew: crew");
            Assert.Empty(Person("cancel"));
        }

        [Fact]
        public void Job14_ChangeAGroup()
        {
            Reset();
            Desk("remote_overview:15|Red,Blue,Mauve|red-19:00#12", "remote_addpage:Group|single|chatcontrol,#0,Group", "remote_chat:red-19:00|hi", "remote_setpage:Group");
            // CONFIRM with nothing changed sends nothing.
            Assert.Empty(Tap("CONFIRM"));

            Tap("red");
            // The colour choice lists the overview's colours.
            Assert.Equal("choice \"red-19:00: New Colour\" [Red] [Blue] [Mauve] [Cancel]", Dialog());
            Person("answer Blue");
            Tap("Blue");
            Person("cancel");
            Tap("Blue");
            Person("answer Mauve");
            // Answering Mauve still leaves the button on Blue, as the screen check below shows.
            Touch(view => view is TimePicker, "time {0} 20:30");
            Tap("Size: 12");
            Person("answer 5");
            Assert.Equal(new[] { "[1] button \"Blue\" on Blue", "[2] time picker 20:30", "[3] button \"Size: 5\" on LightGray" }, Lines().Skip(5).Take(3));
            // CONFIRM sends the group, colour, time with seconds, and size in one command.
            Assert.Equal(new[] { "@wm_changegroup:red-19:00|Blue|20:30:00|5" }, Tap("CONFIRM"));

            Tap("Size: 5");
            // A size of 0 asks for confirmation first, and Yes sends a command to empty the group.
            Person("answer 0");
            Assert.Equal("alert \"Clear group red-19:00?\" \"This cannot be undone!\" [Yes] [No]", Dialog());
            Assert.Equal(new[] { "@wm_emptygroup:red-19:00" }, Person("answer Yes"));
        }

        [Fact]
        public void Job15_BrowseGroups()
        {
            Reset();
            Desk(Overview, "remote_addpage:Browse|single|chatselect,0,2,Browse", "remote_chat:blue-19:15|<alias=Blues>Hi blues", "remote_setpage:Browse");
            // The arrows step through the groups, and a label counts the position among two
            // groups.
            Tap(">>>");
            Assert.Contains("label \"Group 2 of 2\" White on #FF333333", Lines());
            Tap("<<<");
            string[] screen = Lines();
            Assert.Equal(new[] { "label \"Hi blues\" Black on #FF7F7FFF", "[0] button \"Browse: Blues (8)\" on Blue bold", "label \"Group 1 of 2\" White on #FF333333" },
                screen.Skip(2).Take(3));

            // Tapping the size echoes the old one. Answering 9 sends a change with the colour in
            // lower case and the group's own time.
            Assert.Equal(new[] { "@wm_echo: Old Group Size - 8" }, Tap("Size: 8"));
            Assert.Equal(new[] { "@wm_changegroup:blue-19:15|blue|19:15:00|9" }, Person("answer 9"));
            Tap("Size: 9");
            // Answering 8, the size the overview gave, sends nothing.
            Assert.Empty(Person("answer 8"));
        }

        [Fact]
        public void Job16_Keypad()
        {
            Reset();
            Desk("remote_buttoncue:0|4|Four|Red|%%4", "remote_buttoncue:0|5|Five|Blue|5", "remote_addpage:Pad|single|keypad,0,4", "remote_setpage:Pad");
            // keypad,0,4 shows four grid buttons of page 0 starting at slot 4. They keep their
            // grid labels and colours.
            Assert.Equal(new[] { "[0] button \"Four\" on Red bold", "[1] button \"{Five}\" on Blue", "[2] button \"Un- assigned\" on DarkGray",
                "[3] button \"Un- assigned\" on DarkGray" }, Lines().Skip(2));
            Assert.Equal(new[] { "@wm_sendcue: 5" }, Tap("{Five}"));
        }

        [Fact]
        public void Job17_Pictures()
        {
            string share = Environment.GetEnvironmentVariable("WINTERREMOTE_SHARE");
            Assert.False(string.IsNullOrEmpty(share), "README's test command starts the SMB share and names its folder in WINTERREMOTE_SHARE");
            // A blue PNG on the share that a guest can read.
            void Picture(string file, int width, int height)
            {
                using (SKBitmap bitmap = new SKBitmap(width, height))
                {
                    bitmap.Erase(SKColors.Blue);
                    using (SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        File.WriteAllBytes(file, png.ToArray());
                    }
                }
                // Read rights for group and others let the share's guest read the file.
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            }
            string file = Path.Combine(share, "stage.png");
            Picture(file, 200, 100);

            Reset();
            Desk("remote_overview:15|Red|red-19:00#12", "remote_buttoncue:0|1|Go|Red|%%1");
            string url = "smb://127.0.0.1/share/stage.png";
            // A good load echoes each step in turn, including the file's size in bytes.
            Assert.Equal(new[] { "@wm_echo: starting load: " + url, "@wm_echo: smb object " + new FileInfo(file).Length, "@wm_echo: file found",
                "@wm_echo: file streamed", "@wm_echo: image load complete", "@wm_echo: constructor complete" },
                Desk("remote_addimage:Stage|" + url + "|0,100,50,30"));
            // Loading the same name twice is refused.
            Assert.Equal(new[] { "@wm_echo: Image Stage already loaded" }, Desk("remote_addimage:Stage|" + url + "|0,100,50,30"));
            List<string> missing = Desk("remote_addimage:Gone|smb://127.0.0.1/share/gone.png|0,1,1,1");
            Assert.Contains("@wm_echo: file not found", missing);
            Assert.Equal("@wm_echo: Image Gone not added - unhealthy definition", missing.Last());
            // A file that is not a picture is found and read, but fails to decode.
            File.WriteAllText(Path.Combine(share, "notes.png"), "no picture");
            // It gets the same rights as stage.png, so only decoding can fail.
            File.SetUnixFileMode(Path.Combine(share, "notes.png"), File.GetUnixFileMode(file));
            List<string> notes = Desk("remote_addimage:Notes|smb://127.0.0.1/share/notes.png|0,1,1,1");
            Assert.Contains("@wm_echo: error decoding image", notes);
            Assert.Equal("@wm_echo: Image Notes not added - unhealthy definition", notes.Last());

            Desk("remote_addpage:Pictures|double|picture,Stage|imagebutton,Stage,0,1", "remote_setpage:Pictures");
            string[] screen = Lines();
            // The picture line carries the snapshot's size and the path of the saved PNG.
            Match picture = Regex.Match(screen[2], @"^picture (\d+)x(\d+) (.+)$");
            Assert.True(picture.Success, screen[2]);
            using (SKBitmap shot = SKBitmap.Decode(picture.Groups[3].Value))
            {
                // The snapshot may be larger than the 200x100 picture, so scale turns picture
                // units into snapshot pixels. Red must show 20 units below the centre, and the
                // picture's blue 45 units above it.
                float scale = Math.Max(shot.Width / 200f, shot.Height / 100f);
                Assert.Equal(SKColors.Red, shot.GetPixel(shot.Width / 2, (int)(shot.Height / 2 + 20 * scale)));
                Assert.Equal(SKColors.Blue, shot.GetPixel(shot.Width / 2, (int)(shot.Height / 2 - 45 * scale)));
            }
            Assert.Equal("[0] image button with a picture of 200x100", screen[3]);
            // imagebutton,Stage,0,1 fires the cue at page 0 slot 1, which is Go.
            Assert.Equal(new[] { "@wm_sendcue: %%1" }, Touch(view => view is ImageButton));

            // A picture that the share refuses to a guest is not added: its button shows none. A
            // second button shows a picture that another has already shown.
            File.Copy(file, Path.Combine(share, "locked.png"), true);
            // Only the owner may read it, so the share's guest cannot.
            File.SetUnixFileMode(Path.Combine(share, "locked.png"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Assert.Equal("@wm_echo: Image Locked not added - unhealthy definition", Desk("remote_addimage:Locked|smb://127.0.0.1/share/locked.png|0,1,1,1").Last());
            Desk("remote_addpage:Locked|double|imagebutton,Locked,0,1|imagebutton,Stage,0,1", "remote_setpage:Locked");
            Assert.Equal(new[] { "[0] image button without a picture", "[1] image button with a picture of 200x100" }, Lines().Skip(2));

            // Repainting a picture leaves no copy of it behind.
            Picture(Path.Combine(share, "big.png"), 2000, 2000);
            Desk("remote_addimage:Big|smb://127.0.0.1/share/big.png|0,100,50,30", "remote_addpage:Big|single|picture,Big", "remote_setpage:Big");
            Lines();
            // Twenty repaints together must add under 200 MB to the process's working set.
            long before = Environment.WorkingSet;
            for (int paint = 0; paint < 20; paint++)
            {
                Lines();
            }
            Assert.InRange(Environment.WorkingSet - before, long.MinValue, 200000000);
        }

        [Fact]
        public void Job18_UISizes()
        {
            Reset();
            // Each UI setting is echoed once.
            Assert.Equal(new[] { "@wm_echo: Font sizes updated", "@wm_echo: UI heights updated" },
                Desk("remote_setuifonts:70|30|30|10", "remote_setuiheights:40|15", "remote_addpage:Chat|single|chatfixed,@crew,Crew", "remote_setpage:Chat").Take(2));
            Desk("remote_setuifonts:70|60|30|10", "remote_setuiheights:20|15");
            Button chat = On(() =>
            {
                Phone.Screen();
                return (Button)Phone.Usable[0];
            });
            // The button keeps the sizes set before its page was added. The font is 1920 / 30 =
            // 64, and the height is 1920 / 40 = 48, although 20 was set later.
            Assert.Equal(1920 / 30, chat.FontSize);
            Assert.Equal(1920 / 40, chat.HeightRequest);
        }

        static string Unnumbered(string line)
        {
            // Drops the leading [n] that marks a usable view, so lines can be compared whatever
            // their numbers.
            return Regex.Replace(line, @"^\[\d+\] ", "");
        }

        // Sends to the app's port 7100 from another port of the desk's address.
        static void Poke(string command)
        {
            // Port 0 lets the system choose a free port on the desk's address.
            using (UdpClient poke = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                byte[] data = Encoding.UTF8.GetBytes(command);
                poke.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 7100));
            }
        }

        static bool Held(int port)
        {
            try
            {
                // Binding succeeds only when nobody holds the port, and the client is closed at
                // once so the check leaves the port free.
                new UdpClient(port).Dispose();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Up to 50 tries 100 ms apart, about five seconds, then one last check gives the
            // result.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
