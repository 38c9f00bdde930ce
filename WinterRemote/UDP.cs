/*
 * Sends and receives the text commands over UDP; StartListen must run before any SendUdp, since it
 * creates both clients. A background loop decodes each datagram as UTF-8 and hands it to
 * RemotePage.ParseCommand on the main thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Xamarin.Forms;

namespace WinterRemote
{
    static class UDP
    {
        static bool Running;
        static UdpClient sender;
        static UdpClient listener;
        internal const int udpPort = 7100;
        internal static IPEndPoint wmEP;

        internal static void StartListen(int port)
        {
            if (Running)
            {
                return;
            }
            sender = new UdpClient();
            listener = new UdpClient(port);

            Task.Run(async () =>
            {
                Running = true;
                using (UdpClient udpListener = listener)
                {
                    while (Running)
                    {
                        UdpReceiveResult r = await udpListener.ReceiveAsync();
                        string data = Encoding.UTF8.GetString(r.Buffer);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            (Application.Current.MainPage as RemotePage).ParseCommand(data, r.RemoteEndPoint);
                        });
                    }
                }
            });
        }

        internal static void StopListen()
        {
            Running = false;
            listener.Close();
            sender.Close();
            sender.Dispose();
        }

        /// <summary>
        /// Encodes as ASCII, so characters outside it go out as '?'. The 5 ms sleep blocks the
        /// caller, which for command handlers is the main thread.
        /// </summary>
        internal static void SendUdp(string command, IPAddress ip, int port)
        {
            byte[] data = Encoding.ASCII.GetBytes(command);
            sender.Send(data, data.Length, new IPEndPoint(ip, port));
            Thread.Sleep(5);
        }
    }
}
