/*
 * Makes a RemotePage the main page and ties the UDP listener to the app lifecycle: it starts
 * listening on UDP.udpPort at launch and on resume, and stops while the app sleeps.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WinterRemote;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace WinterRemote
{
    public partial class App : Application
    {

        public App()
        {
            InitializeComponent();

            MainPage = new RemotePage();
        }

        protected override void OnStart()
        {
            UDP.StartListen(UDP.udpPort);
        }

        protected override void OnSleep()
        {
            UDP.StopListen();
        }

        protected override void OnResume()
        {
            UDP.StartListen(UDP.udpPort);
        }
    }
}
