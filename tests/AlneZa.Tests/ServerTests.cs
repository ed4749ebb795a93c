using System.IO;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>Login, menu, scan screen, shipment detail, validation, consignment notes and token expiry through the device and the stand-in web services.</summary>
	public class ServerTests
	{
		[Fact]
		public void A_refused_login_shows_the_error_then_an_accepted_one_stores_the_token_and_settings()
		{
			// No token is stored, so the app opens on the login screen.
			using var phone = Phone.Ready(proxyPort: WebServices.Port);
			phone.Do("check checkBox_CGU");
			phone.Do("type editText_Login livreur");
			phone.Do("type editText_Mdp faux");
			phone.Do("tap button_Connect");
			phone.Wait("-- dialog: Erreur --\nIdentifiant ou mot de passe incorrect");
			// The next attempt only retypes the password.
			Assert.StartsWith("== Connexion ==", phone.Do("tap J'ai compris"));

			phone.Do("type editText_Mdp motdepasse");
			phone.Do("tap button_Connect");
			phone.Wait("-- dialog: Message --\nBienvenue ! Pensez à valider vos tournées avant 18 h.");
			Assert.StartsWith("== AlneZa ==", phone.Do("tap OK"));
			WebServices.Logged("POST https://mobile.example/test001.php login livreur: token issued");

			var preferences = File.ReadAllText(Path.Combine(phone.DataDir, "preferences.json"));
			// The token must be 32 hex digits; the server's settings and the login go to
			// preferences, while the password goes to secure storage.
			Assert.Matches("\"Token\":\"[0-9a-f]{32}\"", preferences);
			Assert.Contains("\"IMG_MAX_W\":\"800\",\"IMG_MAX_H\":\"600\",\"GPS_DELAY\":\"2\",\"GPS_MAX\":\"20\"", preferences);
			Assert.Contains("\"Login\":\"livreur\"", preferences);
			Assert.Contains("\"Password\":\"motdepasse\"", File.ReadAllText(Path.Combine(phone.DataDir, "securestorage.json")));
		}

		[Fact]
		public void A_crash_report_left_by_the_app_is_sent_from_the_menu_then_deleted()
		{
			string crash = null;
			using var phone = WebServices.LoggedIn(prepare: dir =>
			{
				crash = Path.Combine(dir, "Documents", "fatalerror.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(crash));
				// A tagged crash file in Documents is picked up once logged in, uploaded and then
				// deleted.
				File.WriteAllText(crash, "<_VER>11</_VER>\n<_MDL>Stand-in phone</_MDL>\n<_EXC>System.Exception: panne 42</_EXC>");
			});

			WebServices.Logged("crash report stored: version = 11 model = Stand-in phone exception = System.Exception: panne 42");
			// A short pause lets the deletion follow the logged upload.
			phone.Do("sleep 200");
			Assert.False(File.Exists(crash));
		}

		[Fact]
		public void A_scanned_code_brings_its_shipment_and_an_unknown_one_stays_unknown()
		{
			string dir;
			using (var first = WebServices.LoggedIn())
			{
				dir = first.DataDir;
				first.Do("tap buttonScanner");
				first.Do("type editTextScanIntegre COLIS0005");
				first.Wait("0: \"Garage Petit");
				// One of two parcels scanned with 30 kg, shown with the boutonerreur style.
				Assert.Contains("\"Colis : 1/2\" | \"Poids : 30,000kg\" {boutonerreur}", first.Screen);
				first.Do("type editTextScanIntegre INCONNU42");
				// A code the server does not know gets its own row.
				first.Wait("1: \"INCONNU42\" | \"Code barre inconnu");

				first.Do("item scanFragment_listView 0");
				first.Do("item list_view_serial 0");
				// Choice 0 would leave every parcel absent, so the app asks; Non keeps COLIS0005
				// scanned.
				first.Do("choose 0");
				first.Do("tap Valider");
				first.Wait("-- dialog: Tous les colis sont marqués absents --");
				Assert.Contains("0: \"COLIS0005\" | \"Scanné\"", first.Do("tap Non"));
			}

			// Restarting on the same folder shows the shipment and its parcel states survived.
			using var phone = new Phone(dir, WebServices.Port);
			phone.Do("tap buttonScanner");
			phone.Do("item scanFragment_listView 0");
			Assert.StartsWith("== Détail de l'expédition ==", phone.Screen);
			Assert.Contains("0: \"COLIS0005\" | \"Scanné\"\n    1: \"COLIS0006\" | \"\"", phone.Screen);
			phone.Do("item list_view_serial 1");
			phone.Do("choose 2");
			phone.Do("tap Valider");
			// Choice 2 counts as scanned: the recap reaches 2/2 and turns green.
			Assert.Contains("text_view_recap_qte: \"Colis : 2/2\"", phone.Screen);
			Assert.Contains("linear_layout_recap:  {jaldelor_fond_securing_green}", phone.Screen);
		}

		[Fact]
		public void The_shipment_detail_sends_its_note_and_weight_to_the_server()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS0004");
			phone.Wait("0: \"Librairie");
			phone.Do("item scanFragment_listView 0");

			phone.Do("tap button_plus");
			phone.Do("tap buttonAjoutNote");
			phone.Do("type editSaisieTexte Livré au voisin");
			phone.Do("tap Valider");
			phone.Wait("text_view_recap_notes: \"Livré au voisin\"");
			// Each detail change is sent to the server for EXP1002.
			WebServices.Logged("note \"Livré au voisin\" on EXP1002");

			phone.Do("tap button_plus");
			phone.Do("tap buttonActuPoids");
			phone.Do("type editSaisieEntier 5");
			phone.Do("tap Valider");
			phone.Wait("text_view_recap_poids: \"Poids : 5,000kg\"");
			WebServices.Logged("weight 5 on EXP1002");

			phone.Do("back");
			phone.Do("back");
			// With the end character from settings row 1, text before it is taken as a full code
			// and only what follows stays in the field; COLIS0005 thus adds its shipment as a
			// second row.
			phone.EndCharacter(1);
			phone.Do("tap buttonScanner");
			phone.Do("item scanFragment_listView 0");
			phone.Do("type editText_hidden COLIS00");
			Assert.Contains("editText_hidden: \"COLIS0\"", phone.Do("type editText_hidden COLIS0005 COLIS0"));
			phone.Do("back");
			phone.Wait("1: \"Garage Petit");
			Assert.Contains("scanFragment_listView: 2 rows", phone.Screen);
		}

		[Fact]
		public void Shipments_moved_to_another_queue_are_only_there_after_a_restart()
		{
			string dir;
			using (var phone = WebServices.LoggedIn())
			{
				dir = phone.DataDir;
				phone.Do("tap buttonScanner");
				phone.Do("type editTextScanIntegre COLIS0001");
				phone.Do("type editTextScanIntegre COLIS0004");
				phone.Wait("1: \"Librairie");
				// The chosen index is the target queue, matching the tab that shows the shipment
				// after the restart.
				phone.Do("longitem scanFragment_listView 1");
				phone.Do("choose 1");
				phone.Do("tap Valider");
				phone.Do("longitem scanFragment_listView 0");
				phone.Do("choose 2");
				phone.Do("tap Déplacer tout");
				Assert.Contains("scanFragment_listView: 0 rows", phone.Do("tap Valider"));
			}

			using var again = new Phone(dir, WebServices.Port);
			// The scan queue is empty at once, but the moved shipments show in their tabs only
			// after the restart.
			Assert.Contains("scanFragment_listView: 0 rows", again.Do("tap buttonScanner"));
			Assert.Contains("1 rows\n    0: \"Librairie", again.Do("tab 1"));
			Assert.Contains("1 rows\n    0: \"Boulangerie", again.Do("tab 2"));
		}

		/// <summary>Validates the Ramasse queue holding that parcel; returns the consignment note the server made.</summary>
		static string Validate(Phone phone, string colis, string note)
		{
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre " + colis);
			phone.Wait("0: \"Fromagerie Roux");
			Assert.StartsWith("== Validation de la file ==", phone.Do("tap buttonValidation"));
			phone.Do("tap buttonNote");
			phone.Do("type textViewNote " + note);
			phone.Do("tap Valider");
			phone.Do("tap buttonEnvoyer");
			phone.Wait("toast: Scans envoyés avec succès");
			// One shipment with 1 of 4 parcels scanned; the first regex group gives the CMR
			// number.
			return WebServices.Logged("(CMR\\d+) Ramasse, 1 shipments, 1/4 parcels, note \"" + note + "\"").Groups[1].Value;
		}

		[Fact]
		public void A_validated_queue_becomes_a_consignment_note_and_is_emptied()
		{
			using var phone = WebServices.LoggedIn();
			Validate(phone, "COLIS0008", "Quai 3");
			// After sending, the app stays on the scan screen with the queue emptied.
			Assert.StartsWith("== Scan de colis ==", phone.Screen);
			Assert.Contains("scanFragment_listView: 0 rows", phone.Screen);
		}

		[Fact]
		public void The_notes_screen_lists_the_day_and_the_week_and_opens_a_note()
		{
			using var phone = WebServices.LoggedIn();
			string cmr = Validate(phone, "COLIS0009", "Tournée du matin");
			phone.Do("back");
			phone.Do("tap buttonLdv");
			// The day list shows the new note with its queue, counts and a weight written with a
			// point.
			phone.Wait("\"n° " + cmr + "\" | \"Ramasse\" | \"Expés : 1\" | \"colis : 1/4\" | \"poids : 7.75kg\"");

			phone.Do("tap buttonSemaine");
			phone.Wait("n° " + cmr);
			// Once the week is listed, its button is gone.
			Assert.DoesNotContain("buttonSemaine", phone.Screen);
			phone.Do("item lettres_voiture_list 0");
			Assert.Contains("url: http://mob.parcels.example/cmr/", phone.Screen);
			phone.Do("back");

			phone.Do("menu Saisie manuelle");
			phone.Do("type saisieManuelle COLIS0009");
			// Typing a parcel code finds the note that holds it and opens its PDF.
			phone.Do("tap Valider");
			phone.Wait("url: http://mob.parcels.example/cmr/" + cmr + ".pdf");

			phone.Do("back");
			phone.Do("back");
			phone.EndCharacter(1);
			phone.Do("tap buttonLdv");
			phone.Do("type editTextScanIntegre COLIS00");
			// The same end-character rule applies here; the partial COLIS00 is never queried, as
			// the final log check confirms.
			phone.Do("type editTextScanIntegre COLIS0009 COL");
			phone.Wait("url: http://mob.parcels.example/cmr/" + cmr + ".pdf");
			Assert.Contains("editTextScanIntegre: \"COL\"", phone.Do("back"));
			Assert.DoesNotContain(WebServices.Log, l => l.Contains("tracking_number COLIS00:"));
		}

		[Fact]
		public void A_token_the_server_no_longer_knows_sends_the_user_back_to_login()
		{
			// A stale token with a stored login.
			using var phone = Phone.Ready("{\"Token\":\"perime\",\"Login\":\"chauffeur\"}", WebServices.Port);
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS0001");
			phone.Wait("== Connexion ==");
			Assert.Contains("editText_Login: \"chauffeur\"", phone.Screen);
			// On expiry the token is removed from preferences and the login field is filled in
			// again.
			Assert.DoesNotContain("\"Token\":\"perime\"", File.ReadAllText(Path.Combine(phone.DataDir, "preferences.json")));
		}
	}
}
