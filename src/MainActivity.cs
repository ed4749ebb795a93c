using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.Net;

using Android.Bluetooth;

using Xamarin.Essentials;

namespace AlneZa
{
	/// <summary>
	/// Splash entry point. NoHistory keeps it off the back stack, so returning from the menu or
	/// login never shows it again.
	/// </summary>
	[Activity(Label = "@string/app_name", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, MainLauncher = true, NoHistory = true, Theme = "@style/AppTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait)]
	public class MainActivity : MasterActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Platform.Init(this, savedInstanceState);
			SetContentView(Resource.Layout.activity_splashscreen);
		}

		protected override void OnResume()
		{
			base.OnResume();
			// Checked on every resume so that returning from the system permission dialog re-runs
			// the chain until all permissions are granted; an instance that the answer finished
			// leaves it to the one it started.
			if (!IsFinishing)
			{
				DemanderPermissions();
			}
		}

		private void DemanderPermissions()
		{
			// Fine location and camera are requested together under code 1; background location is
			// asked for only once both are granted.
			if (CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted || CheckSelfPermission(Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
			{
				RequestPermissions(PERMISSIONS, 1);
			}
			//Demande spécifique android 10 et plus pour la localisation en arrière-plan
			else if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q && CheckSelfPermission(Android.Manifest.Permission.AccessBackgroundLocation) != Android.Content.PM.Permission.Granted)
			{
				// Android 10 and later grant background location separately, so it gets its own
				// request under code 2.
				RequestPermissions(PERMISSION_BG_LOCATION, 2);
			}
			else
			{
				LancerApp();
			}
		}

		private void LancerApp()
		{
			// Saved shipments are loaded before either screen starts, whichever one is opened.
			App.Current.LoadExpeditionsFromDevice();

			// A stored token alone is not enough; without a network the user is sent to the login
			// screen.
			if (AppPreferences.Token.Length > 0 && App.IsOnline(this))
			{
				var menuActivity = new Intent(this, typeof(MenuActivity));
				StartActivity(menuActivity);
			}
			else
			{
				var connectActivity = new Intent(this, typeof(ConnexionActivity));
				StartActivity(connectActivity);
			}
		}
	}
}
