/*
 * Starts the app on Android: Essentials and Forms are set up with the saved state before App is
 * loaded. Rotation and resizing are handled in place, so the activity is not recreated.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace WinterRemote.Droid
{
	[Activity(Label = "WinterRemote", Theme = "@style/Theme.AppCompat.NoActionBar", MainLauncher = true,
		ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
	public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			Xamarin.Forms.Forms.Init(this, savedInstanceState);
			LoadApplication(new App());
		}
	}
}
