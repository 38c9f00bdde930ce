using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinterRemote.Host;
using Xamarin.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("WinterRemote.Tests.BeforeResetFirst", "WinterRemote.Tests")]

namespace WinterRemote.Tests
{
    // The app keeps its state in statics, so one phone serves the whole run: the host stand-in's
    // platform and main thread, the app listening on AppPort, and this test as the desk at
    // 127.0.0.2:7100, where the replies go.
    public partial class RemoteTests : IDisposable
    {
        const int AppPort = 7101;
        static readonly Phone Phone = new Phone();
        static readonly List<Exception> Crashes = new List<Exception>();
        static readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
        static UdpClient desk;
        static bool started;

        public RemoteTests()
        {
            if (started)
            {
                return;
            }
            started = true;
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Phone.Main.Run();
                    }
                    catch (Exception e)
                    {
                        lock (Crashes)
                        {
                            Crashes.Add(e);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            On(() => Phone.Boot());
            On(() => UDP.StartListen(AppPort));
            OpenDesk();
        }

        // A crash on the main thread, which would end the app, fails the test that caused it.
        public void Dispose()
        {
            On(() => 0);
            lock (Crashes)
            {
                Exception crash = Crashes.FirstOrDefault();
                Crashes.Clear();
                Assert.Null(crash);
            }
        }

        static void OpenDesk()
        {
            UdpClient udp = desk = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 7100));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        Replies.Add(Encoding.UTF8.GetString(udp.Receive(ref from)));
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        static void On(Action work)
        {
            On(() =>
            {
                work();
                return 0;
            });
        }

        static T On<T>(Func<T> work)
        {
            TaskCompletionSource<T> done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Phone.Main.Post(state =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            Assert.True(done.Task.Wait(10000), "the main thread did not answer");
            return done.Task.Result;
        }

        static void Send(params string[] commands)
        {
            foreach (string command in commands)
            {
                byte[] data = Encoding.UTF8.GetBytes(command);
                desk.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, AppPort));
            }
        }

        // Waits for the app to have handled all that was sent, and gives the replies it sent
        // meanwhile.
        static List<string> Sync()
        {
            Send("remote_addimage:sync");
            List<string> replies = new List<string>();
            while (Replies.TryTake(out string reply, 10000))
            {
                if (reply == "@wm_echo: Image sync not added - bad formatting")
                {
                    return replies;
                }
                replies.Add(reply);
            }
            throw new XunitException("no answer from the app; replies: " + string.Join(" / ", replies));
        }

        // Sends and waits until the app has handled it; gives the replies.
        static List<string> Desk(params string[] commands)
        {
            Sync();
            Send(commands);
            return Sync();
        }

        static string Screen()
        {
            return On(() => Phone.Screen());
        }

        static string[] Lines()
        {
            return Screen().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        // Looks at the screen, then does what a person does to the first view there that fits:
        // action is the host's command, with {0} for the view's number.
        static List<string> Touch(Func<View, bool> view, string action = "tap {0}")
        {
            Sync();
            On(() =>
            {
                Phone.Screen();
                int n = Phone.Usable.FindIndex(v => view(v));
                Assert.True(n >= 0, "no such view on the screen");
                Phone.Do(string.Format(action, n));
            });
            return Sync();
        }

        static List<string> Tap(string text)
        {
            return Touch(v => (v as Button)?.Text == text);
        }

        static List<string> Person(string line)
        {
            Sync();
            On(() =>
            {
                Phone.Screen();
                Phone.Do(line);
            });
            return Sync();
        }

        static string Dialog()
        {
            return On(() => Phone.Dialog);
        }

        static void Reset()
        {
            Desk("remote_reset:Show|2|4|3", "remote_currenttimer:Flow");
        }

        static void ShowPage(string title)
        {
            Desk("remote_setpage:" + title);
        }
    }

    // Tests named ...BeforeReset see the app as it starts, so they run first.
    public class BeforeResetFirst : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(test => !test.TestMethod.Method.Name.EndsWith("BeforeReset")).ThenBy(test => test.TestMethod.Method.Name);
        }
    }
}
