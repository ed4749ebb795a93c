/*
 * Calls the app's static queue code directly on the single app started by AppFixture, without
 * driving screens. xUnit makes a new instance per test while App's queues are shared, so the
 * constructor resets the selected queue and empties both lists. Helpers build parcels and a
 * serialised server reply for shipment EXP1 with parcels C1 and C2. The tests check the counting
 * rules, how AddBarCode merges replies, error and token handling, and a save and reload round
 * trip.
 */
using System.Collections.Generic;
using AlneZa.Utils;
using Newtonsoft.Json;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>The scan queues: shipment counts, what a server reply adds, and a queue saved and loaded again.</summary>
	public class FilesTests
	{
		public FilesTests()
		{
			AppFixture.Boot();
			App.fileSelectionnee = 0;
			// The AddBarCode tests assert on listeRamasse with queue 0 selected, so both lists
			// must start empty.
			App.listeRamasse.lesExpeditions.Clear();
			App.listeRelais.lesExpeditions.Clear();
		}

		static Colis C(string code, Colis.EtatColis etat) => new Colis { CodeBarre = code, Etat = etat };

		/// <summary>
		/// The reply the server would give for a serial: EXP1 weighing 12.5 with parcels C1 and C2;
		/// the receiver has no street or postal code.
		/// </summary>
		static string Reponse(string serial) => JsonConvert.SerializeObject(new JsonRetourCode
		{
			serial = serial,
			expedition_id = "EXP1",
			weight = 12.5,
			packages = { new JsonColis { serial = "C1" }, new JsonColis { serial = "C2" } },
			from = new JsonAdresse { nom = "Dupont", address = "1 rue A", postal = "75001", city = "Paris" },
			to = new JsonAdresse { nom = "Martin", city = "Lyon" },
		});

		[Fact]
		public void Expedition_counts_present_and_dispute_parcels_as_scanned()
		{
			// Present and Litige count as scanned while Absent and NonScanne do not, giving 2 of 4
			// and an incomplete shipment; an empty shipment counts as complete.
			var e = new Expedition { LesColis = { C("1", Colis.EtatColis.Present), C("2", Colis.EtatColis.Litige), C("3", Colis.EtatColis.Absent), C("4", Colis.EtatColis.NonScanne) } };

			Assert.Equal(2, e.ScannesCount());
			Assert.Equal(4, e.Count());
			Assert.False(e.IsComplete());
			Assert.True(new Expedition().IsComplete());
			// Formatte tags each part, which StringXML.InnerText reads back; every part is
			// followed by a space, so the absent street and postal code leave three spaces between
			// name and city.
			e.Expediteur = "Dupont".Formatte("NOM") + "Paris".Formatte("VIL");
			Assert.Equal("Dupont   Paris ", e.AdresseExpediteur());
		}

		[Fact]
		public void A_queue_counts_its_shipments_and_drops_only_the_unknown_ones()
		{
			var file = new FileDeValidation();
			int changements = 0;
			file.CountChanged += (s, e) => changements++;
			var connue = new Expedition { Identifiant = "E1", Poids = 2.5, LesColis = { C("1", Colis.EtatColis.Present), C("2", Colis.EtatColis.Litige), C("3", Colis.EtatColis.Absent) } };
			file.Add(connue);
			// A shipment without an Identifiant is what counts as an unknown barcode.
			file.Add(new Expedition { LesColis = { C("X", Colis.EtatColis.Present) } });
			file.Add(new Expedition { Identifiant = "E2", Poids = 1, LesColis = { C("4", Colis.EtatColis.NonScanne) } });

			// Over the three shipments: one unknown parcel X; scanned is 1+1+1 = 3 (Present,
			// Litige, Present); one Litige; weight is 2.5+1 = 3.5, and the unknown one adds its
			// default 0.
			Assert.True(App.HasUnknownBarcode(file));
			Assert.Equal(1, App.GetColisInconnusCount(file.lesExpeditions));
			Assert.Equal(3, App.GetColisScannesCount(file.lesExpeditions));
			Assert.Equal(1, App.GetColisLitigeCount(file.lesExpeditions));
			Assert.Equal(3.5, App.GetPoidsTotalFile(file.lesExpeditions));

			file.RemoveAllUnknown();
			Assert.Equal(new[] { "E1", "E2" }, file.lesExpeditions.ConvertAll(x => x.Identifiant));
			Assert.False(App.HasUnknownBarcode(file));
			// Removing a shipment that is not in the queue returns false.
			Assert.False(file.Remove(new Expedition()));
			// The expected 5 is every CountChanged raised by the three adds, RemoveAllUnknown and
			// the refused Remove together.
			Assert.Equal(5, changements);
		}

		[Fact]
		public void A_known_parcel_brings_its_shipment_once_and_marks_each_parcel_scanned()
		{
			// Only the scanned serial C2 becomes Present; C1 from the same reply stays NonScanne.
			Assert.True(App.Current.AddBarCode(Reponse("C2"), "C2"));

			var exp = Assert.Single(App.listeRamasse.lesExpeditions);
			Assert.Equal("EXP1", exp.Identifiant);
			Assert.Equal(12.5, exp.Poids);
			Assert.Equal("Dupont 1 rue A 75001 Paris ", exp.AdresseExpediteur());
			Assert.Equal(new[] { Colis.EtatColis.NonScanne, Colis.EtatColis.Present }, exp.LesColis.ConvertAll(c => c.Etat));

			Assert.True(App.Current.AddBarCode(Reponse("C1"), "C1"));
			// A second parcel of EXP1 reuses the same Expedition instance instead of adding one,
			// and marks C1, so the shipment becomes complete.
			Assert.Same(exp, Assert.Single(App.listeRamasse.lesExpeditions));
			Assert.True(exp.IsComplete());
		}

		[Fact]
		public void An_unknown_parcel_stays_unknown_until_the_server_knows_it()
		{
			// An empty reply still returns true and adds an unknown entry; the error reply for the
			// same code does not add a second one.
			Assert.True(App.Current.AddBarCode("", "C2"));
			Assert.True(App.Current.AddBarCode("{\"expedition_id\":\"\",\"error\":\"Colis inconnu\"}", "C2"));
			var inconnue = Assert.Single(App.listeRamasse.lesExpeditions);
			Assert.Equal("", inconnue.Identifiant);
			Assert.Equal("C2", inconnue.LesColis[0].CodeBarre);

			// Once the server knows the code, the unknown entry gives way to EXP1, still as a
			// single shipment.
			Assert.True(App.Current.AddBarCode(Reponse("C2"), "C2"));
			Assert.Equal("EXP1", Assert.Single(App.listeRamasse.lesExpeditions).Identifiant);
			// Text that is not JSON is the only case here where AddBarCode returns false.
			Assert.False(App.Current.AddBarCode("pas du json", "C2"));
		}

		[Fact]
		public void A_token_error_expires_the_session_and_leaves_the_queue_alone()
		{
			int expirations = 0;
			// The handler is removed in finally because App.Current is shared by every test in the
			// process.
			System.EventHandler<System.EventArgs> compter = (s, e) => expirations++;
			App.Current.TokenExpired += compter;
			try
			{
				// A token error still returns true; it raises TokenExpired once and adds nothing
				// to the queue.
				Assert.True(App.Current.AddBarCode("{\"error\":\"Erreur recuperation compte token\"}", "C1"));
			}
			finally
			{
				App.Current.TokenExpired -= compter;
			}
			Assert.Equal(1, expirations);
			Assert.Empty(App.listeRamasse.lesExpeditions);
		}

		[Fact]
		public void A_saved_queue_is_loaded_back_with_its_photos_and_parcel_states()
		{
			App.listeRelais.Add(new Expedition
			{
				Identifiant = "EXP7",
				Expediteur = "Dupont".Formatte("NOM"),
				Note = "Carton abîmé",
				Poids = 12.5,
				LesPhotos = { new Photo { Path = "/p/1.jpg", Url = "http://x/1.jpg", TheSendingState = Photo.SendingState.Sent } },
				LesColis = { C("C1", Colis.EtatColis.Litige), C("C2", Colis.EtatColis.Absent) },
			});
			App.listeRelais.Add(new Expedition { LesColis = { C("X9", Colis.EtatColis.Present) } });
			// Saves queue 1, the list checked after reload; replacing the list then forces the
			// load to rebuild it from storage.
			App.SaveExpeditionsOnDevice(1);
			App.listeRelais.lesExpeditions = new List<Expedition>();

			App.Current.LoadExpeditionsFromDevice();

			Assert.Equal(2, App.listeRelais.Count);
			var exp = App.listeRelais.lesExpeditions[0];
			Assert.Equal(("EXP7", "Carton abîmé", 12.5, "Dupont"), (exp.Identifiant, exp.Note, exp.Poids, StringXML.InnerText(exp.Expediteur, "NOM")));
			var photo = Assert.Single(exp.LesPhotos);
			Assert.Equal(("/p/1.jpg", "http://x/1.jpg", Photo.SendingState.Sent), (photo.Path, photo.Url, photo.TheSendingState));
			Assert.Equal(new[] { Colis.EtatColis.Litige, Colis.EtatColis.Absent }, exp.LesColis.ConvertAll(c => c.Etat));
			// The unknown shipment survives the round trip with its barcode.
			Assert.Equal("X9", App.listeRelais.lesExpeditions[1].LesColis[0].CodeBarre);
		}
	}
}
