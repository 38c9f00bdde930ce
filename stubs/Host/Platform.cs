// Host stand-in: the part of a Xamarin.Forms platform that App needs on a machine that has none.
// It plays Android's part: a main thread whose queue the program's loop runs, named font sizes,
// a plain native size for layout, and system resources.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace WinterRemote.Host
{
    // The app's main thread: Run takes the posted work in order, as Android's looper does, and
    // awaited work comes back to it.
    public class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        Thread _thread;
        bool _quit;

        public bool IsCurrent => Thread.CurrentThread == _thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(() => d(state));
        }

        public void Run()
        {
            _thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            while (!_quit)
            {
                _queue.Take()();
            }
        }

        public void Quit()
        {
            _queue.Add(() => _quit = true);
        }
    }

    public class AndroidPlatform : IPlatformServices, ISystemResourcesProvider
    {
        readonly MainThread _main;

        public AndroidPlatform(MainThread main)
        {
            _main = main;
        }

        public static void Init(MainThread main)
        {
            AndroidPlatform platform = new AndroidPlatform(main);
            Device.PlatformServices = platform;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(platform);
        }

        public bool IsInvokeRequired => !_main.IsCurrent;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action)
        {
            _main.Post(state => action(), null);
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Medium:
                    return 18;
                case NamedSize.Large:
                    return 22;
                default:
                    return 14;
            }
        }

        // A plain measure: a view with text is as wide as its characters and a line and a half
        // high; any other view is a 40-pixel square.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Picker)?.Title ?? (view as TimePicker)?.Format;
            double font = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? (view as Picker)?.FontSize ?? (view as TimePicker)?.FontSize ?? 0;
            if (text == null || font <= 0)
            {
                return new SizeRequest(new Size(40, 40));
            }
            return new SizeRequest(new Size(Math.Min(widthConstraint, text.Length * font * 0.6), font * 1.5));
        }

        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("no network streams on the host");
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException("no isolated storage on the host");
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            throw new NotSupportedException("no timers on the host");
        }

        public Ticker CreateTicker()
        {
            throw new NotSupportedException("no animations on the host");
        }

        public void OpenUriAction(Uri uri)
        {
        }

        public void QuitApplication()
        {
            _main.Quit();
        }
    }
}
