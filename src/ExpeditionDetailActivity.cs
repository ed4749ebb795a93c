/*
 * Shows one shipment's details: its parcels, photos, weight and note. It also takes barcode text
 * from a focused input field and pushes photos, weights and notes to a server. OnCreate takes the
 * shipment from App.expeditionSelectionnee. OnResume subscribes to the three queue count events
 * and refreshes both lists, and OnPause unsubscribes. Uploads run through Task.Run off the UI
 * thread, so every view update goes through RunOnUiThread. Photo uploads are two posts in
 * sequence: the image first, which returns a public URL, then a link of that URL to the shipment
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;

using Java.IO;

using Newtonsoft.Json;

using ZXing;
using ZXing.Mobile;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Fragment = AndroidX.Fragment.App.Fragment;
using FragmentTransaction = AndroidX.Fragment.App.FragmentTransaction;
using File = Java.IO.File;
using Result = Android.App.Result;

namespace AlneZa
{
    /// <summary>
    /// KeyboardHidden and Orientation changes are handled in place, so Android does not recreate
    /// the activity for them. A recreation would rerun OnCreate after App.expeditionSelectionnee
    /// was cleared, and the activity would finish at once.
    /// </summary>
    [Activity(Label = "Détail de l'expédition", Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation)]
    public class ExpeditionDetailActivity : MasterActivity
    {
        /// <summary>
        /// Request code matched in OnActivityResult to recognise the camera result.
        /// </summary>
        private const int REQUEST_CODE_PHOTO = 2;

        /// <summary>
        /// Target file of the pending camera capture. TakePicture sets it before launching the
        /// camera, and OnActivityResult reads it when the result comes back.
        /// </summary>
        private File lastPhoto = null;

        /// <summary>
        /// Shipment shown by this activity. Every refresh, dialog and upload reads or changes this
        /// one object, and changes are persisted through App.SaveExpeditionsOnDevice.
        /// </summary>
        private Expedition expe;

        private LinearLayout linearLayoutRecap;
        private TextView textViewExpe;
        private TextView textViewDest;
        private TextView textViewQte;
        private TextView textViewPoids;
        private TextView textViewNotes;
        private ListView listViewSerials;
        private GridView gridViewPhotos;
        private Button buttonPlus;

        /// <summary>
        /// Receives scanner keystrokes. Its text is split into barcodes by
        /// EditText_AfterTextChanged, and focus is forced back to it whenever it loses focus.
        /// </summary>
        private EditText editTextHidden;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            StrictMode.VmPolicy.Builder builder = new StrictMode.VmPolicy.Builder();
            StrictMode.SetVmPolicy(builder.Build());

            SetContentView(Resource.Layout.expedition_detail);

            this.listViewSerials = this.FindViewById<ListView>(Resource.Id.list_view_serial);
            this.listViewSerials.ItemClick += ListViewSerials_ItemClick;
            
            this.linearLayoutRecap = this.FindViewById<LinearLayout>(Resource.Id.linear_layout_recap);
            this.textViewExpe = this.FindViewById<TextView>(Resource.Id.text_view_recap_expe);
            this.textViewDest = this.FindViewById<TextView>(Resource.Id.text_view_recap_dest);
            this.textViewQte = this.FindViewById<TextView>(Resource.Id.text_view_recap_qte);
            this.textViewPoids = this.FindViewById<TextView>(Resource.Id.text_view_recap_poids);
            this.textViewNotes = this.FindViewById<TextView>(Resource.Id.text_view_recap_notes);

            this.gridViewPhotos = this.FindViewById<GridView>(Resource.Id.grid_view_photos);
            gridViewPhotos.ItemLongClick += GridViewPhotos_ItemLongClick;

            this.buttonPlus = this.FindViewById<Button>(Resource.Id.button_plus);
            this.buttonPlus.Click += ButtonPlus_Click;

            editTextHidden = FindViewById<EditText>(Resource.Id.editText_hidden);
            this.editTextHidden.InputType = InputTypes.TextVariationNormal;
            // Focus must sit on this field so that scanner input typed as keystrokes lands in it.
            this.editTextHidden.RequestFocus();
            this.editTextHidden.FocusChange += EditText_FocusChange;
            this.editTextHidden.AfterTextChanged += EditText_AfterTextChanged;

            // The shared selection is consumed once and cleared. With no selection the activity
            // finishes, and Android then destroys it without calling OnResume, so the refreshes
            // never read a null expe.
            if (App.expeditionSelectionnee != null)
            {
                this.expe = App.expeditionSelectionnee;
                App.expeditionSelectionnee = null;
            }
            else
                this.Finish();
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnPause keeps exactly one handler attached while
        /// the activity is visible. The lists are refreshed on every return, so changes made
        /// elsewhere show up.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            this.SubscribeToCountChange();

            this.RefreshList();
            this.RefreshPhotos();
        }

        /// <summary>
        /// Set around every programmatic write to editTextHidden.Text. That write raises
        /// AfterTextChanged again, and the flag keeps that second call from treating the remaining
        /// text as a scan.
        /// </summary>
        private bool isTextChangingFromCode = false;
        private void EditText_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            if (isTextChangingFromCode)
                return;

            string data = this.editTextHidden.Text;
            // With no end delimiter configured, each text change sends the whole field as one
            // barcode and then clears it.
            if (AlneZa.Utils.BarcodeDelimiter.IsEmptyChar(AppPreferences.BarCodeEndChar))
            {
                if (data.Length > 0)
                    App.Current.SendBarCode(data);
                isTextChangingFromCode = true;
                this.editTextHidden.Text = string.Empty;
                isTextChangingFromCode = false;
            }
            else
            {
                // Example with delimiter "\n": "A\nB\nC" splits into A, B and C. A and B are sent,
                // and C is kept as the start of the next code. "A\n" gives A and an empty tail, so
                // A is sent and the field becomes empty.
                string[] codes = data.Split(AppPreferences.BarCodeEndChar, StringSplitOptions.None);
                if(codes.Length > 1)
                {
                    // The last piece is excluded because it follows the last delimiter and may
                    // still be incomplete. Empty pieces from consecutive delimiters are skipped.
                    foreach(string s in codes[..^1])
                    {
                        if (s.Length > 0)
                            App.Current.SendBarCode(s);
                    }
                    isTextChangingFromCode = true;
                    try
                    {
                        // The sent codes and the last delimiter are removed; the catch swallows
                        // any out-of-range error so a malformed buffer never crashes the scan
                        // handler.
                        this.editTextHidden.Text = data.Remove(0, data.LastIndexOf(AppPreferences.BarCodeEndChar) + AppPreferences.BarCodeEndChar.Length);
                    }
                    catch
                    {

                    }
                    finally
                    {
                        isTextChangingFromCode = false;
                    }
                }
                else
                {
                    // No delimiter has arrived yet, so the text is kept until the delimiter comes,
                    // unless it grows past 1024 characters. In that case it is discarded so the
                    // buffer cannot grow without bound.
                    if (data.Length > 1024)//probleme avec l'option d'enlever de la memoire les applications cachées depuis Android 7
                    {
                        isTextChangingFromCode = true;
                        this.editTextHidden.Text = string.Empty;
                        isTextChangingFromCode = false;
                    }
                }
            }
        }

        /// <summary>
        /// Pulls focus back to the scan field whenever any other view takes it, so scans keep
        /// landing in the right place.
        /// </summary>
        private void EditText_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!this.editTextHidden.IsFocused)
                this.editTextHidden.RequestFocus();
        }

        /// <summary>
        /// The same handler is attached to the three queues; the matching removal in
        /// UnsubscribeFromCountChange must list the same queues.
        /// </summary>
        private void SubscribeToCountChange()
        {
            App.GetFile(FileType.Ramasse).CountChanged += ExpeditionDetailActivity_CountChanged;
            App.GetFile(FileType.Relais).CountChanged += ExpeditionDetailActivity_CountChanged;
            App.GetFile(FileType.Livraison).CountChanged += ExpeditionDetailActivity_CountChanged;
        }
        /// <summary>
        /// Any count change on the three queues redraws the parcel list and the summary.
        /// RefreshList marshals to the UI thread, so the event may be raised from any thread.
        /// </summary>
        private void ExpeditionDetailActivity_CountChanged(object sender, System.EventArgs e)
        {
            this.RefreshList();
        }

        private void UnsubscribeFromCountChange()
        {
            App.GetFile(FileType.Ramasse).CountChanged -= ExpeditionDetailActivity_CountChanged;
            App.GetFile(FileType.Relais).CountChanged -= ExpeditionDetailActivity_CountChanged;
            App.GetFile(FileType.Livraison).CountChanged -= ExpeditionDetailActivity_CountChanged;
        }

        /// <summary>
        /// Unsubscribed before base.OnPause, so no refresh is triggered while the activity is
        /// paused.
        /// </summary>
        protected override void OnPause()
        {
            this.UnsubscribeFromCountChange();

            base.OnPause();
        }

        /// <summary>
        /// The grid adapter is built on expe.LesPhotos, so the clicked position indexes that list
        /// directly. Only photos in the Unsent state get the retry/delete dialog.
        /// </summary>
        private void GridViewPhotos_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            int pos = e.Position;
            if (pos >= 0)
            {
                Photo photo = this.expe.LesPhotos[pos];
                if (photo.TheSendingState == Photo.SendingState.Unsent)//si pas envoyé
                {
                    ShowPhotoDialog(photo);
                }
            }
        }

        /// <summary>
        /// The dialog variable is assigned after Create, but the button lambdas only run after
        /// Show, so it is set by the time they dereference it.
        /// </summary>
        private void ShowPhotoDialog(Photo laPhoto)
        {
            AlertDialog dialog = null;
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetCancelable(false);
            builder.SetTitle("La photo n'a pas pu être envoyée");
            builder.SetMessage("Vous pouvez retenter un envoi ou supprimer cette photo");
            builder.SetPositiveButton("Renvoyer", (c, ev) =>
            {
                // A non-empty Url means the image upload already succeeded, so only the link step
                // is repeated. Otherwise the whole upload runs again.
                if (laPhoto.Url.Length > 0)
                {
                    Task.Run(() => LinkPhotoToExpeAsync(laPhoto, this.expe.Identifiant));
                }
                else
                {
                    Task.Run(() => UploadPhotoAsync(laPhoto));
                }
                dialog.Dismiss();
            });
            // Removing the photo from the shared list and then saving makes the deletion persist
            // in the stored shipments.
            builder.SetNegativeButton("Supprimer", (c, ev) =>
            {
                this.expe.LesPhotos.Remove(laPhoto);
                this.RefreshPhotos();
                App.SaveExpeditionsOnDevice(App.fileSelectionnee);
                dialog.Dismiss();
            });
            dialog = builder.Create();
            dialog.Show();

        }

        /// <summary>
        /// Any fragment already tagged "dialog" is removed in the same transaction, so repeated
        /// taps never stack two copies. AddToBackStack lets the back key pop the dialog.
        /// </summary>
        private void ButtonPlus_Click(object sender, System.EventArgs e)
        {
            FragmentTransaction ft = this.SupportFragmentManager.BeginTransaction();
            Fragment prev = this.SupportFragmentManager.FindFragmentByTag("dialog");
            if (prev != null)
            {
                ft.Remove(prev);
            }
            ft.AddToBackStack(null);

            //creation d'une instance de l'extended dialog fragment
            ExpeditionDetailDialog dialogFrag = ExpeditionDetailDialog.NewInstance(null);

            //affichage du dialog
            dialogFrag.Show(ft, "dialog");

        }

        /// <summary>
        /// The note is sent on a background thread. expe.Note and the note view change only after
        /// the server answers without error (see UploadNoteAsync).
        /// </summary>
        public void ShowAjoutNoteDialog()
        {
            AlertDialog dialog = null;
            LayoutInflater inflater = LayoutInflater.From(this);
            View v = inflater.Inflate(Resource.Layout.saisie_popup, null); //<<- le - est le saisie popup xml 

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(v);

            EditText userdata = v.FindViewById<EditText>(Resource.Id.editSaisieTexte);
            v.FindViewById<TextView>(Resource.Id.textView_saisie).Text = "Saisissez la note : ";

            builder.SetCancelable(false).SetPositiveButton("Valider", delegate
            {
                // The text is read when Valider is pressed. An empty entry is still posted.
                Task.Run(() => UploadNoteAsync(userdata.Text));
                dialog.Dismiss();
            }).SetNegativeButton("Annuler", (c, ev) =>
            {
                dialog.Dismiss();
            });

            dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Asks for a whole-number weight and posts it. Local state is updated only on server
        /// success.
        /// </summary>
        public void ShowActuPoidsDialog()
        {
            AlertDialog dialog = null;
            LayoutInflater inflater = LayoutInflater.From(this);
            View v = inflater.Inflate(Resource.Layout.saisie_popup_entier, null); //<<- le - est le saisie popup xml 

            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetView(v);

            EditText userdata = v.FindViewById<EditText>(Resource.Id.editSaisieEntier);
            v.FindViewById<TextView>(Resource.Id.textView_saisie).Text = "Saisissez le poids : ";

            builder.SetCancelable(false).SetPositiveButton("Valider", (s, ev) =>
            {
                int poids = 0;
                // Text that does not parse as an int, such as "12.5" or an empty field, sends
                // nothing. The dialog still closes, with no message shown. "12" posts 12.
                if (int.TryParse(userdata.Text, out poids))
                {
                    Task.Run(() => UploadWeightAsync(poids));
                }
                dialog.Dismiss();
            }).SetNegativeButton("Annuler", (s, ev) =>
            {
                dialog.Dismiss();
            });

            dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Launches the system camera to write into a new file under App.photoPath. The upload
        /// starts later, from OnActivityResult.
        /// </summary>
        public void TakePicture()
        {
            //vérifier si appareil photo à disposition
            if (!IsThereAnAppToTakePictures())
            {
                this.DisplayToast("Aucune application disponible pour la prise de photo", ToastLength.Long);
                return;
            }
            else
            {
                if (!Directory.Exists(App.photoPath))
                {
                    try
                    {
                        Directory.CreateDirectory(App.photoPath);
                    }
                    catch (Exception)
                    {
                        this.DisplayToast("Impossible de créer le dossier des photos", ToastLength.Long);
                        return;
                    }
                }
                // chemin temporaire du fichier
                string path = App.photoPath;
                // nom du fichier temporaire
                path = System.IO.Path.Combine(path, "photo_" + Guid.NewGuid().ToString() + ".jpg");

                lastPhoto = new File(path);

                Intent intent = new Intent(MediaStore.ActionImageCapture);
                // ExtraOutput asks the camera app to save the full image at this path instead of
                // returning a thumbnail in the result intent.
                intent.PutExtra(MediaStore.ExtraOutput, Android.Net.Uri.FromFile(lastPhoto));

                this.StartActivityForResult(intent, REQUEST_CODE_PHOTO);
            }
        }

        /// <summary>
        /// Returns true when at least one installed activity can handle the image-capture intent
        /// with the default category.
        /// </summary>
        bool IsThereAnAppToTakePictures()
        {
            Intent intent = new Intent(MediaStore.ActionImageCapture);
            IList<Android.Content.PM.ResolveInfo> availableActivities = this.PackageManager.QueryIntentActivities(intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            return availableActivities != null && availableActivities.Count > 0;
        }

        /// <summary>
        /// Only a successful result for REQUEST_CODE_PHOTO with a pending target file starts an
        /// upload. A cancelled capture leaves no Photo entry.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (resultCode == Result.Ok && requestCode == REQUEST_CODE_PHOTO && lastPhoto != null)
            {
                Task.Run(() => UploadPhotoFromFileAsync(lastPhoto));
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Writes the summary texts and the summary background colour. It touches views, so it is
        /// only called from inside RefreshList's UI-thread lambda.
        /// </summary>
        private void RefreshDescription()
        {
            this.textViewExpe.Text = this.expe.AdresseExpediteur();
            this.textViewDest.Text = this.expe.AdresseDestinataire();
            // Example: 3 scanned out of 5 parcels shows "Colis : 3/5".
            this.textViewQte.Text = "Colis : " + this.expe.ScannesCount().ToString() + "/" + this.expe.Count();
            this.textViewPoids.Text = "Poids : " + AlneZa.Utils.ValeurXML.FormatAbsoluDecimales(this.expe.Poids, 3) + "kg";
            this.textViewNotes.Text = this.expe.Note;


            // The background switches between two colour resources according to expe.IsComplete,
            // giving a visual complete/incomplete cue.
            if (expe.IsComplete())
                this.linearLayoutRecap.SetBackgroundResource(Resource.Color.jaldelor_fond_securing_green);
            else
                this.linearLayoutRecap.SetBackgroundResource(Resource.Color.jaldelor_fond_nonSecurise);

        }

        /// <summary>
        /// Marshalled to the UI thread because the upload tasks call it from worker threads.
        /// </summary>
        private void RefreshPhotos()
        {
            // The adapter is created once, over the live LesPhotos list. Later additions and
            // removals only need NotifyDataSetChanged, not a new adapter.
            this.RunOnUiThread(() =>
            {
                ImageAdapter adapter = (ImageAdapter)this.gridViewPhotos.Adapter;
                if (adapter == null)
                {
                    adapter = new ImageAdapter(this, this.expe.LesPhotos);
                    this.gridViewPhotos.Adapter = adapter;
                }
                adapter.NotifyDataSetChanged();
            });
        }

        /// <summary>
        /// Same lazy adapter pattern over expe.LesColis. It also redraws the summary, so counts and
        /// colour follow each parcel state change.
        /// </summary>
        private void RefreshList()
        {
            this.RunOnUiThread(() =>
            {
                ListCodesBarresAdapter adapter = (ListCodesBarresAdapter)this.listViewSerials.Adapter;
                if (adapter == null)
                {
                    adapter = new ListCodesBarresAdapter(this, this.expe.LesColis);
                    this.listViewSerials.Adapter = adapter;
                }
                adapter.NotifyDataSetChanged();
                RefreshDescription();
            });
        }

        /// <summary>
        /// The position indexes expe.LesColis because the list adapter is built on that list.
        /// </summary>
        private void ListViewSerials_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            int pos = e.Position;
            if (pos >= 0)
            {
                Colis leColis = this.expe.LesColis[pos];
                ShowSetSerialStateDialog(leColis);
            }
        }

        /// <summary>
        /// The item order must match the numeric values of Colis.EtatColis. The checked index is
        /// (int)C.Etat, and the chosen index is cast back to the enum.
        /// </summary>
        public void ShowSetSerialStateDialog(Colis C)
        {
            string[] items = new string[] { "Non scanné", "Manquant", "Scanné", "Litige" };

            int position = -1;
            Colis.EtatColis old = C.Etat;
            AlertDialog dialog = null;
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetCancelable(true);
            builder.SetTitle("Changer l'état du colis");
            // position stays -1 until the user taps an item. Validating without a tap changes
            // nothing, but the list is still refreshed.
            builder.SetSingleChoiceItems(items, (int)C.Etat, (c, ev) =>
            {
                position = ev.Which;
            });
            builder.SetPositiveButton("Valider", (c, ev) =>
            {
                // The new state is saved immediately, before any deletion prompt.
                // ShowEffacerExpeditionDialog can then restore the old state if the user declines.
                if (position >= 0 && position < 4)
                {
                    C.Etat = (Colis.EtatColis)position;
                    App.SaveExpeditionsOnDevice(App.fileSelectionnee);

                    // The emptiness check only runs when the parcel is set back to non-scanned.
                    if (position == 0)//C non scanné
                    {
                        int compteur = 0;
                        foreach (Colis c0 in this.expe.LesColis)
                        {
                            if (c0.Etat == Colis.EtatColis.NonScanne || c0.Etat == Colis.EtatColis.Absent)
                                compteur++;
                        }
                        // Counts parcels that are NonScanne or Absent. Example: 3 parcels, two
                        // Absent, third set to non-scanned: compteur 3 >= Count 3, so deletion is
                        // offered.
                        if (compteur >= this.expe.Count())//si compteur = toute l'expé
                        {
                            ShowEffacerExpeditionDialog(C, old);
                        }
                    }

                }
                this.RefreshList();
                dialog.Dismiss();
            });
            builder.SetNegativeButton("Annuler", (c, ev) =>
            {
                dialog.Dismiss();
            });
            dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// "Oui" deletes the shipment and closes the activity. "Non" puts the parcel back in its
        /// previous state, then saves and refreshes again.
        /// </summary>
        private void ShowEffacerExpeditionDialog(Colis C, Colis.EtatColis old)
        {
            AlertDialog dialog = null;
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            builder.SetCancelable(false);
            builder.SetTitle("Tous les colis sont marqués absents");
            builder.SetMessage("Cette expédition ne va plus avoir de colis et être effacée. Confirmer le changement ?");
            builder.SetPositiveButton("Oui", (c, ev) =>
            {
                App.DeleteExpedition(this.expe);
                dialog.Dismiss();
                this.Finish();
            });
            builder.SetNegativeButton("Non", (c, ev) =>
            {
                C.Etat = old;
                App.SaveExpeditionsOnDevice(App.fileSelectionnee);
                this.RefreshList();
                dialog.Dismiss();
            });
            dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Upload path for a freshly captured photo. The Photo entry is added to the shipment
        /// first, so the grid shows it even if the upload fails and it can be retried by
        /// long-press.
        /// </summary>
        private async Task UploadPhotoFromFileAsync(File lastPhoto)
        {
            string chemin = lastPhoto.AbsolutePath;
            Photo laPhoto = new Photo
            {
                Path = chemin
            };
            // Added before the conversion, so an empty base64 result still leaves the entry in the
            // list. It is saved at the end of this method.
            this.expe.LesPhotos.Add(laPhoto);

            // An empty result skips both posts, and the photo goes to the final state check.
            string base64jpg = App.ConvertToBase64Jpg(chemin);
            if (base64jpg.Length > 0)
            {
                string uri = "https://api.shipping.example/post.php";
                uri += "?token=" + AppPreferences.Token;

                JsonPhoto content = new JsonPhoto
                {
                    type = "photo",
                    content = base64jpg,
                    encrypt = ""
                };

                string json = JsonConvert.SerializeObject(content);
                string retour = "";
                try
                {
                    // No IsOnline check on this path. A network failure surfaces as the exception
                    // caught below.
                    HttpResponseMessage response = await App.clientHttp.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                    retour = await response.Content.ReadAsStringAsync();

                }
                catch (Exception)
                {
                    DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
                }
                // An empty body, whether from a failed request or an empty reply, skips parsing.
                // The state is left to the final check.
                if (retour.Length > 0)
                {
                    JsonRetourPhoto jRet = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);

                    if (jRet == null)
                    {
                        DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        // An empty error string means the server stored the image. The returned
                        // public URL is kept on the Photo so a later retry can skip straight to
                        // linking.
                        if (jRet.error.Length == 0)//plus d'erreur serveur, on peut lier avec l'identifiant d'expe
                        {
                            laPhoto.Url = jRet.public_url;
                            await LinkPhotoToExpeAsync(laPhoto, this.expe.Identifiant);//necessaire de lier
                        }
                        else
                        {
                            if (jRet.error == "Erreur recuperation compte token")
                                App.Current.OnTokenExpired();
                            DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                            laPhoto.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }

                }
            }
            // Any photo still marked Sending after all the branches above ends as Unsent. Only
            // LinkPhotoToExpeAsync success sets Sent.
            if (laPhoto.TheSendingState == Photo.SendingState.Sending)
                laPhoto.TheSendingState = Photo.SendingState.Unsent;
            lastPhoto = null;

            this.RefreshPhotos();
            App.SaveExpeditionsOnDevice(App.fileSelectionnee);
        }

        /// <summary>
        /// Retry path used by ShowPhotoDialog when the photo has no URL yet. It repeats the image
        /// post and then the link step.
        /// </summary>
        private async Task UploadPhotoAsync(Photo laPhoto)
        {
            if (laPhoto == null)
                return;
            // With no stored path there is nothing to re-read, so the entry is dropped.
            if (laPhoto.Path.Length <= 0)//impossible de retenter, fichier supprimé
            {
                this.expe.LesPhotos.Remove(laPhoto);
                this.RefreshPhotos();
                return;
            }
            // Marking Sending and redrawing before the upload lets the grid show the photo as in
            // progress.
            laPhoto.TheSendingState = Photo.SendingState.Sending;
            RefreshPhotos();
            string chemin_fichier = laPhoto.Path;
            string base64jpg = App.ConvertToBase64Jpg(chemin_fichier);

            if (base64jpg.Length > 0)
            {
                string uri = "https://api.shipping.example/post.php";
                uri += "?token=" + AppPreferences.Token;


                JsonPhoto content = new JsonPhoto
                {
                    type = "photo",
                    content = base64jpg,
                    encrypt = ""
                };

                string json = JsonConvert.SerializeObject(content);
                string retour = "";
                // Offline devices skip the request and mark the photo Unsent right away.
                if (App.IsOnline(this))
                {
                    try
                    {
                        HttpResponseMessage response = await App.clientHttp.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                        retour = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        DisplayToast("Serveur injoignable", ToastLength.Long);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                }
                else
                {
                    DisplayToast("Connexion réseau indisponible", ToastLength.Long);
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
                }
                if (retour.Length > 0)
                {
                    JsonRetourPhoto jRet = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);

                    if (jRet == null)
                    {
                        DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        if (jRet.error.Length == 0)//plus d'erreur serveur, on peut lier avec l'identifiant d'expe
                        {
                            laPhoto.Url = jRet.public_url;
                            await LinkPhotoToExpeAsync(laPhoto, this.expe.Identifiant);//publication sur la page d'expé au cas due l'envoi est loupé 
                        }
                        else
                        {
                            if (jRet.error == "Erreur recuperation compte token")
                                App.Current.OnTokenExpired();
                            DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                            laPhoto.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }
                }
            }
            // Normalises a Sending state left by any branch to Unsent. The photo is then redrawn
            // and the shipments saved.
            if (laPhoto.TheSendingState == Photo.SendingState.Sending)
                laPhoto.TheSendingState = Photo.SendingState.Unsent;
            RefreshPhotos();
            App.SaveExpeditionsOnDevice(App.fileSelectionnee);
        }

        /// <summary>
        /// Second step of every photo upload: posts the photo URL as a "photo" resource tied to the
        /// shipment identifier. It neither refreshes the grid nor saves. Callers that need that do
        /// it after awaiting.
        /// </summary>
        private async Task LinkPhotoToExpeAsync(Photo laPhoto, string identifiantExpe)
        {
            string uri = "https://api.shipping.example/post.php";
            uri += "?token=" + AppPreferences.Token;

            // With an empty URL or identifier nothing is posted, and the photo state is left
            // unchanged.
            if (laPhoto.Url.Length > 0 && identifiantExpe.Length > 0)
            {
                // Sending here is always replaced below, by Sent on an empty server error or by
                // Unsent on any other outcome.
                laPhoto.TheSendingState = Photo.SendingState.Sending;
                JsonLink content = new JsonLink
                {
                    resource_content = laPhoto.Url,
                    resource_type = "photo",
                    expedition_id = identifiantExpe
                };

                string json = JsonConvert.SerializeObject(content);
                string retour = "";
                if (App.IsOnline(this))
                {
                    try
                    {
                        HttpResponseMessage response = await App.clientHttp.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                        retour = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception)
                    {
                        DisplayToast("Serveur injoignable", ToastLength.Long);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                }
                else
                {
                    DisplayToast("Connexion réseau indisponible", ToastLength.Long);
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
                }
                if (retour.Length > 0)
                {
                    JsonRetourPhoto jRet = JsonConvert.DeserializeObject<JsonRetourPhoto>(retour);
                    if (jRet == null)
                    {
                        DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                        laPhoto.TheSendingState = Photo.SendingState.Unsent;
                    }
                    else
                    {
                        if (jRet.error.Length == 0)
                        {
                            DisplayToast("Photo envoyée avec succès", ToastLength.Long);
                            laPhoto.TheSendingState = Photo.SendingState.Sent;
                        }
                        else
                        {
                            if (jRet.error == "Erreur recuperation compte token")
                                App.Current.OnTokenExpired();
                            DisplayToast("Échec de l'envoi de la photo", ToastLength.Long);
                            laPhoto.TheSendingState = Photo.SendingState.Unsent;
                        }
                    }
                }
                // Covers an empty response body, which would otherwise leave the photo in Sending.
                if (laPhoto.TheSendingState == Photo.SendingState.Sending)
                    laPhoto.TheSendingState = Photo.SendingState.Unsent;
            }
        }

        /// <summary>
        /// Posts the weight as a "weight" resource. expe.Poids, the weight view and local storage
        /// change only when the server reports no error, so a failed send leaves the old weight
        /// visible.
        /// </summary>
        private async Task UploadWeightAsync(int lePoids)
        {
            string uri = "https://api.shipping.example/post.php";
            uri += "?token=" + AppPreferences.Token;

            JsonLink content = new JsonLink
            {
                expedition_id = this.expe.Identifiant,
                resource_content = lePoids.ToString(),
                resource_type = "weight"
            };

            string json = JsonConvert.SerializeObject(content);
            string retour = "";
            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage response = await App.clientHttp.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                    retour = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                    DisplayToast("Serveur injoignable", ToastLength.Long);
                }
            }
            else
            {
                DisplayToast("Connexion réseau indisponible", ToastLength.Long);
            }
            if (retour.Length > 0)
            {
                JsonRetour jRet = JsonConvert.DeserializeObject<JsonRetour>(retour);
                if (jRet == null)
                {
                    DisplayToast("Erreur d'envoi du poids", ToastLength.Long);
                }
                else
                {
                    if (jRet.error.Length == 0)
                    {
                        this.expe.Poids = lePoids;
                        // Runs from a worker thread, so the view update is posted to the UI
                        // thread.
                        this.RunOnUiThread(() => this.textViewPoids.Text = "Poids : " + AlneZa.Utils.ValeurXML.FormatAbsoluDecimales(this.expe.Poids, 3) + "kg");
                        App.SaveExpeditionsOnDevice(App.fileSelectionnee);
                    }
                    else
                    {
                        if (jRet.error == "Erreur recuperation compte token")
                            App.Current.OnTokenExpired();
                        DisplayToast("Erreur d'envoi du poids", ToastLength.Long);
                    }
                }
            }
        }

        /// <summary>
        /// Same request and response handling as UploadWeightAsync, with the note sent as a "note"
        /// resource.
        /// </summary>
        private async Task UploadNoteAsync(string laNote)
        {
            string uri = "https://api.shipping.example/post.php";
            uri += "?token=" + AppPreferences.Token;

            JsonLink content = new JsonLink
            {
                expedition_id = this.expe.Identifiant,
                resource_content = laNote,
                resource_type = "note"
            };

            string json = JsonConvert.SerializeObject(content);
            string retour = "";
            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage response = await App.clientHttp.PostAsync(uri, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                    retour = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                    DisplayToast("Serveur injoignable", ToastLength.Long);
                }
            }
            else
            {
                DisplayToast("Connexion réseau indisponible", ToastLength.Long);
            }
            if (retour.Length > 0)
            {
                JsonRetour jRet = JsonConvert.DeserializeObject<JsonRetour>(retour);
                if (jRet == null)
                {
                    DisplayToast("Erreur d'envoi de la note", ToastLength.Long);
                }
                else
                {
                    if (jRet.error.Length == 0)
                    {
                        // Local note and view are updated only after server success. On any
                        // failure the previous note stays.
                        this.expe.Note = laNote;
                        this.RunOnUiThread(() => this.textViewNotes.Text = this.expe.Note);
                        App.SaveExpeditionsOnDevice(App.fileSelectionnee);
                    }
                    else
                    {
                        if (jRet.error == "Erreur recuperation compte token")
                            App.Current.OnTokenExpired();
                        DisplayToast("Erreur d'envoi de la note", ToastLength.Long);
                    }
                }
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.expedition_detail_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// The delete item removes the shipment and closes the screen without a confirmation step.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.expedition_menu_delete_expedition:
                    App.DeleteExpedition(this.expe);
                    this.Finish();
                    break;
                default:
                    break;
            }
            // Every item, including the delete item, is still passed to the base implementation.
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Replaces the default back behaviour: it opens ScanActivity and finishes this one, so
        /// back always lands on the scan screen rather than whatever was below in the stack.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent intent = new Intent(this, typeof(ScanActivity));
            this.StartActivity(intent);
            this.Finish();
        }
    }
}
