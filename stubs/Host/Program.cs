// Host stand-in: starts App as Android would and lets a person use it. Each line on standard
// input is what the person does: screen, tap N, pick N, time N HH:MM, answer TEXT, cancel, sleep,
// resume. An exception that reaches the main loop ends the program, as a crash ends an app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace WinterRemote.Host
{
    public static class Program
    {
        public static int Main()
        {
            Phone phone = new Phone();
            phone.Main.Post(state =>
            {
                phone.Boot();
                phone.App.SendStart();
            }, null);
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string said = line;
                    phone.Main.Post(state => Console.Write(phone.Do(said)), null);
                }
                phone.Main.Quit();
            }) { IsBackground = true }.Start();
            try
            {
                phone.Main.Run();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WinterRemote has stopped: " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
            return 0;
        }
    }

    // The phone: its platform, the app on it, and what a person sees and touches.
    public class Phone
    {
        public readonly MainThread Main = new MainThread();
        public readonly List<View> Usable = new List<View>();
        public App App { get; private set; }
        public string Dialog { get; private set; }

        Picker _menu;
        Action<string> _answer;
        Action _cancel;
        int _shots;
        readonly string _pictures = Directory.CreateTempSubdirectory("winterremote-").FullName;
        readonly Dictionary<ImageSource, string> _loaded = new Dictionary<ImageSource, string>();

        // On the main thread: sets the platform up, creates the app and shows its page.
        public void Boot()
        {
            AndroidPlatform.Init(Main);
            App = new App();
            Application.Current = App;
            App.MainPage.IsPlatformEnabled = true;
            // Alerts, action sheets and prompts become a line of text that waits for answer or
            // cancel. On Android the platform shows a dialog instead.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
                Open("alert \"" + args.Title + "\" \"" + args.Message + "\" [" + args.Accept + "] [" + args.Cancel + "]",
                    text => args.SetResult(text == args.Accept), () => args.SetResult(false)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) =>
                Open("choice \"" + args.Title + "\" [" + string.Join("] [", args.Buttons) + "] [" + args.Cancel + "]",
                    text => args.SetResult(text), () => args.SetResult(args.Cancel)));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) =>
                Open("prompt \"" + args.Title + "\" \"" + args.Message + "\" [" + args.Accept + "] [" + args.Cancel + "]",
                    text => args.SetResult(text), () => args.SetResult(null)));
        }

        public string Do(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "screen":
                    return Screen();
                case "tap":
                    return Numbered(rest) is View view ? Tap(view) : "no such view\n";
                case "pick":
                    return _menu != null && int.TryParse(rest, out int item) && item >= 0 && item < _menu.Items.Count ? Pick(item) : "no such item\n";
                case "time":
                    string[] parts = rest.Split(' ');
                    if (Numbered(parts[0]) is TimePicker picker && parts.Length == 2 && TimeSpan.TryParse(parts[1], out TimeSpan time))
                    {
                        // The time is set straight on the picker, without the time dialog that
                        // Android shows.
                        picker.Time = time;
                        return "";
                    }
                    return "no such time picker or time\n";
                case "answer":
                case "cancel":
                    if (Dialog == null)
                    {
                        return "no dialog\n";
                    }
                    Action<string> answer = _answer;
                    Action cancel = _cancel;
                    Dialog = null;
                    if (words[0] == "answer")
                    {
                        answer(rest);
                    }
                    else
                    {
                        cancel();
                    }
                    return "";
                case "sleep":
                    App.SendSleep();
                    return "";
                case "resume":
                    App.SendResume();
                    return "";
                default:
                    return "commands: screen, tap N, pick N, time N HH:MM, answer TEXT, cancel, sleep, resume\n";
            }
        }

        // Lays the page out at the display's size and tells what is on it, numbering what a
        // person can use.
        public string Screen()
        {
            Page page = App.MainPage;
            Enable(page);
            // The page is laid out at the display's pixel size of 1080 by 1920. Xamarin.Forms on
            // Android lays pages out in density-independent units, which on most phones are
            // smaller numbers than the pixel counts.
            page.Layout(new Rectangle(0, 0, DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height));
            Lay(page);
            Usable.Clear();
            StringBuilder text = new StringBuilder();
            Describe(((ContentPage)page).Content, text);
            if (Dialog != null)
            {
                text.AppendLine("dialog: " + Dialog);
            }
            return text.ToString();
        }

        string Tap(View view)
        {
            if (view.IsEnabled && view is IButtonController button)
            {
                button.SendPressed();
                button.SendClicked();
                button.SendReleased();
            }
            return "";
        }

        string Pick(int item)
        {
            if (_menu.IsEnabled)
            {
                _menu.SelectedIndex = item;
            }
            return "";
        }

        View Numbered(string word)
        {
            return int.TryParse(word, out int n) && n >= 0 && n < Usable.Count ? Usable[n] : null;
        }

        void Open(string dialog, Action<string> answer, Action cancel)
        {
            Dialog = dialog;
            _answer = answer;
            _cancel = cancel;
        }

        // A platform gives each view a renderer; here that is all a view needs to be measured.
        static void Enable(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }

        static void Lay(Element element)
        {
            (element as Layout)?.ForceLayout();
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Lay(child);
            }
        }

        void Describe(View view, StringBuilder text)
        {
            switch (view)
            {
                case Label label:
                    text.AppendLine("label \"" + label.Text + "\" " + Name(label.TextColor) + " on " + Name(label.BackgroundColor));
                    break;
                case Button button:
                    Number(button, text);
                    text.AppendLine("button \"" + button.Text + "\" on " + Name(button.BackgroundColor) + (button.FontAttributes.HasFlag(FontAttributes.Bold) ? " bold" : ""));
                    break;
                case ImageButton image:
                    Number(image, text);
                    text.AppendLine("image button " + Load(image.Source));
                    break;
                case TimePicker time:
                    Number(time, text);
                    text.AppendLine("time picker " + time.Time.ToString(@"hh\:mm"));
                    break;
                case Picker menu:
                    _menu = menu;
                    text.AppendLine("menu \"" + menu.Title + "\" " + (menu.IsEnabled ? "enabled" : "disabled") + ":"
                        + string.Concat(menu.Items.Select((item, i) => " [" + i + "] " + item + (i == menu.SelectedIndex ? " (chosen)" : ""))));
                    break;
                case SKCanvasView canvas:
                    canvas.InvalidateSurface();
                    text.AppendLine("picture " + Save(canvas.Snapshot));
                    break;
                case ScrollView scroll:
                    Describe(scroll.Content, text);
                    break;
                case Layout<View> layout:
                    foreach (View child in layout.Children)
                    {
                        Describe(child, text);
                    }
                    break;
            }
        }

        void Number(View view, StringBuilder text)
        {
            text.Append("[" + Usable.Count + "] " + (view.IsEnabled ? "" : "disabled "));
            Usable.Add(view);
        }

        // A renderer loads an image button's picture once.
        string Load(ImageSource source)
        {
            if (!(source is StreamImageSource stream))
            {
                return "without a picture";
            }
            if (!_loaded.TryGetValue(source, out string size))
            {
                // As on Android, a stream source that gives no stream, or a closed one, shows no
                // picture.
                Stream data = stream.Stream(CancellationToken.None).Result;
                using (SKBitmap bitmap = data == null || !data.CanRead ? null : SKBitmap.Decode(data))
                {
                    size = data == null ? "without a picture" : bitmap == null ? "with an unreadable picture" : "with a picture of " + bitmap.Width + "x" + bitmap.Height;
                }
                _loaded[source] = size;
            }
            return size;
        }

        string Save(SKImage image)
        {
            if (image == null)
            {
                return "not laid out";
            }
            string path = Path.Combine(_pictures, "picture" + ++_shots + ".png");
            using (SKData png = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                File.WriteAllBytes(path, png.ToArray());
            }
            return image.Width + "x" + image.Height + " " + path;
        }

        static string Name(Color colour)
        {
            return typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.FieldType == typeof(Color) && (Color)field.GetValue(null) == colour)
                .Select(field => field.Name).FirstOrDefault() ?? (colour.IsDefault ? "Default" : colour.ToHex());
        }
    }
}
