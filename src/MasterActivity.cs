/*
 * Serves as the base for the app's screens. On creation it makes sure the storage folder and
 * device id file exist, and it subscribes to the shared App's Bluetooth and token-expiry events;
 * OnDestroy unsubscribes them. When the layout has the bottom Bluetooth bar, OnStart wires its
 * retry button and starts Bluetooth if there is no socket. The connection events then show or hide
 * that bar, and a success also starts the scan service. Disconnect clears the token, stops the
 * services and Bluetooth, and returns to the login screen. Permission answers for request codes 1
 * and 2 either restart MainActivity or first explain the refusal.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using Android.Bluetooth;
using AndroidX.AppCompat.App;


using ZXing.Mobile;
using Android.Content.PM;
using Android.Locations;

namespace AlneZa
{
	[Activity(Label = "")]

	public class MasterActivity : AppCompatActivity
	{
		private const int REQUEST_ENABLE_BT = 5;

		/// <summary>
		/// These two are requested together under code 1, and OnRequestPermissionsResult expects
		/// exactly two results in this order.
		/// </summary>
		protected static readonly string[] PERMISSIONS = { Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.Camera };
		/// <summary>
		/// This one is requested alone under code 2, after the foreground pair is granted.
		/// </summary>
		protected static readonly string[] PERMISSION_BG_LOCATION = { Android.Manifest.Permission.AccessBackgroundLocation };

		protected View bottomBluetooth;
		protected TextView textViewBtNotConnected;

		protected Button buttonRetry;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			CheckRepertoires();

			// App.Current is shared by every screen. The matching removals in OnDestroy stop a
			// destroyed activity from still being called.
			App.Current.NoBluetoothOnDevice += HandleNoBluetoothOnDevice;
			App.Current.BluetoothNotEnabled += HandleBluetoothNotEnabled;
			App.Current.BluetoothConnectionFailed += HandleBluetoothConnectionFailed;
			App.Current.BluetoothConnectionSucceed += HandleBluetoothConnectionSucceed;
			App.Current.TokenExpired += HandleTokenExpired;
		}

		void HandleTokenExpired(object sender, EventArgs e)
		{
			// All the handlers run one after another on the UI thread. Disconnect empties the
			// token synchronously, so every later screen takes the Finish branch.
			RunOnUiThread(() =>
			{
				// Only the first screen to hear it logs out; the others just close.
				if (AppPreferences.Token.Length > 0)
				{
					Disconnect();
				}
				else
				{
					Finish();
				}
			});
		}

		protected override void OnStart()
		{
			base.OnStart();

			// Only some layouts contain the bar. A null result means this screen has no Bluetooth
			// UI and skips the whole setup.
			bottomBluetooth = FindViewById<View>(Resource.Id.bottom_bluetooth);
			if (bottomBluetooth != null)
			{

				textViewBtNotConnected = FindViewById<TextView>(Resource.Id.textViewBtNotConnected);

				buttonRetry = FindViewById<Button>(Resource.Id.buttonRetry);
				// The handler is attached on each start and detached in OnStop, so repeated start
				// and stop cycles do not stack handlers.
				buttonRetry.Click += ButtonRetry_Click;

				// Bluetooth is initialised only while App.LeSocket is null, so an existing socket
				// is left untouched.
				if (App.LeSocket == null)
				{
					App.Current.InitializeBluetooth();
				}
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		protected override void OnStop()
		{
			if (buttonRetry != null)
			{
				buttonRetry.Click -= ButtonRetry_Click;
			}

			base.OnStop();
		}

		protected override void OnDestroy()
		{
			App.Current.NoBluetoothOnDevice -= HandleNoBluetoothOnDevice;
			App.Current.BluetoothNotEnabled -= HandleBluetoothNotEnabled;
			App.Current.BluetoothConnectionFailed -= HandleBluetoothConnectionFailed;
			App.Current.BluetoothConnectionSucceed -= HandleBluetoothConnectionSucceed;
			App.Current.TokenExpired -= HandleTokenExpired;
			
			base.OnDestroy();
		}

		/// <summary>
		/// The button shows progress text and stops responding to clicks until a success or failure
		/// event makes it clickable again.
		/// </summary>
		private void ButtonRetry_Click(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				textViewBtNotConnected.Text = "Connexion en cours...";
				buttonRetry.Clickable = false;

				if (App.LeSocket == null)
				{
					App.Current.InitializeBluetooth();
				}
			});
		}

		/// <summary>
		/// Besides hiding the bar and re-enabling retry, this starts the scan service, even on
		/// screens that have no bar.
		/// </summary>
		private void HandleBluetoothConnectionSucceed(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				if (bottomBluetooth != null)
				{
					bottomBluetooth.Visibility = ViewStates.Gone;
					if (buttonRetry != null)
					{
						buttonRetry.Clickable = true;
					}
				}
				App.StartScanService();
			});
		}

		/// <summary>
		/// Shows the bar with a failure message and makes retry clickable, so the user can try
		/// again.
		/// </summary>
		private void HandleBluetoothConnectionFailed(object sender, EventArgs e)
		{
			RunOnUiThread(() =>
			{
				if (bottomBluetooth != null)
				{
					bottomBluetooth.Visibility = ViewStates.Visible;
					textViewBtNotConnected.Text = "Échec de la connexion Bluetooth";

					if (buttonRetry != null)
					{
						buttonRetry.Clickable = true;
					}
				}
			});
		}

		private void HandleBluetoothNotEnabled(object sender, EventArgs e)
		{
			DisplayToast("Le bluetooth n'est pas activé sur cet appareil");
		}

		private void HandleNoBluetoothOnDevice(object sender, EventArgs e)
		{
			DisplayToast("Cet appareil ne dispose pas du Bluetooth");
		}
		
		/// <summary>
		/// The token is cleared first, so other screens hearing TokenExpired only close themselves.
		/// The scan service, location service and Bluetooth then stop before the login screen
		/// starts and this one finishes.
		/// </summary>
		protected void Disconnect()
		{
			AppPreferences.Token = string.Empty;

			App.StopScanService();
			App.StopLocationService();

			App.DisconnectBluetooth();

			var connectActivity = new Intent(this, typeof(ConnexionActivity));
			StartActivity(connectActivity);

			Finish();
		}
		
		/// <summary>
		/// The toast is posted to the UI thread, so background callbacks can call this too. The
		/// duration defaults to long.
		/// </summary>
		protected void DisplayToast(string message, ToastLength duration = ToastLength.Long)
		{
			RunOnUiThread(() =>
			{
				Toast.MakeText(this, message, duration).Show();
			});
		}

		/// <summary>
		/// Code 1 answers the location and camera request, and code 2 answers the background
		/// location request. Any other code goes to the base class.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
		{
			if (requestCode == 1)
			{
				// Both permissions must be granted. Any other result shows the explanation,
				// including a cancelled request with empty arrays.
				if (grantResults.Length == 2 && grantResults[0] == Android.Content.PM.Permission.Granted && grantResults[1] == Android.Content.PM.Permission.Granted)
				{
					CheckRepertoires();

					// MainActivity is started again instead of going on from here, so it re-runs
					// the permission checks from the beginning.
					var mainActivity = new Intent(this, typeof(MainActivity));
					StartActivity(mainActivity);
					Finish();
				}
				else
				{
					// dialog is assigned by Create below. The button lambda reads it only when
					// clicked, by which time it is set.
					AndroidX.AppCompat.App.AlertDialog dialog = null;
					var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
					// The dialog cannot be dismissed, so the only way out is the button, which
					// restarts MainActivity and therefore asks again.
					builder.SetCancelable(false);
					builder.SetTitle("Permissions requises");
					builder.SetMessage("Les permissions suivantes sont nécessaires au bon fonctionnement de l'application : \n- l'accès à la localisation du téléphone\n- l'accès à la caméra du téléphone");
					builder.SetPositiveButton("J'ai compris", (c, ev) =>
					{
						var mainActivity = new Intent(this, typeof(MainActivity));
						StartActivity(mainActivity);
						dialog.Dismiss();
						Finish();
					});

					dialog = builder.Create();
					dialog.Show();
				}
			}
			else if (requestCode == 2)
			{
				// A refusal still ends by restarting MainActivity, which asks for background
				// location again on its next resume.
				if (!(grantResults.Length == 1 && grantResults[0] == Android.Content.PM.Permission.Granted))
				{
					AndroidX.AppCompat.App.AlertDialog dialog = null;
					var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
					builder.SetCancelable(false);
					builder.SetTitle("Permission requise");
					builder.SetMessage("L'accès à la localisation en arrière-plan est nécessaire au bon fonctionnement de l'application");
					builder.SetPositiveButton("J'ai compris", (c, ev) =>
					{
						var mainActivity = new Intent(this, typeof(MainActivity));
						StartActivity(mainActivity);
						dialog.Dismiss();
						Finish();
					});

					dialog = builder.Create();
					dialog.Show();
				}
				else
				{
					var mainActivity = new Intent(this, typeof(MainActivity));
					StartActivity(mainActivity);
					Finish();
				}
			}
			else
			{
				base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			}
		}
		/// <summary>
		/// Creates the Lanbebex folder under App.internalPath. On first run it writes a new GUID
		/// line to Device.txt there; later runs find the file and only read its first line. Any IO
		/// exception is swallowed.
		/// </summary>
		private static void CheckRepertoires()
		{
			string repertoireAppli = Path.Combine(App.internalPath, "Lanbebex");
			try
			{
				var repertoire = repertoireAppli;
				if (!Directory.Exists(repertoire))
				{
					Directory.CreateDirectory(repertoire);
				}

				string deviceFilePath = Path.Combine(repertoire, "Device.txt");

				if (File.Exists(deviceFilePath))
				{
					StreamReader sr = new StreamReader(deviceFilePath);
					string deviceId = sr.ReadLine();
					sr.Close();
				}
				else
				{
					StreamWriter sw = new StreamWriter(deviceFilePath);
					string deviceId = Guid.NewGuid().ToString();
					sw.WriteLine(deviceId);
					sw.Close();
				}

				repertoire = App.internalPath;
				if (!Directory.Exists(repertoire))
				{
					Directory.CreateDirectory(repertoire);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
