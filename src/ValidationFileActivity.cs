/*
 * Lets a user close one scan queue, chosen by the number passed in the intent. The user attaches
 * camera photos, a signature from SignatureActivity and a free-text note, then sends the whole
 * queue to the server. Each photo and the signature is uploaded on its own as soon as it arrives,
 * from a thread-pool task. That task marks it Sending, then Sent or Unsent, and posts view
 * refreshes to the UI thread. Only the public URL the server returns is kept for each. GenererJson
 * later puts those URLs, the note, the last known location and the scanned parcels into the JSON
 * that UploadExpeditionsAsync posts.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AlneZa.Utils;
using AndroidX.AppCompat.App;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;


namespace AlneZa
{

    /// <summary>
    /// Listing Orientation and ScreenSize in ConfigurationChanges keeps rotation and size changes
    /// from recreating the activity, and the screen is also locked to portrait. Fields such as
    /// lastPhoto therefore survive those changes, while numeroFile is still saved for a full
    /// recreation.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
              Label = "Validation de la file",ScreenOrientation= Android.Content.PM.ScreenOrientation.Portrait,
              Theme = "@style/AppTheme")]
    public class ValidationFileActivity : MasterActivity
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult. OnActivityResult switches on them to
        /// tell a returning signature from a returning photo.
        /// </summary>
        const int REQUEST_CODE_SIGNATURE = 1;
        const int REQUEST_CODE_PHOTO = 2;

        /// <summary>
        /// Index of the queue being validated, read from the intent or the saved state. GenererJson
        /// uses it to pick the JSON list: 0 retrievals, 1 relay, 2 delivery.
        /// </summary>
        int                     numeroFile;
        /// <summary>
        /// The queue object from App.GetFile. Its photo list, signature, note and shipments are
        /// changed in place by the dialogs and upload tasks.
        /// </summary>
        FileDeValidation        laFile;
        /// <summary>
        /// File the camera was asked to write to. It is set just before the camera launches and
        /// read back in OnActivityResult.
        /// </summary>
        Java.IO.File            lastPhoto;
        /// <summary>
        /// Last known position from GetLocation. It stays null when no provider is enabled or none
        /// has a fix, and GenererJson then leaves the gps block out.
        /// </summary>
        Android.Locations.Location laLocalisation;

        Button                  buttonNote;
        Button                  buttonPhoto;
        Button                  buttonSigner;
        Button                  buttonEnvoyer;
        GridView                gridViewPhotos;
        ImageView               imageViewSignature;


        /// <summary>
        /// Sets up the views for one queue. It finishes at once if the queue cannot be found, so
        /// every handler below may assume laFile is not null.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var builder = new StrictMode.VmPolicy.Builder();
            StrictMode.SetVmPolicy(builder.Build());

            SetContentView(Resource.Layout.ValidationFile);

            // Récupérer le numéro de la file
            numeroFile = Intent.GetIntExtra("numeroFile", -1);
            // A saved state wins over the intent extra. Both default to -1 when the key is absent,
            // and that value is handed to App.GetFile as it is.
            if(savedInstanceState != null)
            {
                numeroFile = savedInstanceState.GetInt("N_FILE", -1);
            }

            // Récupérer la bonne file
            laFile = App.GetFile(numeroFile);
            // Return right after Finish so no view lookup or handler wiring runs against a null
            // queue.
            if (laFile == null)
            {
                DisplayToast("Erreur : Impossible de récupérer la file", ToastLength.Short);
                Finish();
                return;
            }


            gridViewPhotos = FindViewById<GridView>(Resource.Id.gridViewPhotos);
            gridViewPhotos.ItemLongClick += new EventHandler<AdapterView.ItemLongClickEventArgs>(GridViewPhotos_ItemLongClick);
            // The adapter wraps the queue's own photo list. Adding or removing a Photo in
            // laFile.lesPhotos, followed by RefreshPhotos, is how the grid changes.
            gridViewPhotos.Adapter = new ImageAdapter(this, laFile.lesPhotos);

            imageViewSignature = FindViewById<ImageView>(Resource.Id.imageViewSignature);
            imageViewSignature.LongClick += new EventHandler<View.LongClickEventArgs>(ImageViewSignature_LongClick);

            buttonNote = FindViewById<Button>(Resource.Id.buttonNote);
            buttonNote.Click += new EventHandler(ButtonNote_Click);

            buttonPhoto = FindViewById<Button>(Resource.Id.buttonPhoto);
            // Only wire the click when some activity answers ACTION_IMAGE_CAPTURE. Otherwise the
            // button is left unclickable and drawn with the disabled background.
            if (IsThereAnAppToTakePictures())
            {
                buttonPhoto.Click += new EventHandler(ButtonPhoto_Click);
            }
            else
            {
                buttonPhoto.Clickable = false;
                buttonPhoto.SetBackgroundResource(Resource.Drawable.roundedbuttondisable);
            }


            buttonSigner = FindViewById<Button>(Resource.Id.buttonSigner);
            buttonSigner.Click += new EventHandler(ButtonSigner_Click);

            buttonEnvoyer = FindViewById<Button>(Resource.Id.buttonEnvoyer);
            buttonEnvoyer.Click += new EventHandler(ButtonEnvoyer_Click);
        }


        /// <summary>
        /// Only the queue number is saved. OnCreate looks the queue up again from it.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutInt("N_FILE", numeroFile);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// A long press on a photo opens its delete-or-retry dialog. A photo still in the Sending
        /// state is ignored so it cannot be removed or re-sent mid-upload.
        /// </summary>
        private void GridViewPhotos_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            int position = e.Position;

            // The position indexes laFile.lesPhotos directly, the same list the adapter shows.
            if (position >= 0)
            {
                Photo laPhoto;
                laPhoto = laFile.lesPhotos[position];

                if (laPhoto.TheSendingState != Photo.SendingState.Sending)
                {
                    ShowPhotoDialog(laPhoto);
                }
            }
        }

        /// <summary>
        /// The signature behaves the same way: a long press is ignored while its upload is in
        /// progress.
        /// </summary>
        private void ImageViewSignature_LongClick(object sender, View.LongClickEventArgs e)
        {
            if (laFile.laSignature.TheSendingState != Photo.SendingState.Sending)
            {
                ShowSignatureDialog();
            }
        }


        /// <summary>
        /// For a Sent photo the dialog offers cancel or delete. For any other state it offers retry
        /// or delete. Delete removes the Photo from the queue list and refreshes the grid.
        /// </summary>
        private void ShowPhotoDialog(Photo laPhoto)
        {
            // The builder's delegates capture this variable, which is assigned only after Create.
            // That is fine because the buttons cannot be pressed before Show.
            AndroidX.AppCompat.App.AlertDialog dialog = null;
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            // Not cancelable, so the dialog closes only through one of its two buttons.
            builder.SetCancelable(false);

            if (laPhoto.TheSendingState == Photo.SendingState.Sent)
            {
                builder.SetTitle("Supprimer");
                builder.SetMessage("Souhaitez-vous supprimer la photo ?");
                builder.SetPositiveButton("Annuler", delegate
                     {
                         dialog.Dismiss();
                     });

                builder.SetNegativeButton("Supprimer", delegate
                     {
                         laFile.lesPhotos.Remove(laPhoto);
                         RefreshPhotos();

                         dialog.Dismiss();
                     });
            }
            else
            {
                builder.SetTitle("Échec de l'envoi");
                builder.SetMessage("Vous pouvez retenter un envoi ou supprimer cette photo");
                builder.SetPositiveButton("Renvoyer", delegate
                     {
                         // The retry runs on the thread pool. It updates the photo state and posts
                         // its own refreshes, so the dialog can close at once.
                         Task.Run(() => RetryUploadPhotoAsync(laPhoto));
                         dialog.Dismiss();
                     });

                builder.SetNegativeButton("Supprimer", delegate
                     {
                         laFile.lesPhotos.Remove(laPhoto);
                         RefreshPhotos();

                         dialog.Dismiss();
                     });
            }

            dialog = builder.Create();
            dialog.Show();
        }


        /// <summary>
        /// Mirrors ShowPhotoDialog for the single signature. Deleting clears the signature path,
        /// and RefreshSignature then sees the empty path, replaces laSignature with a new Photo and
        /// blanks the image.
        /// </summary>
        private void ShowSignatureDialog()
        {
            AndroidX.AppCompat.App.AlertDialog dialog = null;
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            builder.SetCancelable(false);

            if (laFile.laSignature.TheSendingState == Photo.SendingState.Sent)
            {
                builder.SetTitle("Supprimer");
                builder.SetMessage("Souhaitez-vous supprimer la signature ?");
                builder.SetPositiveButton("Annuler", delegate
                    {
                        dialog.Dismiss();
                    });

                builder.SetNegativeButton("Supprimer", delegate
                    {
                        laFile.laSignature.Path = string.Empty;
                        RefreshSignature();

                        dialog.Dismiss();
                    });
            }
            else
            {
                builder.SetTitle("La signature n'a pas pu être envoyée");
                builder.SetMessage("Vous pouvez retenter un envoi ou la supprimer");
                builder.SetPositiveButton("Renvoyer", delegate
                    {
                        // Re-sends the file already recorded as the signature path, so the same
                        // image is uploaded again.
                        Task.Run(() => UploadSignatureAsync(laFile.laSignature.Path));
                        dialog.Dismiss();
                    });

                builder.SetNegativeButton("Supprimer", delegate
                    {
                        laFile.laSignature.Path = string.Empty;
                        RefreshSignature();

                        dialog.Dismiss();
                    });
            }

            dialog = builder.Create();
            dialog.Show();
        }


        /// <summary>
        /// Refreshing on every resume makes the grid and signature catch up with changes made while
        /// the camera or SignatureActivity was in front.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            RefreshPhotos();
            RefreshSignature();
        }

        /// <summary>
        /// Asks the package manager for activities that handle the image-capture intent with
        /// MATCH_DEFAULT_ONLY. A null or empty result means no camera app.
        /// </summary>
        private bool IsThereAnAppToTakePictures()
        {
            Intent intent = new Intent(Android.Provider.MediaStore.ActionImageCapture);
            IList<Android.Content.PM.ResolveInfo> availableActivities =
                PackageManager.QueryIntentActivities(intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            return availableActivities != null && availableActivities.Count > 0;
        }

        /// <summary>
        /// The location is read before the upload task starts, so GenererJson sees the freshest fix
        /// available.
        /// </summary>
        private void ButtonEnvoyer_Click(object sender, EventArgs e)
        {
            GetLocation();
            Task.Run(() => UploadExpeditionsAsync());
        }

        /// <summary>
        /// Prefers the GPS provider and falls back to the network provider only when GPS is
        /// disabled. GetLastKnownLocation returns a cached fix and may return null, and if neither
        /// provider is enabled the previous value is kept.
        /// </summary>
        private void GetLocation()
        {
            Android.Locations.LocationManager lm = (Android.Locations.LocationManager)GetSystemService(Context.LocationService);

            if (lm.IsProviderEnabled(Android.Locations.LocationManager.GpsProvider))
            {
                laLocalisation = lm.GetLastKnownLocation(Android.Locations.LocationManager.GpsProvider);
            }
            else
            {
                if (lm.IsProviderEnabled(Android.Locations.LocationManager.NetworkProvider))
                {
                    laLocalisation = lm.GetLastKnownLocation(Android.Locations.LocationManager.NetworkProvider);
                }
            }
        }

        /// <summary>
        /// SignatureActivity is expected to return the signature file path in the "signature"
        /// extra. OnActivityResult handles it under REQUEST_CODE_SIGNATURE.
        /// </summary>
        private void ButtonSigner_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(SignatureActivity));
            StartActivityForResult(intent, REQUEST_CODE_SIGNATURE);
        }

        /// <summary>
        /// Makes sure the photo folder exists, reserves a unique file name in it and asks the
        /// camera app to write the full picture there through EXTRA_OUTPUT.
        /// </summary>
        private void ButtonPhoto_Click(object sender, EventArgs e)
        {
            if(!Directory.Exists(App.photoPath))
            {
                try
                {
                    Directory.CreateDirectory(App.photoPath);
                }
                catch (Exception)
                {
                    DisplayToast("Impossible de créer le dossier des photos", ToastLength.Short);
                    return;
                }
            }

            string fichier = App.photoPath;
            // A new GUID per shot keeps names unique, for example photo_<guid>.jpg, so earlier
            // pictures are never overwritten.
            fichier = System.IO.Path.Combine(fichier, "photo_" + Guid.NewGuid().ToString() + ".jpg");

            lastPhoto = new Java.IO.File(fichier);
            Intent intent = new Intent(Android.Provider.MediaStore.ActionImageCapture);
            intent.PutExtra(Android.Provider.MediaStore.ExtraOutput, Android.Net.Uri.FromFile(lastPhoto));
            StartActivityForResult(intent, REQUEST_CODE_PHOTO);
        }


        /// <summary>
        /// Only RESULT_OK results are acted on. Each accepted result starts an upload on the thread
        /// pool, leaving the UI thread free.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (resultCode == Result.Ok)
            {
                switch (requestCode)
                {
                    case REQUEST_CODE_SIGNATURE:
                           // An empty or absent "signature" extra gives an empty string, and no
                           // upload is started.
                           string fichier = data.Extras.GetString("signature", string.Empty);
                           if (fichier.Length > 0)
                           {
                                Task.Run(() => UploadSignatureAsync(fichier));
                           }
                           break;
                    case REQUEST_CODE_PHOTO:
                            // The camera returns no path here. The photo is the file named in
                            // lastPhoto before the camera started.
                            if (lastPhoto != null)
                            {
                                Task.Run(() => UploadPhotoAsync(lastPhoto));
                            }
                           break;
                }
               
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }
         
        /// <summary>
        /// Adds a new Photo for the captured file, encodes it as base64 JPEG and posts it to
        /// post.php with the stored token. It sets Sent with the returned public_url on success, or
        /// Unsent on any failure.
        /// </summary>
        private async Task UploadPhotoAsync(Java.IO.File lastPhoto)
        {
            string fileName = lastPhoto.AbsolutePath;
            Photo laPhoto = new Photo { Path = fileName };
            // The add is posted to the UI thread because the adapter reads this list there. The
            // later RefreshPhotos calls are posted after it, so they see the new item.
            RunOnUiThread(() => laFile.lesPhotos.Add(laPhoto));

            string base64jpg = App.ConvertToBase64Jpg(fileName);

            laPhoto.TheSendingState = Photo.SendingState.Sending;
            RefreshPhotos();

            // An empty encoding skips the network entirely. The check after the block then turns
            // the leftover Sending state into Unsent.
            if (base64jpg.Length > 0)
            {
                string urlWeb = "https://mob.tracking-service.example/post.php";
                urlWeb += "?token=" + AppPreferences.Token;

                JsonPhoto jsonPhoto = new JsonPhoto();

                jsonPhoto.type = "photo";
                jsonPhoto.content = base64jpg;
                jsonPhoto.encrypt = string.Empty;
                string sendJson = JsonConvert.SerializeObject(jsonPhoto);

                string retour = string.Empty;

                if (App.IsOnline(this))
                {
                    try
                    {
                        // Any exception from the request or from reading the body lands here and
                        // marks the photo Unsent. The response status code is not checked, so an
                        // error body is parsed like any other.
                        HttpResponseMessage response = await App.clientHttp.PostAsync(urlWeb, new StringContent(sendJson, Encoding.UTF8, "application/json"));
                        retour = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        DisplayToast("Serveur injoignable", ToastLength.Short);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                }
                else
                {
                    DisplayToast("Connexion réseau indisponible", ToastLength.Short);
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
                }


                // retour stays empty after an exception, when offline, or when the server sends an
                // empty body, and in each case no parsing is attempted.
                if (retour.Length > 0)
                {
                    JsonRetourPhoto serverResult = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);
                    if (serverResult == null)
                    {
                        DisplayToast("Échec de l'envoi de la photo", ToastLength.Short);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        // Success is an empty error string. That specific token error also calls
                        // App.Current.OnTokenExpired before the failure toast.
                        if (serverResult.error.Length == 0)
                        {
                            laPhoto.Url = serverResult.public_url;
                            DisplayToast("Photo envoyée avec succès", ToastLength.Short);
                            laPhoto.TheSendingState = Photo.SendingState.Sent;
                        }
                        else
                        {
                            if (serverResult.error == "Erreur recuperation compte token")
                            {
                                App.Current.OnTokenExpired();
                            }
                            DisplayToast("Échec de l'envoi de la photo", ToastLength.Short);
                            laPhoto.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }

                }
            }
            // Catches every path that neither succeeded nor explicitly failed, so a photo never
            // stays stuck in Sending and locked against long presses.
            if (laPhoto.TheSendingState == Photo.SendingState.Sending)
            {
                laPhoto.TheSendingState = Photo.SendingState.Unsent;
            }
            RefreshPhotos();
            lastPhoto = null;
        }


        /// <summary>
        /// Re-uploads an existing Photo with the same request and state rules as UploadPhotoAsync.
        /// A photo whose path is empty is simply dropped from the queue.
        /// </summary>
        private async Task RetryUploadPhotoAsync(Photo laPhoto)
        {
            if (laPhoto == null)
            {
                return;
            }
            if (laPhoto.Path.Length == 0)
            {
                RunOnUiThread(() => laFile.lesPhotos.Remove(laPhoto));
                RefreshPhotos();
                return;
            }

            // Sending is set before the slow encoding so the grid shows the in-progress tint and
            // long presses are ignored right away.
            laPhoto.TheSendingState = Photo.SendingState.Sending;

            RefreshPhotos();

            string base64jpg = App.ConvertToBase64Jpg(laPhoto.Path);

            if (base64jpg.Length > 0)
            {
                string urlWeb = "https://mob.tracking-service.example/post.php";
                urlWeb += "?token=" + AppPreferences.Token;

                JsonPhoto jsonPhoto = new JsonPhoto();

                jsonPhoto.type = "photo";
                jsonPhoto.content = base64jpg;
                jsonPhoto.encrypt = string.Empty;
                string sendJson = JsonConvert.SerializeObject(jsonPhoto);

                string retour = string.Empty;

                if (App.IsOnline(this))
                {
                    try
                    {
                        HttpResponseMessage response = await App.clientHttp.PostAsync(urlWeb, new StringContent(sendJson, Encoding.UTF8, "application/json"));
                        retour = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        DisplayToast("Serveur injoignable", ToastLength.Short);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                }
                else
                {
                    DisplayToast("Connexion réseau indisponible", ToastLength.Short);
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
                }


                if (retour.Length > 0)
                {
                    JsonRetourPhoto serverResult = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);
                    if (serverResult == null)
                    {
                        DisplayToast("Échec de l'envoi de la photo", ToastLength.Short);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        if (serverResult.error.Length == 0)
                        {
                            laPhoto.Url = serverResult.public_url;
                            DisplayToast("Photo envoyée avec succès", ToastLength.Short);
                            laPhoto.TheSendingState = Photo.SendingState.Sent;
                        }
                        else
                        {
                            if (serverResult.error == "Erreur recuperation compte token")
                            {
                                App.Current.OnTokenExpired();
                            }
                            DisplayToast("Échec de l'envoi de la photo", ToastLength.Short);
                            laPhoto.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }

                }
            }
            if (laPhoto.TheSendingState == Photo.SendingState.Sending)
            {
                laPhoto.TheSendingState = Photo.SendingState.Unsent;
            }
            RefreshPhotos();
        }


        /// <summary>
        /// Called from the upload task, so the change is posted to the UI thread. While
        /// unclickable, a second tap cannot start a parallel queue upload.
        /// </summary>
        private void DisableValidation()
        {
            RunOnUiThread(() =>
            {
                if (buttonEnvoyer != null)
                {
                    buttonEnvoyer.Clickable = false;
                    buttonEnvoyer.SetBackgroundResource(Resource.Drawable.roundedbuttondisable);
                }
            });
        }

        /// <summary>
        /// Restores the normal background and clickability on the UI thread. UploadExpeditionsAsync
        /// calls it on every path, including after a success that has already finished the
        /// activity.
        /// </summary>
        private void EnableValidation()
        {
            RunOnUiThread(() =>
            {
                if (buttonEnvoyer != null)
                {
                    buttonEnvoyer.SetBackgroundResource(Resource.Drawable.roundedbutton);
                    buttonEnvoyer.Clickable = true;
                }
            });
        }

        /// <summary>
        /// Records the file as the queue's signature and uploads it as base64 PNG to post.php. It
        /// follows the same Sending, Sent and Unsent rules as the photo upload, and stores the
        /// returned public_url in laSignature.Url.
        /// </summary>
        private async Task UploadSignatureAsync(string fichier)
        {
            // The path is set before the refresh so the new image appears at once, tinted as
            // Sending.
            laFile.laSignature.Path = fichier;
            laFile.laSignature.TheSendingState = Photo.SendingState.Sending;

            RefreshSignature();

            string base64png = App.ConvertToBase64Png(laFile.laSignature.Path);

            if (base64png.Length > 0)
            {
                string urlWeb = "https://mob.tracking-service.example/post.php";
                urlWeb += "?token=" + AppPreferences.Token;

                JsonPhoto jsonPhoto = new JsonPhoto();

                // The signature is posted with type "photo" too. Only the encoding differs from
                // the photo upload.
                jsonPhoto.type = "photo";
                jsonPhoto.content = base64png;
                jsonPhoto.encrypt = string.Empty;
                string sendJson = JsonConvert.SerializeObject(jsonPhoto);

                string retour = string.Empty;

                if (App.IsOnline(this))
                {
                    try
                    {
                        HttpResponseMessage response = await App.clientHttp.PostAsync(urlWeb, new StringContent(sendJson, Encoding.UTF8, "application/json"));
                        retour = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        DisplayToast("Serveur injoignable", ToastLength.Short);
                        laFile.laSignature.TheSendingState = Photo.SendingState.Unsent;
                    }
                }
                else
                {
                    DisplayToast("Connexion réseau indisponible", ToastLength.Short);
                    laFile.laSignature.TheSendingState = Photo.SendingState.Unsent;
                }

                if (retour.Length > 0)
                {
                    JsonRetourPhoto serverResult = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);
                    if (serverResult == null)
                    {
                        DisplayToast("Échec de l'envoi de la signature", ToastLength.Short);
                        laFile.laSignature.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        if (serverResult.error.Length == 0)
                        {
                            laFile.laSignature.Url = serverResult.public_url;
                            DisplayToast("Signature envoyée", ToastLength.Short);
                            laFile.laSignature.TheSendingState = Photo.SendingState.Sent;
                        }
                        else
                        {
                            if (serverResult.error == "Erreur recuperation compte token")
                            {
                                App.Current.OnTokenExpired();
                            }
                            DisplayToast("Échec de l'envoi de la signature", ToastLength.Short);
                            laFile.laSignature.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }
                }
            }
            // Any path that left the state at Sending, such as an empty encoding or an empty
            // response, ends as Unsent.
            if (laFile.laSignature.TheSendingState == Photo.SendingState.Sending)
            {
                laFile.laSignature.TheSendingState = Photo.SendingState.Unsent;
            }
            RefreshSignature();
        }


        /// <summary>
        /// Redraws the signature thumbnail on the UI thread. Its tint tells the state: grey for
        /// Unsent, reddish for Sending, none for Sent.
        /// </summary>
        private void RefreshSignature()
        {
            RunOnUiThread(() =>
            {

                // A missing file counts like an empty path and falls through to the else branch,
                // which resets the signature.
                if ((laFile.laSignature.Path.Length > 0) && File.Exists(laFile.laSignature.Path))
                {

                    BitmapFactory.Options options = new BitmapFactory.Options();
                    // The first decode reads only the image size without allocating pixels. That
                    // size gives a sample factor before the real decode.
                    options.InJustDecodeBounds = true;
                    BitmapFactory.DecodeFile(laFile.laSignature.Path, options);

                    // Calcul du scale des images, on les a volontairement prises trop grandes pour ne pas perdre en qualité
                    int srcWidth = options.OutWidth;
                    int srcHeight = options.OutHeight;

                    // Example: an 800x480 file gives min(5, 3) = 3, so it decodes at about 267x160
                    // before being scaled to 160x160. Images under 160 pixels on a side give 0,
                    // and BitmapFactory treats values below 1 as 1.
                    int inSampleSize = Math.Min(srcWidth / 160, srcHeight / 160);

                    // On charge les photos à l'échelle souhaitée        
                    options.InJustDecodeBounds = false;
                    options.InSampleSize = inSampleSize;

                    Bitmap imageBitmap = BitmapFactory.DecodeFile(laFile.laSignature.Path, options);

                    if (imageBitmap != null)
                    {
                        // CreateScaledBitmap returns a separate bitmap, so the decoded one can be
                        // recycled straight after.
                        imageViewSignature.SetImageBitmap(Android.Graphics.Bitmap.CreateScaledBitmap(imageBitmap, 160, 160, false));
                        imageBitmap.Recycle();
                        imageBitmap.Dispose();
                        imageBitmap = null;
                    }


                    switch (laFile.laSignature.TheSendingState)
                    {
                        case Photo.SendingState.Unsent:
                            Color grayColor = Color.Argb(155, 185, 185, 185);
                            imageViewSignature.SetColorFilter(grayColor, PorterDuff.Mode.SrcAtop);
                            break;

                        case Photo.SendingState.Sending:
                            Color redColor = Color.Argb(155, 200, 100, 100);
                            imageViewSignature.SetColorFilter(redColor, PorterDuff.Mode.SrcAtop);
                            break;

                        case Photo.SendingState.Sent:
                            imageViewSignature.ClearColorFilter();
                            break;

                    }
                }
                else
                {
                    // Replacing the object also drops any Url from an earlier upload. GenererJson
                    // then sends the Url of this new Photo as the signature.
                    laFile.laSignature = new Photo();
                    imageViewSignature.SetImageBitmap(null);
                }
            });
        }

        /// <summary>
        /// Posted to the UI thread because the upload tasks call it from the thread pool. It only
        /// asks the adapter to redraw from laFile.lesPhotos, recreating the adapter if none is set.
        /// </summary>
        private void RefreshPhotos()
        {
            RunOnUiThread(() =>
            {
                ImageAdapter imageAdapter = (ImageAdapter)gridViewPhotos.Adapter;

                if (imageAdapter == null)
                {
                    imageAdapter = new ImageAdapter(this, laFile.lesPhotos);
                    gridViewPhotos.Adapter = imageAdapter;
                }

                imageAdapter.NotifyDataSetChanged();
            });
        }

        /// <summary>
        /// Builds a summary of the queue from App helper counts over its shipments. The total
        /// weight is formatted with 3 decimals and followed by kg.
        /// </summary>
        private void ShowRecapDialog()
        {
            string message =
                "Nombre d'expéditions : " + laFile.Count.ToString() + "\n" +
                "Nombre de scans inconnus : " + App.GetColisInconnusCount(laFile.lesExpeditions).ToString() + "\n" +
                "Nombre de colis scannés : " + App.GetColisScannesCount(laFile.lesExpeditions).ToString() + "\n" +
                "Nombre de colis en litige : " + App.GetColisLitigeCount(laFile.lesExpeditions).ToString() + "\n" +
                "Poids théorique total : " + ValeurXML.FormatAbsoluDecimales(App.GetPoidsTotalFile(laFile.lesExpeditions), 3) + "kg\n";


            AndroidX.AppCompat.App.AlertDialog dialog = null;
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            builder.SetCancelable(true);
            builder.SetTitle("Récapitulatif");
            builder.SetMessage(message);
            builder.SetNeutralButton("Fermer", delegate
            {
                dialog.Dismiss();
            });

            dialog = builder.Create();
            dialog.Show();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.recapFile, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The only handled item is the recap entry. Every item still goes on to the base
                // implementation.
                case Resource.Id.recap:
                    ShowRecapDialog();
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Opens an editor pre-filled with the current note. The note is written back to
        /// laFile.laNote only on Valider, so Annuler leaves it unchanged.
        /// </summary>
        private void ButtonNote_Click(object sender, EventArgs e)
        {
            AndroidX.AppCompat.App.AlertDialog dialog = null;
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.dialog_note_remise, null);
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            builder.SetView(view);

            EditText userdata = view.FindViewById<EditText>(Resource.Id.textViewNote);
            userdata.Text = laFile.laNote;

            builder.SetCancelable(false).SetPositiveButton("Valider", delegate
            {
                laFile.laNote = userdata.Text;
                DisplayToast("Note ajoutée", ToastLength.Short);
                dialog.Dismiss();
            }).SetNegativeButton("Annuler", delegate
            {
                dialog.Dismiss();
            });

            dialog = builder.Create();
            dialog.Show();
        }


        /// <summary>
        /// Posts the JSON from GenererJson to cmr.php. On success it resets the queue, deletes the
        /// photo folder and returns to ScanActivity. On any failure it shows a toast and leaves the
        /// queue as it is for another try.
        /// </summary>
        private async Task UploadExpeditionsAsync()
        {
            DisableValidation();

            // Construction du fichier JSON
            string json = GenererJson();

            // Envoi du fichier JSON
            string urlWeb = "https://mob.tracking-service.example/cmr.php";
            urlWeb += "?token=" + AppPreferences.Token;

            string retour = string.Empty;

            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage response = await App.clientHttp.PostAsync(urlWeb, new StringContent(json, Encoding.UTF8, "application/json"));
                    retour = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                    DisplayToast("Serveur injoignable", ToastLength.Short);
                }
            }
            else
            {
                DisplayToast("Connexion réseau indisponible", ToastLength.Short);
            }


            if (retour.Length > 0)
            {
                JsonRetour serverResult = JsonConvert.DeserializeObject<JsonRetour>(retour);
                if (serverResult == null)
                {
                    DisplayToast("Erreur de validation de la file de scans", ToastLength.Short);
                }
                else
                {

                    if (serverResult.error.Length == 0)
                    {
                        // The queue is reset and the photo folder deleted only after the server
                        // reports no error. Network or parse failures keep every photo and scan.
                        App.ResetFile(numeroFile);

                        App.DeletePhotoDir();

                        DisplayToast("Scans envoyés avec succès", ToastLength.Short);
                        Intent intent = new Intent(this, typeof(ScanActivity));
                        StartActivity(intent);
                        Finish();
                    }
                    else
                    {
                        if (serverResult.error == "Erreur recuperation compte token")
                        {
                            App.Current.OnTokenExpired();
                        }
                        DisplayToast("Erreur de validation de la file de scans : " + serverResult.error, ToastLength.Short);
                    }
                }
            }
            EnableValidation();
        }

        /// <summary>
        /// Turns the queue into the server payload: one entry per parcel not in the Inconnu state,
        /// typed standard, missing or litige, plus a validation block. That block holds the note,
        /// location, date, uploaded photo URLs and signature URL.
        /// </summary>
        private string GenererJson()
        {
            JsonResult jsonResult = new JsonResult();

            foreach (Expedition l in laFile.lesExpeditions)
            {
                foreach (Colis c in l.LesColis)
                {
                    // Parcels in the Inconnu state are left out entirely, so unknown scans never
                    // reach the server.
                    if (c.Etat != Colis.EtatColis.Inconnu)
                    {
                        SerialType typeSerial = new SerialType();
                        typeSerial.serial = c.CodeBarre;
                        switch (c.Etat)
                        {
                            case Colis.EtatColis.Present:
                                typeSerial.type = "standard";
                                break;
                            case Colis.EtatColis.Absent:
                                typeSerial.type = "missing";
                                break;
                            case Colis.EtatColis.Litige:
                                typeSerial.type = "litige";
                                break;
                        }

                        // The queue number picks the list. Any number other than 0, 1 or 2 adds no
                        // parcel at all.
                        switch (numeroFile)
                        {
                            case 0:
                                jsonResult.retrievals.Add(typeSerial);
                                break;
                            case 1:
                                jsonResult.relay.Add(typeSerial);
                                break;
                            case 2:
                                jsonResult.delivery.Add(typeSerial);
                                break;
                        }
                    }
                }
            }

            jsonResult.validation = new JsonValidation();
            jsonResult.validation.note = laFile.laNote;

            if(laLocalisation != null)
            {
                jsonResult.validation.gps = new Gps();
                // Six decimals are kept, and any comma in the formatted text becomes a dot, so the
                // coordinates keep a dot separator whatever the locale.
                jsonResult.validation.gps.lat = ValeurXML.FormatAbsoluDecimales(laLocalisation.Latitude, 6).Replace(",", ".");
                jsonResult.validation.gps.longitude = ValeurXML.FormatAbsoluDecimales(laLocalisation.Longitude, 6).Replace(",", ".");
            }

            // With this pattern the UTC offset starts at index 19 as sign, hours, colon, minutes.
            // Index 22 is therefore the offset colon.
            string dateNow = DateTime.Now.ToString(@"yyyy-MM-ddTHH:mm:sszzz");
            // Pas génial, mais le srever ne veux pas des deux points entre les deux points qui indiquent la timezone... donc on la supprime.
            dateNow = dateNow.Remove(22, 1);
            // Example: an offset written +02:00 is sent as +0200.
            jsonResult.validation.date = dateNow;

            List<string> lesPhotos = new List<string>();
            foreach (Photo p in laFile.lesPhotos)
            {
                // Only photos with a non-empty Url, meaning ones the server accepted, are listed.
                // Unsent photos are left out silently.
                if (p.Url.Length > 0)
                {
                    lesPhotos.Add(p.Url);
                }
            }

            jsonResult.validation.photos = lesPhotos;
            jsonResult.validation.signature = laFile.laSignature.Url;

            string json = JsonConvert.SerializeObject(jsonResult);

            return json;
        }

        /// <summary>
        /// Starts ScanActivity without calling the base method, so the back key does not finish
        /// this activity.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent intent = new Intent(this, typeof(ScanActivity));
            StartActivity(intent);
        }

    }

}
