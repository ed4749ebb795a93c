/*
 * Drives the app through a simulated phone with text commands (Do, Wait, tap, type) and checks the
 * text of the screen it renders. The tests cover the permission prompts, login validation, menu
 * navigation, the scan screen's per-tab queues and their survival across a restart. Each test
 * builds its own phone inside a using block. Phone.Ready starts past the permission prompts, and
 * when given a stored token payload it opens at the menu instead of the login screen.
 */
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>Start, login checks, menu, scan screen and restart through the device, without the server.</summary>
	public class StartTests
	{
		[Fact]
		public void First_start_asks_for_the_permissions_then_opens_the_login_screen()
		{
			using var phone = new Phone();
			Assert.Contains("Autoriser AlneZa : ACCESS_FINE_LOCATION, CAMERA ?", phone.Screen);

			// Denying shows a blocking dialog, and acknowledging it asks for the same two
			// permissions again rather than going on.
			phone.Do("deny");
			Assert.Contains("-- dialog: Permissions requises --", phone.Screen);
			phone.Do("tap J'ai compris");
			Assert.Contains("ACCESS_FINE_LOCATION, CAMERA ?", phone.Do("screen"));

			phone.Do("allow");
			// Background location is asked for in a second, separate prompt, only after the
			// foreground permissions are granted.
			Assert.Contains("Autoriser AlneZa : ACCESS_BACKGROUND_LOCATION ?", phone.Screen);
			Assert.StartsWith("== Connexion ==", phone.Do("allow"));
		}

		[Fact]
		public void Login_needs_the_terms_accepted_and_says_when_the_server_cannot_be_reached()
		{
			using var phone = Phone.Ready();
			Assert.StartsWith("== Connexion ==", phone.Screen);
			phone.Do("type editText_Login chauffeur");
			phone.Do("type editText_Mdp secret");

			// With the terms box unchecked, connecting only shows a toast and the button keeps its
			// plain style without the selector suffix.
			phone.Do("tap button_Connect");
			Assert.Contains("toast: Veuillez accepter les conditions d'utilisation pour continuer", phone.Screen);
			Assert.Contains("button_Connect: [Se connecter]\n", phone.Screen);

			phone.Do("check checkBox_CGU");
			phone.Do("tap button_Connect");
			// No proxy port is given here, so the login attempt fails, and the test waits for the
			// toast rather than asserting at once.
			phone.Wait("toast: Serveur injoignable");
			Assert.Contains("button_Connect: [Se connecter] {btnVerteSelector}", phone.Screen);

			phone.Do("tap conditions générales d'utilisation");
			Assert.Contains("url: http://mobile.example/mentionslegales.php", phone.Screen);
		}

		[Fact]
		public void The_menu_opens_the_scan_notes_and_settings_screens_and_each_comes_back()
		{
			// The token payload makes the app skip the login and start both status notifications.
			using var phone = Phone.Ready("{\"Token\":\"jeton\"}");
			Assert.StartsWith("== AlneZa ==", phone.Screen);
			Assert.Contains("notifications: AlneZa: Suivi de position actif | AlneZa: Service de scan actif", phone.Screen);

			Assert.StartsWith("== Scan de colis ==", phone.Do("tap buttonScanner"));
			Assert.StartsWith("== AlneZa ==", phone.Do("back"));
			Assert.StartsWith("== Lettres de voiture ==", phone.Do("tap buttonLdv"));
			Assert.StartsWith("== AlneZa ==", phone.Do("back"));
			Assert.StartsWith("== Configuration ==", phone.Do("menu Paramètres"));
			Assert.StartsWith("== AlneZa ==", phone.Do("back"));

			// Logging out returns to the login screen and also removes the notifications.
			Assert.StartsWith("== Connexion ==", phone.Do("menu Déconnexion"));
			Assert.DoesNotContain("notifications", phone.Screen);
		}

		[Fact]
		public void Codes_typed_in_the_scan_screen_join_the_current_queue_as_unknown_codes()
		{
			using var phone = Phone.Ready("{\"Token\":\"jeton\"}");
			phone.Do("tap buttonScanner");

			phone.Do("type editTextScanIntegre COLIS9");
			// Typing into the built-in scan field adds the code as row 0, flagged as unknown.
			phone.Wait("0: \"COLIS9\" | \"Code barre inconnu");
			phone.Do("menu Saisie manuelle");
			phone.Do("type edit_text COLIS8");
			phone.Do("tap Valider");
			phone.Wait("1: \"COLIS8\"");
			// Once the queue holds codes, the send button shows its etat1 state.
			Assert.Contains("buttonValidation: [iconsend_color] {etat1}", phone.Screen);

			// Each tab keeps its own queue: tab 1 starts empty, and its code does not reach tab 0,
			// which still has 2 rows.
			Assert.Contains("scanFragment_listView: 0 rows", phone.Do("tab 1"));
			phone.Do("type editTextScanIntegre COLIS7");
			phone.Wait("0: \"COLIS7\"");
			Assert.Contains("scanFragment_listView: 2 rows", phone.Do("tab 0"));

			// A long press on row 0, option 1 and Valider remove COLIS9, so COLIS8 moves to index
			// 0.
			phone.Do("longitem scanFragment_listView 0");
			phone.Do("choose 1");
			phone.Do("tap Valider");
			Assert.Contains("scanFragment_listView: 1 rows\n    0: \"COLIS8\"", phone.Screen);

			phone.Do("back");
			// From here on, typed text stays in the field until the end character chosen at index
			// 1 arrives; the later typing shows this is the space.
			phone.EndCharacter(1);
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS6");
			// The text before the space is committed as a code (COLIS6), and only what follows it
			// stays in the field.
			Assert.Contains("editTextScanIntegre: \"COLIS55\"", phone.Do("type editTextScanIntegre COLIS6 COLIS55"));
			// The trailing space commits COLIS55 and empties the field.
			phone.Do("type editTextScanIntegre COLIS55 ");
			phone.Wait("2: \"COLIS55\"");
			Assert.Contains("editTextScanIntegre: \"\"", phone.Screen);
			// Rows keep insertion order after the removal: COLIS8, COLIS6, then COLIS55.
			Assert.Contains("scanFragment_listView: 3 rows\n    0: \"COLIS8\"", phone.Screen);
			Assert.Contains("1: \"COLIS6\"", phone.Screen);
		}

		[Fact]
		public void The_queues_survive_a_restart()
		{
			string dir;
			using (var phone = Phone.Ready("{\"Token\":\"jeton\"}"))
			{
				// The data directory is kept so that a second phone can start on the same saved
				// files.
				dir = phone.DataDir;
				phone.Do("tap buttonScanner");
				phone.Do("type editTextScanIntegre COLIS9");
				phone.Wait("COLIS9");
				phone.Do("tab 2");
				phone.Do("type editTextScanIntegre COLIS5");
				phone.Wait("COLIS5");
			}

			// Started on the saved directory, the app reaches the menu at once, and both tab
			// queues reload.
			using var again = new Phone(dir);
			again.Do("tap buttonScanner");
			Assert.Contains("0: \"COLIS9\"", again.Screen);
			Assert.Contains("0: \"COLIS5\"", again.Do("tab 2"));
		}
	}
}
