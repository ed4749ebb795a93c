using System.IO;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>Camera scanning, the shipment detail and the validation where they rest on the camera, images and the signature pad.</summary>
	public class CameraTests
	{
		/// <summary>The photos taken so far are gone from the phone's storage.</summary>
		static void DeletePhotoFiles(Phone phone)
		{
			// Deletes every matching JPEG under the data folder, subfolders included, so a later
			// resend finds no file.
			foreach (var photo in Directory.GetFiles(phone.DataDir, "photo_*.jpg", SearchOption.AllDirectories)) File.Delete(photo);
		}

		[Fact]
		public void With_the_camera_on_a_barcode_shown_on_each_scanning_screen_does_its_job()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("menu Paramètres");
			// Tapping the button switches the app to the camera; its label and style change to
			// offer turning it off, and the later screens scan through the camera.
			Assert.Contains("buttonCamera: [Ne plus utiliser la caméra] {btnRougeSelector}", phone.Do("tap buttonCamera"));
			phone.Do("back");

			phone.Do("tap buttonScanner");
			Assert.Contains("camera scanning, torch off", phone.Screen);
			// The camera command takes the path of an image file, here a CODE_128 barcode PNG.
			phone.Do("camera " + Images.Barcode("COLIS0001"));
			phone.Wait("0: \"Boulangerie Martin");
			Assert.Contains("toast: Scanné : COLIS0001\nbeep", phone.Screen);
			Assert.Contains("camera scanning, torch on\nbuttonFlash: [iconno_light_color]", phone.Do("tap buttonFlash"));

			phone.Do("tap buttonFullScreen");
			Assert.StartsWith("== Fullscreen scan ==\ncamera scanning, torch off", phone.Screen);
			phone.Do("camera " + Images.Barcode("COLIS0007"));
			phone.Wait("toast: Scanné : COLIS0007");
			phone.Do("back");
			// Back from full screen, the second shipment is at row 1, so the full-screen scan fed
			// the same queue.
			phone.Wait("1: \"Fromagerie Roux");

			phone.Do("tap buttonValidation");
			phone.Do("tap buttonEnvoyer");
			phone.Wait("toast: Scans envoyés avec succès");
			// Two shipments with 2 of 7 parcels scanned; the first regex group captures the
			// consignment note number.
			string cmr = WebServices.Logged("(CMR\\d+) Ramasse, 2 shipments, 2/7 parcels").Groups[1].Value;
			phone.Do("back");
			phone.Do("tap buttonLdv");
			Assert.Contains("camera scanning", phone.Screen);
			// On the notes screen, scanning a parcel of the validated queue opens that note's PDF.
			phone.Do("camera " + Images.Barcode("COLIS0007"));
			phone.Wait("url: http://mob.parcels.example/cmr/" + cmr + ".pdf");
		}

		[Fact]
		public void A_photo_taken_in_the_shipment_detail_is_uploaded_linked_and_shown_as_sent()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS0006");
			phone.Wait("0: \"Garage Petit");
			phone.Do("item scanFragment_listView 0");
			phone.Do("tap button_plus");
			Assert.StartsWith("== Appareil photo ==", phone.Do("tap buttonAjoutPhoto"));

			phone.Do("camera " + Images.Photo());
			phone.Wait("toast: Photo envoyée avec succès");
			Assert.Contains("grid_view_photos: 1 rows\n    0: image 160x160\n", phone.Screen);
			WebServices.Logged("photo http://mob.parcels.example/photos/P\\d+.jpg on EXP1003");
		}

		[Fact]
		public void A_photo_that_could_not_be_sent_offers_retry_and_delete()
		{
			string dir;
			using (var first = WebServices.LoggedIn())
			{
				dir = first.DataDir;
				first.Do("tap buttonScanner");
				first.Do("type editTextScanIntegre COLIS0003");
				first.Wait("0: \"Boulangerie Martin");
			}

			// Same data folder but the default proxy port, so the queue is kept while uploads
			// cannot reach the web services.
			using var phone = new Phone(dir);
			phone.Do("tap buttonScanner");
			phone.Do("item scanFragment_listView 0");
			phone.Do("tap button_plus");
			phone.Do("tap buttonAjoutPhoto");
			// Leaving the camera without a shot adds no photo.
			Assert.Contains("grid_view_photos: 0 rows", phone.Do("back"));

			phone.Do("tap button_plus");
			phone.Do("tap buttonAjoutPhoto");
			phone.Do("camera " + Images.Photo());
			phone.Wait("toast: Échec de l'envoi de la photo");
			phone.Do("longitem grid_view_photos 0");
			Assert.Contains("-- dialog: La photo n'a pas pu être envoyée --", phone.Screen);
			phone.Do("tap Renvoyer");
			phone.Wait("toast: Serveur injoignable");
			// With the files gone, the second resend leaves the failed photo in the grid, and
			// Supprimer then removes it.
			DeletePhotoFiles(phone);
			phone.Do("longitem grid_view_photos 0");
			phone.Do("tap Renvoyer");
			Assert.Contains("-- dialog: La photo n'a pas pu être envoyée --", phone.Do("longitem grid_view_photos 0"));
			Assert.Contains("grid_view_photos: 0 rows", phone.Do("tap Supprimer"));
		}

		[Fact]
		public void The_validation_sends_its_photo_and_signature_and_refuses_a_blank_signature()
		{
			using var phone = WebServices.LoggedIn();
			phone.Do("tap buttonScanner");
			phone.Do("type editTextScanIntegre COLIS0011");
			phone.Wait("0: \"Pharmacie Girard");
			phone.Do("tap buttonValidation");
			phone.Do("network off");
			phone.Do("tap buttonPhoto");
			phone.Do("camera " + Images.Photo());
			phone.Wait("toast: Connexion réseau indisponible");
			phone.Do("network on");
			DeletePhotoFiles(phone);
			phone.Do("longitem gridViewPhotos 0");
			phone.Do("tap Renvoyer");
			Assert.Contains("-- dialog: Échec de l'envoi --", phone.Do("longitem gridViewPhotos 0"));
			Assert.Contains("gridViewPhotos: 0 rows", phone.Do("tap Supprimer"));

			phone.Do("tap buttonPhoto");
			phone.Do("camera " + Images.Photo());
			phone.Wait("toast: Photo envoyée avec succès");
			WebServices.Logged("POST https://mob.tracking-service.example/post.php: photo stored");

			phone.Do("tap buttonSigner");
			// Validating an untouched pad is refused with a toast and returns to the validation
			// screen.
			Assert.Contains("signaturePadView: signature: blank", phone.Screen);
			Assert.StartsWith("== Validation de la file ==", phone.Do("tap buttonValiderSignature"));
			Assert.Contains("toast: Erreur d'enregistrement de la signature", phone.Screen);

			phone.Do("tap buttonSigner");
			// Four points draw a stroke, so the pad is no longer blank.
			phone.Do("sign 10,10 60,40 120,15 200,50");
			phone.Do("tap buttonValiderSignature");
			phone.Wait("toast: Signature envoyée");
			Assert.Contains("imageViewSignature: image 160x160", phone.Screen);
			phone.Do("tap buttonEnvoyer");
			// The CMR counts 1 photo because the failed one was deleted, and the signature travels
			// as the URL of an uploaded image.
			WebServices.Logged("POST https://mob.tracking-service.example/cmr.php: CMR\\d+ Ramasse, 1 shipments, 1/1 parcels, note \"\" gps .*, 1 photos, signature http://mob.parcels.example/photos/P\\d+.jpg");
		}
	}
}
