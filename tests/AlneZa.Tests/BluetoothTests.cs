using System.IO;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>A Bluetooth scanner paired from the settings, reconnected from the banner, read by the scan service.</summary>
	public class BluetoothTests
	{
		/// <summary>
		/// Device command that makes a scanner with this name and address visible; the second test
		/// issues it only after launch, so the first connection attempt fails.
		/// </summary>
		const string Scanner = "bt-device Scanner Zebra 00:11:22:33:44:55";

		[Fact]
		public void A_scanner_found_in_the_settings_is_paired_and_its_codes_and_messages_reach_the_scan_screen()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("menu Paramètres");
			phone.Do("menu Caractère de fin de code-barre");
			phone.Do("check checkBox_saisie_manuelle");
			// With manual entry checked, the save refuses \q with a toast before any scanner is
			// involved.
			phone.Do("type editText_bc_end \\q");
			Assert.Contains("toast: Caractère de fin invalide.", phone.Do("tap buttonSave"));
			phone.Do("tap buttonCancel");
			phone.Do(Scanner);
			phone.Do("bluetooth off");
			Assert.Contains("toast: Le bluetooth doit être activé pour rechercher des périphériques", phone.Do("tap buttonRechercher"));
			phone.Do("tap buttonActiverBt");

			phone.Do("tap buttonRechercher");
			phone.Wait("listDiscovery: 1 rows\n    0: \"Scanner Zebra\"");
			phone.Wait("buttonRechercher: [Rechercher des périphériques]");
			Assert.Contains("buttonRechercher: [Arrêter la recherche]", phone.Do("tap buttonRechercher"));
			phone.Wait("buttonRechercher: [Rechercher des périphériques]");
			// Picking the found row does not show the service banner at once; it appears only
			// later, hence the Wait.
			Assert.DoesNotContain("Service de scan actif", phone.Do("item listDiscovery 0"));
			phone.Wait("AlneZa: Service de scan actif");
			Assert.Contains("\"bonded 00:11:22:33:44:55\":\"Scanner Zebra\"", File.ReadAllText(Path.Combine(phone.DataDir, "device.json")));

			phone.Do("back");
			phone.Do("tap buttonScanner");
			phone.Do("scanner COLIS0010");
			phone.Wait("0: \"Fromagerie Roux");
			WebServices.Logged("GET https://mob.tracking.example/expedition2.php serial COLIS0010");
			// A scanner line that is not a parcel code ends up as a toast on the scan screen.
			phone.Do("scanner 85%");
			phone.Wait("toast: 85%");
		}

		[Fact]
		public void The_last_scanner_is_connected_again_from_the_banner_which_offers_retry_while_it_is_out_of_range()
		{
			using var phone = WebServices.LoggedIn(prepare: dir =>
			{
				// Splices a bond into the granted permissions by replacing the closing brace of
				// the Permissions JSON; LAST_BT_MAC then names the scanner the app tries again at
				// start.
				File.WriteAllText(Path.Combine(dir, "device.json"), Phone.Permissions.Replace("}", ",\"bonded 00:11:22:33:44:55\":\"Scanner Zebra\"}"));
				File.WriteAllText(Path.Combine(dir, "preferences.json"), "{\"LAST_BT_MAC\":\"00:11:22:33:44:55\"}");
			});
			phone.Wait("textViewBtNotConnected: \"Échec de la connexion Bluetooth\"\nbuttonRetry: [Réessayer]");

			phone.Do(Scanner);
			phone.Do("tap buttonRetry");
			phone.Wait("buttonLdv: [Lettres de voiture]\nmenu:");
			phone.Do("tap buttonScanner");
			phone.Do("scanner COLIS0011");
			phone.Wait("0: \"Pharmacie Girard");
		}
	}
}
