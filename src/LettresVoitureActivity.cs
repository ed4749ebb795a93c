using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.AppCompat.App;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using AlneZa.Utils;

namespace AlneZa
{
    /// <summary>
    /// SingleTop reuses the instance already on top instead of stacking another.
    /// </summary>
    [Activity(Label = "Lettres de voiture", Theme = "@style/AppTheme", LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class LettresVoitureActivity : MasterActivity
    {
        #region vue
        private List<LettreDeVoiture> lesLdv = new List<LettreDeVoiture>();
        #endregion

        #region variables globales
        ZXingScannerFragment scanFragment;
        RelativeLayout scanCamArea;
        ImageButton buttonFlash;
        bool isWeekDisplayed;
        ListView listView;
        Button buttonSemaine;
        EditText editTextScanIntegre;
        bool isTextChangingFromCode;
        #endregion

        #region Overrides
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource and the chosen theme
            SetContentView(Resource.Layout.activity_lettresvoiture);
            scanCamArea = FindViewById<RelativeLayout>(Resource.Id.scanCamArea);

            listView = FindViewById<ListView>(Resource.Id.lettres_voiture_list);

            buttonSemaine = FindViewById<Button>(Resource.Id.buttonSemaine);
            buttonSemaine.Click += ButtonSemaine_Click;

            buttonFlash = FindViewById<ImageButton>(Resource.Id.buttonFlash);
            buttonFlash.Click += ButtonFlash_Click;

            editTextScanIntegre = FindViewById<EditText>(Resource.Id.editTextScanIntegre);
            // InputTypes.Null keeps the soft keyboard hidden, while the field still receives
            // keystrokes from a hardware scanner.
            editTextScanIntegre.InputType = InputTypes.Null;
            editTextScanIntegre.RequestFocus();
            editTextScanIntegre.FocusChange += EditTextScanIntegre_FocusChange;
            editTextScanIntegre.AfterTextChanged += EditTextScanIntegre_AfterTextChanged;

            listView.Adapter = new ListLdvAdapter(this, lesLdv);

            if (listView.Adapter != null)
            {
                listView.ItemClick += ListView_ItemClick;
            }
        }

        private void EditTextScanIntegre_AfterTextChanged(object sender, AfterTextChangedEventArgs e) {

            // Writes made by this code change the text too, and would re-enter this handler.
            if (isTextChangingFromCode) {
                return;
            }

            string s = editTextScanIntegre.Text;
            // With no end character, every change is sent as a whole code and the field is
            // cleared, one keystroke at a time.
            if (BarcodeDelimiter.IsEmptyChar(AppPreferences.BarCodeEndChar)) {
                if (s.Length > 0) {
                    App.Current.SendBarCode(s);
                }
                isTextChangingFromCode = true;
                editTextScanIntegre.Text = string.Empty;
                isTextChangingFromCode = false;
            } else { // Gestion du code barre avec séparateur
                // Only the parts followed by an end character are sent; without one, the text
                // waits in the field, up to the size check in the else branch below.
                string[] codeSplit = s.Split(AppPreferences.BarCodeEndChar);
                if (codeSplit.Length > 1) {
                    foreach (string item in codeSplit[..^1]) {
                        if (item.Length > 0) {
                            App.Current.SendBarCode(item);
                        }
                    }
                    isTextChangingFromCode = true;
                    // On ne garde que le dernier code barre pour continuer le scan du code barre entier
                    try {
                        // This keeps the text after the last delimiter. For example, "AB|CD"
                        // keeps "CD". Any exception is swallowed and the text is left as it was.
                        editTextScanIntegre.Text = s.Remove(0, s.LastIndexOf(AppPreferences.BarCodeEndChar) + AppPreferences.BarCodeEndChar.Length);
                    } catch {
                    } finally {
                        isTextChangingFromCode = false;
                    }
                } else {
                    // On vide quand même au bout d'une taille raisonnable
                    if (s.Length > 1024) {
                        isTextChangingFromCode = true;
                        editTextScanIntegre.Text = string.Empty;
                        isTextChangingFromCode = false;
                    }
                }
            }
        }

        /// <summary>
        /// Focus is pulled back at once, so scanner input always lands in this field.
        /// </summary>
        private void EditTextScanIntegre_FocusChange(object sender, View.FocusChangeEventArgs e) {
            if (!editTextScanIntegre.IsFocused) {
                editTextScanIntegre.RequestFocus();
            }
        }

        #region couchecamerascan


        private void ButtonFlash_Click(object sender, EventArgs e) {
            if (scanFragment != null) {
                scanFragment.ToggleTorch();
            }
            SetFlashIcon();
        }

        /// <summary>
        /// Same set-up as the full-screen scan, with 2000 ms between reads of the same code.
        /// </summary>
        private void StartCameraScan() {
            if (scanFragment == null) {
                // Crée et place le fragment ZXing dynamiquement
                scanFragment = new ZXingScannerFragment();

                SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.cameraPreview, scanFragment)
                    .Commit();

                // Force l’exécution immédiate du remplacement (important sinon StartScanning échoue)
                SupportFragmentManager.ExecutePendingTransactions();
            }

            // Démarre le scan
            var options = new MobileBarcodeScanningOptions {
                DelayBetweenContinuousScans = 2000
            };

            scanFragment.StartScanning((result) => {
                HandleScanResult(result);
            }, options);

        }

        private void StopCameraScan() {
            if (scanFragment != null) {
                if (scanFragment.IsTorchOn) {
                    scanFragment.ToggleTorch();
                }
                scanFragment.StopScanning();
            }
        }

        private void HandleScanResult(ZXing.Result result) {
            if (result != null && !string.IsNullOrEmpty(result.Text)) {
                // Envoi vers le serveur ou traitement
                App.Current.SendBarCode(result.Text);
                RunOnUiThread(() => {
                    // Affiche un toast sur l'UI
                    Toast.MakeText(this, $"Scanné : {result.Text}", ToastLength.Short).Show();
                    ToneGenerator tone = new ToneGenerator(Stream.Music, 100);
                    tone.StartTone(Tone.CdmaAlertCallGuard, 150);
                    Task.Delay(150).ContinueWith(t => tone.Release());
                });
            }
        }


        #endregion


        private void SetFlashIcon() {
            if (scanFragment != null) {
                if (scanFragment.IsTorchOn) {
                    buttonFlash.SetImageResource(Resource.Drawable.btnFlashOffScan);
                } else {
                    buttonFlash.SetImageResource(Resource.Drawable.btnFlashOnScan);
                }
            }
        }

        private void ButtonSemaine_Click(object sender, EventArgs e)
        {
            buttonSemaine.Visibility = ViewStates.Gone;
            isWeekDisplayed = true;
            // Loads off the UI thread; RequestLdvAsync hands its view changes to the UI thread.
            Task.Run(() => AfficherLdv(week:true));
        }

        /// <summary>
        /// An empty payload means the server was not reached. A known error text means the token is
        /// no longer valid.
        /// </summary>
        private void HandleCmrReceived(object sender, CmrReceivedEventArgs e) {
            string s = e.Data;
            if (s.Length == 0) {
                DisplayToast("Serveur injoignable", ToastLength.Long);
            } else {
                JsonRetourCmr retour = JsonConvert.DeserializeObject<JsonRetourCmr>(s);
                if (retour != null) {
                    // This throws if error or public_url is missing from the JSON.
                    if (retour.error.Length == 0) {
                        if (retour.public_url.Length != 0) {
                            OpenCmr(retour.public_url);
                        } else {
                            DisplayToast("Erreur url vide", ToastLength.Long);
                        }
                    } else {
                        DisplayToast("Erreur lors de la récupération de la lettre de voiture", ToastLength.Long);
                        if(retour.error == "Erreur recuperation compte token") {
                            App.Current.OnTokenExpired();
                        }
                    }
                } else {
                    DisplayToast("Erreur lors de la récupération de la lettre de voiture", ToastLength.Long);
                }
            }
        }

        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            int position = e.Position;
            
            // Positions below 0 are ignored.
            if (position < 0) {
                return;
            }

            OpenCmr(lesLdv[position].Url);
        }

        protected override void OnResume()
        {
            base.OnResume();

            try {
                // If the service is not bound yet, the subscription waits for its connection
                // event. OnPause removes both handlers.
                if (App.Current.ScanService.IsBound) {
                    // Brancher réception CMR
                    App.Current.ScanService.CmrReceived += HandleCmrReceived;
                } else {
                    // En attente de lancement du service => s'abonner à l'évenement "Connexion du service"
                    App.Current.ScanServiceConnected += Current_ScanServiceConnected;
                }
            } catch {
            }
            
            try {
                // Au cas où ce n'est pas lancé
                App.StartScanService();
            } catch {
            }

            //créé process qui affiche les lettres de voitures
            App.isOnLdvActivity = true;

            // isWeekDisplayed is kept across resumes, so the same range is loaded again.
            Task.Run(() => AfficherLdv(isWeekDisplayed));
            if (isWeekDisplayed) {
                buttonSemaine.Visibility = ViewStates.Gone;
            } else {
                buttonSemaine.Visibility = ViewStates.Visible;
            }

            // Camera mode is read on every resume, so a settings change applies when this screen
            // comes back.
            if(App.useCameraToScan) {
                scanCamArea.Visibility = ViewStates.Visible;
                StartCameraScan();
            } else {
                scanCamArea.Visibility = ViewStates.Gone;
                StopCameraScan();
            }
            SetFlashIcon();
        }

        protected override void OnPause()
        {
            StopCameraScan();

            // Handlers are removed so a paused activity receives no CMR events.
            App.Current.ScanServiceConnected -= Current_ScanServiceConnected;
            try {
                App.Current.ScanService.CmrReceived -= HandleCmrReceived;
            } catch {
            }

            base.OnPause();
        }

        private void Current_ScanServiceConnected(object sender, ServiceConnectedEventArgs e) {
            try {
                // Brancher réception CMR
                App.Current.ScanService.CmrReceived += HandleCmrReceived;
            } catch {
            }
        }

        private void OpenCmr(string url)
        {
            // Only non-empty links are opened, as a view intent.
            if (url.Length > 0)
            {
                Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                StartActivity(intent);
            }
        }

        private void OpenCmrWithId(string cmrId)
        {
            foreach (LettreDeVoiture item in lesLdv)
            {
                if (item.CmrId == cmrId)
                {
                    OpenCmr(item.Url);
                    break;
                }
            }
        }

        /// <summary>
        /// Lance la requête 
        /// </summary>
        private async Task AfficherLdv(bool week = false)
        {
            if (!week)
            {
                await RequestLdvAsync();
            }
            else
            { // Si on veut les LDV de la semaine, on appelle la méthode avec un endroit paramètre
                await RequestLdvAsync(week);
            }
        }

        private async Task RequestLdvAsync(bool week = false)
        {
            // URL de la requête
            string url = "https://mob.parcels.example/cmr.php";

            // Si on veut les lettres de voiture de la semaine
            if (week)
            {
                // On récupère la date d'il y a sept jours
                DateTime date = DateTime.Now.AddDays(-7);
                // On la met dans une string utilisable pour la requête
                string dateSemaine = date.ToString("yyyy-MM-dd");
                // On rajoute ça à l'url
                url = url + "?last_date=" + dateSemaine + "&token=" + AppPreferences.Token;
            }
            else
            {
                // On récupère seulement celles d'aujourd'hui
                url = url + "?token=" + AppPreferences.Token;
            }

            // String vide où on mettra la réponse
            string retour = string.Empty;

            if (App.IsOnline(this)) {
                try {
                    retour = await (await App.clientHttp.GetAsync(url)).Content.ReadAsStringAsync();
                } catch (Exception) {
                    DisplayToast("Serveur injoignable", ToastLength.Long);
                    // The failure paths reset the week flag and show the button again so the user
                    // can retry; they run on a pooled thread, so the button is shown on the UI
                    // thread.
                    isWeekDisplayed = false;
                    RunOnUiThread(() => buttonSemaine.Visibility = ViewStates.Visible);
                }
            } else {
                DisplayToast("Connexion réseau indisponible", ToastLength.Long);
                isWeekDisplayed = false;
                RunOnUiThread(() => buttonSemaine.Visibility = ViewStates.Visible);
                return;
            }

            // After a caught failure the response stays empty and nothing else happens.
            if (retour.Length > 0)
            {
                // On a reçu une réponse, on la met dans la classe json
                JsonCmrs cmrs = JsonConvert.DeserializeObject<JsonCmrs>(retour);

                if (cmrs == null)
                {
                    DisplayToast("Erreur de récupération des lettres de voiture", ToastLength.Long);
                    isWeekDisplayed = false;
                    RunOnUiThread(() => buttonSemaine.Visibility = ViewStates.Visible);
                    return;
                }

                // error must be present in the JSON; an empty string means success.
                if (cmrs.error.Length == 0)
                {
                    // Pas d'erreur, on trie du plus récent au plus ancien et on envoie vers l'affichage
                    SortAndDisplayLdv(cmrs);
                    UpdateAffichage();
                }
                else
                {
                    if(cmrs.error == "Erreur recuperation compte token") {
                        App.Current.OnTokenExpired();
                    }
                    DisplayToast("Erreur de récupération des lettres de voiture", ToastLength.Long);
                    isWeekDisplayed = false;
                    RunOnUiThread(() => buttonSemaine.Visibility = ViewStates.Visible);
                }
            }

            
        }

        /// <summary>
        /// Mise à jour de la ListView de Lettres de voiture
        /// </summary>
        private void UpdateAffichage()
        {
            RunOnUiThread(new Action(() =>
            {
                ListLdvAdapter listLdvAdapter = (ListLdvAdapter)listView.Adapter;
                if (listLdvAdapter != null)
                {
                    listLdvAdapter.UpdateData(lesLdv);
                    listLdvAdapter.NotifyDataSetChanged();
                }
            }));
        }

        /// <summary>
        /// Tri des ldv par date (du plus récent au plus ancien) et chargement
        /// </summary>
        private void SortAndDisplayLdv(JsonCmrs cmrs)
        {
            // A new list is built aside and handed to the UI thread once sorted, so the adapter
            // only sees it after UpdateData.
            List<LettreDeVoiture> nouvellesLdv = new List<LettreDeVoiture>();
            foreach (JsonLdv item in cmrs.data) {
                DateTime d;
                // A date that fails to parse becomes DateTime.MinValue and sorts last.
                DateTime.TryParse(item.date, out d);

                LettreDeVoiture ldv = new LettreDeVoiture {
                    CmrId = item.cmr_id,
                    Url = item.public_url,
                    Date = d,
                    NbScannedPackages = item.nb_scanned_packages,
                    NbPackages = item.nb_packages,
                    NbExpeditions = item.nb_expeditions,
                    Poids = item.total_weight,
                    Type = item.type
                };

                nouvellesLdv.Add(ldv);
            }

            // Comparing y to x sorts newest first.
            nouvellesLdv.Sort((LettreDeVoiture x, LettreDeVoiture y) => DateTime.Compare(y.Date, x.Date));
            RunOnUiThread(() => lesLdv = nouvellesLdv);
        }

        #region menu
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.lettresvoitureoptions, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;

            switch (id) {
                case Resource.Id.menu_scan_manuel:
                    ShowScanManuelDialog();
                    break;
                default:
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }
        #endregion menu

        private void ShowScanManuelDialog() {
            AndroidX.AppCompat.App.AlertDialog dialog = null;
            LayoutInflater layoutInflater = LayoutInflater.From(this);
            View view = layoutInflater.Inflate(Resource.Layout.dialog_user_input_scan, null);
            AndroidX.AppCompat.App.AlertDialog.Builder alertbuilder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
            alertbuilder.SetView(view);
            EditText userdata = view.FindViewById<EditText>(Resource.Id.saisieManuelle);
            TextView textView = view.FindViewById<TextView>(Resource.Id.textViewManuel);
            textView.Text = "Saisissez le code-barre : ";

            // The dialog cannot be cancelled by back or an outside tap. The typed text is sent as
            // is, even when empty.
            alertbuilder.SetCancelable(false)
                .SetPositiveButton("Valider", (c, ev) => {
                    App.Current.SendBarCode(userdata.Text);
                    dialog.Dismiss();
                }).SetNegativeButton("Annuler", (c, ev) => {
                    dialog.Dismiss();
                });

            dialog = alertbuilder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Quand on détruit cette activité
        /// </summary>
        protected override void OnDestroy()
        {
            //process boucle affiche lettres de voitures est arrêté
            App.isOnLdvActivity = false;

            base.OnDestroy();
        }

        /// <summary>
        /// appui touche arrière
        /// </summary>
        public override void OnBackPressed()
        {

            // This closes the activity and opens the menu instead of going back through the stack.
            App.isOnLdvActivity = false;

            Intent menuIntent = new Intent(this, typeof(MenuActivity));
            this.StartActivity(menuIntent);
            this.Finish();
        }
        #endregion
    }
}
