/*
 * Checks behaviour that rests on the phone's location. GPS fixes are sent to the tracking service
 * no more often than the stored delay and are buffered while offline. The scan button is refused
 * while location is off. A validated queue carries the last fix.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>The menu, the validation and GPS tracking where they rest on the phone's location.</summary>
	public class LocationTests
	{
		/// <summary>
		/// Regex for the timestamp logged after each position: a space, date and time, and a
		/// four-digit UTC offset.
		/// </summary>
		const string Date = " 20\\d\\d-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d[+-]\\d{4}";

		[Fact]
		public void Fixes_are_sent_at_most_every_GPS_delay_and_those_kept_offline_follow_the_next_one()
		{
			// This login stores a GPS_DELAY of 2, and each sleep 2100 waits just past two seconds.
			using var phone = WebServices.LoggedIn("livreur", "motdepasse");
			phone.Do("gps 47.2184 -1.5536");
			WebServices.Logged("POST https://api.parcels.example/gpsin2.php: 1 positions stored \\(47.218400 -1.553600" + Date + "\\)");
			// This fix arrives within the delay of the previous one and is never sent, as the last
			// assertion checks.
			phone.Do("gps 47.3 -1.6");

			phone.Do("network off");
			phone.Do("sleep 2100");
			phone.Do("gps 47.4 -1.7");
			// While offline, the fix is kept in positions.txt.
			Assert.True(File.Exists(Path.Combine(phone.DataDir, "Documents", "positions.txt")));
			phone.Do("sleep 2100");
			phone.Do("gps 47.5 -1.8");
			phone.Do("network on");
			phone.Do("sleep 2100");
			phone.Do("gps 47.6 -1.9");

			WebServices.Logged("1 positions stored \\(47.600000 -1.900000");
			// Back online, the new fix goes alone and the two kept fixes follow in a separate
			// request.
			WebServices.Logged("2 positions stored \\(47.400000 -1.700000" + Date + "; 47.500000 -1.800000" + Date + "\\)");
			phone.Do("sleep 300");
			// After a short pause the buffer file has been deleted.
			Assert.False(File.Exists(Path.Combine(phone.DataDir, "Documents", "positions.txt")));
			Assert.DoesNotContain(WebServices.Log, line => line.Contains("47.300000"));
		}

		[Fact]
		public void With_location_off_the_scanner_button_explains_instead_of_opening_the_scan_screen()
		{
			using var phone = Phone.Ready("{\"Token\":\"jeton\"}");
			phone.Do("location off");
			phone.Do("tap buttonScanner");
			Assert.Contains("-- dialog: Localisation désactivée --\nVeuillez activer la localisation", phone.Screen);
			Assert.StartsWith("== AlneZa ==", phone.Do("tap J'ai compris"));
			Assert.DoesNotContain("-- dialog", phone.Screen);

			phone.Do("location on");
			Assert.StartsWith("== Scan de colis ==", phone.Do("tap buttonScanner"));
		}

		[Fact]
		public void A_validated_queue_carries_the_last_fix()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("gps 44.8378 -0.5792");
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS0003");
			phone.Wait("0: \"Boulangerie Martin");
			phone.Do("tap buttonValidation");
			phone.Do("tap buttonEnvoyer");
			WebServices.Logged("CMR\\d+ Ramasse, 1 shipments, 1/3 parcels, note \"\" gps 44.837800 -0.579200");
		}
	}
}
