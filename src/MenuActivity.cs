/*
 * Serves as the main menu after login. It starts the scan and location services, uploads any saved
 * crash file, and opens scanning, consignment notes, settings or logout. The crash upload reads
 * fatalerror.txt, joins five tagged fields into one text, and posts it as JSON along with the
 * token; the file is then deleted whatever the result. Scanning opens only when the GPS or the
 * network location provider is on. Back sends the task to the background instead of closing the
 * menu.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Widget;

using AndroidX.Core.Content;

using Android.Bluetooth;
using AndroidX.AppCompat.App;
using Android.Net;
using Xamarin.Essentials;

using ZXing.Mobile;

using AlneZa.Utils;

using Android.Icu.Text;

using Newtonsoft.Json;
using System.Net.Http;

namespace AlneZa
{
	/// <summary>
	/// With SingleTask there is at most one menu instance in its task, so starting it again reuses
	/// this one.
	/// </summary>
	[Activity(Label = "@string/app_name", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTask)]

	public class MenuActivity : MasterActivity
	{
		private Button buttonScanner;
		private Button buttonLdv;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.activity_menu);

			buttonScanner = FindViewById<Button>(Resource.Id.buttonScanner);
			buttonScanner.Click += ButtonScanner_Click;

			buttonLdv = FindViewById<Button>(Resource.Id.buttonLdv);
			buttonLdv.Click += ButtonLdv_Click;

			// Each service start has its own try block, so one failing does not prevent the other
			// or the crash check.
			try
			{
				App.StartScanService();
			}
			catch (Exception ex)
			{

			}

			try
			{
				App.StartLocationService();
			}
			catch (Exception ex)
			{

			}

			// This method is async void, so OnCreate returns at once and the upload runs while the
			// menu is shown.
			CheckCrashReportAsync();
		}
		
		/// <summary>
		/// The delete follows the await whatever SendCrashReportAsync returns, so a failed upload
		/// still removes the file.
		/// </summary>
		private async void CheckCrashReportAsync()
		{
			string crashFile = Path.Combine(App.internalPath, "fatalerror.txt");

			if (File.Exists(crashFile))
			{
				await SendCrashReportAsync(crashFile);
				try
				{
					File.Delete(crashFile);
				}
				catch (Exception)
				{

				}
			}
		}
		
		/// <summary>
		/// Returns true only when the reply parses as JsonRetour with an empty error. Being
		/// offline, a serialisation that yields nothing, a network exception or an unparsable body
		/// all give false.
		/// </summary>
		private async Task<bool> SendCrashReportAsync(string crashFile)
		{
			string url = "https://mob.crash-reports.example/crashs.php";
			url += "?token=" + AppPreferences.Token;
			
			var jsonSent = string.Empty;
			var retour = string.Empty;
			
			if (App.IsOnline(this))
			{
				jsonSent = GenererCrashReport(crashFile);
				if (jsonSent.Length > 0)
				{
					try
					{
						HttpResponseMessage response = await App.clientHttp.PostAsync(url, new StringContent(jsonSent, Encoding.UTF8, "application/json"));
						retour = await response.Content.ReadAsStringAsync();
					}
					catch (Exception ex)
					{
						// A network failure only shows a toast and leaves retour empty, which
						// leads to false below.
						DisplayToast("Serveur injoignable");
					}
				}
			}
			else
			{
				return false;
			}

			if (retour.Length > 0)
			{
				JsonRetour jsRetour = null;
				try
				{
					jsRetour = JsonConvert.DeserializeObject<JsonRetour>(retour);
				}
				catch (Exception)
				{
				}

				if (jsRetour != null)
				{
					if (jsRetour.error.Length == 0)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Builds one text of the form version = … model = … exception = … lastActivity = … erreurs
		/// = … from the file's _VER, _MDL, _EXC, _LAST and _ERR tags, then serialises it. An
		/// unreadable or empty file gives an empty string.
		/// </summary>
		private static string GenererCrashReport(string crashFile)
		{
			string retour = string.Empty;

			if (File.Exists(crashFile))
			{
				string crashReport = string.Empty;
				try
				{
					crashReport = File.ReadAllText(crashFile);
				}
				catch
				{

				}

				if (crashReport.Length > 0)
				{
					JsonCrashReport crashReportJs = new JsonCrashReport()
					{
						datas = "version = " + StringXML.InnerText(crashReport, "_VER") + " model = " + StringXML.InnerText(crashReport, "_MDL") + " exception = " + StringXML.InnerText(crashReport, "_EXC") + " lastActivity = " + StringXML.InnerText(crashReport, "_LAST") + " erreurs = " + StringXML.InnerText(crashReport, "_ERR")
					};

					try
					{
						retour = JsonConvert.SerializeObject(crashReportJs);
					}
					catch (Exception ex)
					{
						retour = string.Empty;
					}
				}
			}

			return retour;
		}

		public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.menu_connexion, menu);
			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Both items still reach the base handler after acting. Logout runs Disconnect, which also
		/// finishes this screen.
		/// </summary>
		public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.itemParametres:
					var parametresActivity = new Intent(this, typeof(ConfigurationActivity));
					StartActivity(parametresActivity);
					break;

				case Resource.Id.itemDeconnexion:
					Disconnect();
					break;
			}
			return base.OnOptionsItemSelected(item);
		}

		private void ButtonScanner_Click(object sender, EventArgs e)
		{
			// Either provider is enough. Each check has its own try, so an exception leaves that
			// provider counted as off.
			LocationManager locationManager = (LocationManager)GetSystemService(Context.LocationService);

			bool gps_enabled = false;
			bool network_enabled = false;

			try
			{
				gps_enabled = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
			}
			catch (Exception ex)
			{

			}

			try
			{
				network_enabled = locationManager.IsProviderEnabled(LocationManager.NetworkProvider);
			}
			catch (Exception ex)
			{

			}

			// Only when both providers are off does the dialog replace opening ScanActivity.
			if (!gps_enabled && !network_enabled)
			{
				ShowLocationNotEnabledDialog();
			}
			else
			{
				var scanActivity = new Intent(this, typeof(ScanActivity));
				StartActivity(scanActivity);
			}
		}

		private void ShowLocationNotEnabledDialog()
		{
			AndroidX.AppCompat.App.AlertDialog dialog = null;
			var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
			builder.SetTitle("Localisation désactivée");
			builder.SetCancelable(false);
			builder.SetMessage(Resource.String.gps_message);
			builder.SetPositiveButton("J'ai compris", (c, ev) =>
			{
				dialog.Dismiss();
			});

			dialog = builder.Create();
			dialog.Show();
		}

		private void ButtonLdv_Click(object sender, EventArgs e)
		{
			var lettreDeVoitureActivity = new Intent(this, typeof(LettresVoitureActivity));
			StartActivity(lettreDeVoitureActivity);
		}

		/// <summary>
		/// The whole task moves to the background instead of finishing, so the menu is not
		/// destroyed and comes back as it was.
		/// </summary>
		public override void OnBackPressed()
		{
			MoveTaskToBack(true);
		}
	}
}
