/*
 * Collects barcodes from three sources and passes each one to App.Current.SendBarCode. The sources
 * are a focused text field typed into by a hardware scanner, the ZXing camera fragment, and a
 * manual-entry dialog. A ViewPager with tabs shows three lists, Ramasse, Relais and Livraison. The
 * selected page index lives in App.fileSelectionnee, and RefreshLaFile uses it to find the page's
 * list by tag, redraw it and recolour the send button. App.expeditionSelectionnee carries a tapped
 * shipment from ScanPageAdapter's click handlers to the dialogs, which read it and clear it.
 * Count-changed subscriptions pair OnStart with OnStop, and service subscriptions pair OnResume
 * with OnPause.
 */
using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;
using System;
using Newtonsoft.Json;
using Android.Content.PM;
using System.Collections.Generic;
using AndroidX.ViewPager.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using ZXing.Mobile;
using Google.Android.Material.Tabs;
using Android.Views;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace AlneZa
{
    /// <summary>
    /// ConfigurationChanges keeps the activity alive through rotation and screen-size changes, so
    /// the camera fragment and pager are not rebuilt then. SingleTop reuses an instance already on
    /// top of the task instead of stacking a new one.
    /// </summary>
    [Activity(Label = "Scan de colis", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTop)]
    public class ScanActivity : MasterActivity, ViewPager.IOnPageChangeListener, TabLayout.IOnTabSelectedListener
    {
        /// <summary>
        /// Created lazily by StartCameraScan and null until camera scanning has run once; the flash
        /// and stop methods check for null before using it.
        /// </summary>
        private ZXingScannerFragment scanFragment;
        private RelativeLayout scanCamArea;
        private ImageButton buttonFlash;
        private ImageButton buttonFullScreen;
        private ViewPager viewPager;
        private ImageButton buttonValidation;
        /// <summary>
        /// Receives the hardware scanner's keystrokes; AfterTextChanged turns the accumulated text
        /// into barcodes.
        /// </summary>
        private EditText editTextScanIntegre;

        /// <summary>
        /// Re-entrancy guard: assigning Text from code raises AfterTextChanged again, and this flag
        /// makes that nested call return at once so the cleared or trimmed text is not processed
        /// twice.
        /// </summary>
        private bool isTextChangingFromCode = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_scan);

            scanCamArea = FindViewById<RelativeLayout>(Resource.Id.scanCamArea);

            buttonFlash = FindViewById<ImageButton>(Resource.Id.buttonFlash);
            buttonFlash.Click += ButtonFlash_Click;

            buttonFullScreen = FindViewById<ImageButton>(Resource.Id.buttonFullScreen);
            buttonFullScreen.Click += ButtonFullScreen_Click;

            buttonValidation = FindViewById<ImageButton>(Resource.Id.buttonValidation);
            buttonValidation.Click += ButtonValidation_Click;

            editTextScanIntegre = FindViewById<EditText>(Resource.Id.editTextScanIntegre);
            // InputTypes.Null stops the on-screen keyboard from opening, while keystrokes from a
            // hardware scanner still reach the field.
            editTextScanIntegre.InputType =  Android.Text.InputTypes.Null;
            editTextScanIntegre.RequestFocus();
            // Together with the RequestFocus above, this handler keeps the field focused so
            // scanner input never lands in another view.
            editTextScanIntegre.FocusChange += EditTextScanIntegre_FocusChange;
            editTextScanIntegre.AfterTextChanged += EditTextScanIntegre_AfterTextChanged;

            // OnStart can rebuild the pager again later if CheckViewPagerForNulls finds pages
            // missing.
            SetupViewPager();
        }

        /// <summary>
        /// Has two modes set by AppPreferences.BarCodeEndChar. With no end character, each text
        /// change sends the whole field content as one code and clears the field. With an end
        /// character, every complete part is sent, and the unfinished tail stays in the field until
        /// the next change.
        /// </summary>
        private void EditTextScanIntegre_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            if (isTextChangingFromCode)
            {
                return;
            }

            string bc = editTextScanIntegre.Text;
            // No delimiter configured: whatever text is present when the event fires counts as one
            // complete barcode.
            if (Utils.BarcodeDelimiter.IsEmptyChar(AppPreferences.BarCodeEndChar))
            {
                if (bc.Length > 0)
                {
                    App.Current.SendBarCode(bc);
                }
                // The flag is raised only for the clearing assignment, so the nested
                // AfterTextChanged it triggers returns without sending an empty code.
                isTextChangingFromCode = true;
                editTextScanIntegre.Text = string.Empty;
                isTextChangingFromCode = false;
            }
            else
            {
                // Split on the configured end character; doubled delimiters produce empty parts,
                // which the loop below skips. The last part is not yet ended, so it is not sent.
                string[] arrBarcode = bc.Split(AppPreferences.BarCodeEndChar);
                // More than one part means at least one end character; with none, the text waits
                // in the field, up to the length guard in the else branch below.
                if (arrBarcode.Length > 1)
                {
                    // The range [..^1] drops the last element. With a one-character delimiter,
                    // "A;B;" splits into "A", "B" and "", so A and B are sent and the empty tail
                    // is left for the trim below.
                    foreach (string barcode in arrBarcode[..^1])
                    {
                        if (barcode.Length > 0)
                        {
                            App.Current.SendBarCode(barcode);
                        }
                    }
                    isTextChangingFromCode = true;
                    try
                    {
                        // Keeps only the text after the last delimiter, so a partial code still
                        // being typed by the scanner stays in the field. With a one-char
                        // delimiter, "A;B;C" sends A and B and then leaves "C" in the field. Any
                        // exception leaves the field unchanged.
                        editTextScanIntegre.Text = bc.Remove(0, bc.LastIndexOf(AppPreferences.BarCodeEndChar) + AppPreferences.BarCodeEndChar.Length);
                        isTextChangingFromCode = false;
                    }
                    catch
                    {
                        // The flag must be reset on this path too; if it stayed true, every later
                        // text change would return at once and scanning through the field would
                        // stop.
                        isTextChangingFromCode = false;
                        return;
                    }

                }
                else
                {
                    // With no delimiter seen, text is allowed to build up. Once it passes 1024
                    // characters, for example 1025 characters with no end character, the whole
                    // field is discarded.
                    if (bc.Length > 1024)
                    {
                        isTextChangingFromCode = true;
                        editTextScanIntegre.Text = string.Empty;
                        isTextChangingFromCode = false;
                    }
                }
            }
        }

        /// <summary>
        /// Any loss of focus is undone at once, so the scan field stays the target for scanner
        /// keystrokes while this activity is shown.
        /// </summary>
        private void EditTextScanIntegre_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!editTextScanIntegre.IsFocused)
            {
                editTextScanIntegre.RequestFocus();
            }
        }

        /// <summary>
        /// CheckViewPagerForNulls returns true when the pager or any of its three tagged lists is
        /// missing, and the pager is then rebuilt. The count subscription made here is removed in
        /// OnStop.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            if (CheckViewPagerForNulls())
            {
                SetupViewPager();
            }
            
            SubscribeToCountChange();
        }

        protected override void OnResume()
        {
            base.OnResume();
            
            // Subscribe to service state changes for send button
            try
            {
                // Subscribes to PropertyChanged directly when the service is already bound.
                // Otherwise it waits for ScanServiceConnected, whose handler subscribes later.
                // OnPause removes both, because only one was added here.
                if (App.Current.ScanService.IsBound)
                {
                    try
                    {
                        App.Current.ScanService.PropertyChanged += HandleSendingStateChanged;
                    }
                    catch { }
                }
                else
                {
                    App.Current.ScanServiceConnected += Current_ScanServiceConnected;
                }
            }
            catch { }

            try
            {
                // Exceptions from starting the service are swallowed, so a failed start does not
                // stop the rest of the resume steps.
                App.StartScanService();
            }
            catch { }

            if (viewPager != null)
            {
                if (viewPager.Adapter != null)
                {
                    // Because ScanPageAdapter.GetItemPosition returns POSITION_NONE, this call
                    // makes the pager destroy and re-instantiate every page, so each list gets a
                    // fresh ListExpeditionsAdapter.
                    viewPager.Adapter.NotifyDataSetChanged();
                }
                // Restores the page the user last chose, which OnPageSelected saved in
                // App.fileSelectionnee.
                viewPager.CurrentItem = App.fileSelectionnee;
            }

            RefreshLaFile();

            // Start or stop camera scan based on preference
            if (App.useCameraToScan)
            {
                scanCamArea.Visibility = ViewStates.Visible;
                // Camera scanning runs only while the activity is resumed; OnPause stops it again.
                StartCameraScan();
            }
            else
            {
                scanCamArea.Visibility = ViewStates.Gone;
                StopCameraScan();
            }

            // Called after start or stop so the flash icon matches the torch, which StopCameraScan
            // turns off.
            SetFlashIcon();
        }

        private void SubscribeToCountChange()
        {
            // The same handler serves all three files, so a count change in any of them refreshes
            // the page now selected, not only the page whose file changed.
            App.GetFile(FileType.Ramasse).CountChanged += ScanActivity_CountChanged;
            App.GetFile(FileType.Relais).CountChanged += ScanActivity_CountChanged;
            App.GetFile(FileType.Livraison).CountChanged += ScanActivity_CountChanged;
        }

        private void ScanActivity_CountChanged(object sender, EventArgs e)
        {
            // The event may come from any thread; RefreshLaFile moves its work onto the UI thread
            // itself.
            RefreshLaFile();
        }

        private void UnsubscribeFromCountChange()
        {
            App.GetFile(FileType.Ramasse).CountChanged -= ScanActivity_CountChanged;
            App.GetFile(FileType.Relais).CountChanged -= ScanActivity_CountChanged;
            App.GetFile(FileType.Livraison).CountChanged -= ScanActivity_CountChanged;
        }

        protected override void OnPause()
        {
            // Removing a handler that was never added is a no-op for C# events, so both removals
            // are done without knowing which path OnResume took.
            App.Current.ScanServiceConnected -= Current_ScanServiceConnected;
            if (App.Current.ScanService != null)
            {
                App.Current.ScanService.PropertyChanged -= HandleSendingStateChanged;
            }

            // Releases the camera while the activity is not in the foreground, including when
            // FullScreenScanActivity is started over it.
            StopCameraScan();

            base.OnPause();
        }

        protected override void OnStop()
        {
            UnsubscribeFromCountChange();

            base.OnStop();
        }

        protected override void OnDestroy()
        {
            if (viewPager != null)
            {
                // Detaches the activity from the pager so the pager no longer calls back into this
                // instance after it is destroyed.
                viewPager.RemoveOnPageChangeListener(this);
            }

            base.OnDestroy();
        }

        private void SetFlashIcon()
        {
            // Before the camera fragment exists the button keeps the image from the layout;
            // afterwards the image follows IsTorchOn.
            if (scanFragment != null)
            {
                if (scanFragment.IsTorchOn)
                    buttonFlash.SetImageResource(Resource.Drawable.iconno_light_color);
                else
                    buttonFlash.SetImageResource(Resource.Drawable.iconlight_color);
            }
        }

        private void ButtonFlash_Click(object sender, EventArgs e)
        {
            if (scanFragment != null)
            {
                // The icon is refreshed after the toggle so it shows the torch's new state.
                scanFragment.ToggleTorch();
            }
            SetFlashIcon();
        }

        private void ButtonFullScreen_Click(object sender, EventArgs e)
        {
            // Starting the full-screen scan pauses this activity, and OnPause stops the camera so
            // the other screen can use it.
            Intent intent = new Intent(this, typeof(FullScreenScanActivity));
            StartActivity(intent);
        }

        /// <summary>
        /// Deferred half of the service subscription made in OnResume. It runs only when the
        /// service was not yet bound at resume time.
        /// </summary>
        void Current_ScanServiceConnected(object sender, ServiceConnectedEventArgs e)
        {
            try
            {
                App.Current.ScanService.PropertyChanged += HandleSendingStateChanged;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ignores which property changed and re-reads CanSend each time. The UI work is posted to
        /// the UI thread because the notification may arrive on another thread. When sending is
        /// blocked the background is forced to etat1; when sending is allowed the background is
        /// left as RefreshButton last set it.
        /// </summary>
        void HandleSendingStateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (App.Current.ScanService.CanSend)
                {
                    buttonValidation.SetImageResource(Resource.Drawable.iconsend_color);
                    buttonValidation.Clickable = true;
                }
                else
                {
                    buttonValidation.Clickable = false;
                    buttonValidation.SetImageResource(Resource.Drawable.iconsend_color_bw);
                    buttonValidation.SetBackgroundResource(Resource.Drawable.etat1);
                }
            });
        }

        #region ZXing Camera Scan

        private void StartCameraScan()
        {
            // The fragment is created and attached only once. ExecutePendingTransactions runs the
            // Replace at once, so the fragment is attached before StartScanning is called below.
            if (scanFragment == null)
            {
                scanFragment = new ZXingScannerFragment();
                SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.scan_camera_view, scanFragment)
                    .Commit();
                SupportFragmentManager.ExecutePendingTransactions();
            }

            // Scanning is continuous, with at least 1000 ms between results, so a barcode held in
            // front of the camera is reported again at most about once per second.
            MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
            {
                DelayBetweenContinuousScans = 1000,
                AutoRotate = false
            };

            // HandleScanResult posts its UI work with RunOnUiThread, so it does not depend on
            // which thread the scanner calls back on.
            scanFragment.StartScanning(result =>
            {
                HandleScanResult(result);
            }, options);
        }

        private void StopCameraScan()
        {
            if (scanFragment != null)
            {
                // The torch is switched off before scanning stops so it is not left lit while the
                // camera is unused.
                if (scanFragment.IsTorchOn)
                {
                    scanFragment.ToggleTorch();
                }
                scanFragment.StopScanning();
            }
        }

        /// <summary>
        /// Ignores null results and empty text. Otherwise it sends the code first, then shows a
        /// toast with the text and plays a 150 ms tone, releasing the ToneGenerator after a
        /// matching 150 ms delay.
        /// </summary>
        private void HandleScanResult(ZXing.Result result)
        {
            if (result != null && !string.IsNullOrEmpty(result.Text))
            {
                App.Current.SendBarCode(result.Text);
                
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Scanné : " + result.Text, ToastLength.Short).Show();
                    
                    // Beep sound
                    Android.Media.ToneGenerator toneGen = new Android.Media.ToneGenerator(Android.Media.Stream.Music, 100);
                    toneGen.StartTone(Android.Media.Tone.CdmaPip, 150);
                    System.Threading.Tasks.Task.Delay(150).ContinueWith(t => toneGen.Release());
                });
            }
        }

        #endregion

        private void ButtonValidation_Click(object sender, EventArgs e)
        {
            // Unknown barcodes in the current file need confirmation through
            // ShowValiderFileDialog. Otherwise ValidationFileActivity opens at once with the page
            // index in "numeroFile".
            if (App.HasUnknownBarcode(App.GetFileCourante()))
            {
                ShowValiderFileDialog();
            }
            else
            {
                Intent intent = new Intent(this, typeof(ValidationFileActivity));
                intent.PutExtra("numeroFile", App.fileSelectionnee);
                StartActivity(intent);
            }
        }

        #region ViewPager listener

        public void OnPageSelected(int position)
        {
            // The pager index is the shared file selector that RefreshLaFile, the validation
            // intent and the move dialog's default choice all read.
            App.fileSelectionnee = position;
            RefreshLaFile();
        }

        public void OnPageScrollStateChanged(int state)
        {

        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {

        }

        /// <summary>
        /// Met à jour la couleur du bouton d'envoi
        /// </summary>
        public void RefreshButton()
        {
            // Hides the button when the current file is null or empty. Otherwise it starts at
            // etat3, drops to etat2 for any incomplete shipment, and sets etat1 and stops at the
            // first shipment with an empty Identifiant. For example, [complete, incomplete,
            // unknown] passes through etat3, etat2 and etat1 and ends at etat1.
            RunOnUiThread(() =>
            {
                FileDeValidation expeCourante = App.GetFileCourante();
                if (expeCourante != null && expeCourante.Count > 0)
                {
                    buttonValidation.SetBackgroundResource(Resource.Drawable.etat3);
                    for (int i = 0; i < expeCourante.Count; i++)
                    {
                        Expedition expe = expeCourante.lesExpeditions[i];
                        if (expe.Identifiant.Length <= 0)
                        {
                            buttonValidation.SetBackgroundResource(Resource.Drawable.etat1);
                            break;
                        }
                        else
                        {
                            if (!expe.IsComplete())
                            {
                                buttonValidation.SetBackgroundResource(Resource.Drawable.etat2);
                            }
                        }
                    }

                    buttonValidation.Visibility = ViewStates.Visible;
                }
                else
                {
                    buttonValidation.Visibility = ViewStates.Gone;
                }
            });
        }

        private void SetupViewPager()
        {
            // OffscreenPageLimit 2 keeps both neighbours of the current page alive. With only
            // three pages, all of them stay instantiated, so FindViewWithTag can reach any file's
            // list.
            viewPager = FindViewById<ViewPager>(Resource.Id.pager);
            viewPager.OffscreenPageLimit = 2;
            // AddToArray puts each list in the slot given by its FileType value.
            ScanPageAdapter adapter = new ScanPageAdapter(this);
            adapter.AddToArray(App.listeRamasse.lesExpeditions, (int)FileType.Ramasse);
            adapter.AddToArray(App.listeRelais.lesExpeditions, (int)FileType.Relais);
            adapter.AddToArray(App.listeLivraison.lesExpeditions, (int)FileType.Livraison);
            viewPager.Adapter = adapter;

            var onglets = FindViewById<TabLayout>(Resource.Id.onglets);
            // SetupWithViewPager takes tab labels from GetPageTitleFormatted and keeps tab
            // selection and pager position in step.
            onglets.SetupWithViewPager(viewPager);
            onglets.TabMode = TabLayout.ModeFixed;

            // Registered here and removed in OnDestroy, or in CheckViewPagerForNulls before a
            // rebuild.
            viewPager.AddOnPageChangeListener(this);
            onglets.AddOnTabSelectedListener(this);
        }

        private bool CheckViewPagerForNulls()
        {
            // A missing pager means SetupViewPager has not run, so the caller must build it.
            if (viewPager == null)
            {
                return true;
            }
            string[] arrFiles = new string[] { "Ramasse", "Relais", "Livraison" };
            foreach (string file in arrFiles)
            {
                // The tags are those set by ScanPageAdapter.InstantiateItem. If any one is
                // missing, the listener is detached and the managed reference is disposed and
                // cleared, so SetupViewPager starts from scratch.
                ListView listview = (ListView)viewPager.FindViewWithTag(file);
                if (listview == null)
                {
                    viewPager.RemoveOnPageChangeListener(this);
                    viewPager.Dispose();
                    viewPager = null;
                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Rafraichi la file actuellement selectionnée
        /// </summary>
        public void RefreshLaFile()
        {
            // The whole refresh runs on the UI thread, so CountChanged handlers and dialogs can
            // call it from anywhere.
            RunOnUiThread(() =>
            {
                string file = string.Empty;
                // Maps the page index to the tag given by InstantiateItem (0 Ramasse, 1 Relais, 2
                // Livraison). Any other index returns early, and RefreshButton is skipped too.
                switch (App.fileSelectionnee)
                {
                    case 0:
                        file = "Ramasse";
                        break;
                    case 1:
                        file = "Relais";
                        break;
                    case 2:
                        file = "Livraison";
                        break;
                    default:
                        return;
                }

                // The list may not be instantiated, for example during a pager rebuild; then only
                // the button is refreshed.
                ListView nameListView = (ListView)viewPager.FindViewWithTag(file);
                if (nameListView != null)
                {
                    ListExpeditionsAdapter adapter = (ListExpeditionsAdapter)nameListView.Adapter;
                    if (adapter != null)
                    {
                        adapter.NotifyDataSetChanged();
                    }
                }

                // RefreshButton posts to the UI thread as well; since this already runs there,
                // Activity.RunOnUiThread runs it at once.
                RefreshButton();
            });
        }

        /// <summary>
        /// Affiche la boite de dialogue pour le scan manuel d'un code-barre
        /// </summary>
        private void ShowScanManuelDialog()
        {
            // Declared before the builder so the button delegates capture the variable. They read
            // it at click time, after Create below has assigned it.
            AlertDialog dialog = null;

            LayoutInflater inflater = LayoutInflater.From(this);

            View view = inflater.Inflate(Resource.Layout.fragment_alert_input_with_title, null);

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetView(view);

            EditText userdata = view.FindViewById<EditText>(Resource.Id.edit_text);

            // Pre-fills the code of the first colis when the dialog is reached from "Modifier le
            // scan". The shared selection is then cleared so it does not pre-fill a later dialog.
            if (App.expeditionSelectionnee != null)
            {
                userdata.Text = App.expeditionSelectionnee.LesColis[0].CodeBarre;
                App.expeditionSelectionnee = null;
            }
            view.FindViewById<TextView>(Resource.Id.alert_title).Text = "Saisissez le code-barre : ";

            alert.SetCancelable(false)
                .SetPositiveButton("Valider", delegate
                {
                    // The typed text goes to SendBarCode as entered, without the delimiter
                    // splitting applied to the scanner field.
                    App.Current.SendBarCode(userdata.Text);
                    dialog.Dismiss();
                })
                .SetNegativeButton("Annuler", delegate
                {
                    dialog.Dismiss();
                });

            dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// Affiche les options
        /// </summary>
        public void ShowUnknownBarCodeOptions()
        {
            AlertDialog dialog = null;

            // The selection is taken into a local and cleared when the dialog opens. The choices
            // below work on this local, and a later tap can set a new selection without affecting
            // it.
            Expedition expe = App.expeditionSelectionnee;
            App.expeditionSelectionnee = null;

            string[] items = { "Modifier le scan", "Effacer le scan",  "Effacer tous les scans inconnus", "Actualiser tous les scans inconnus" };
            // Updated only when the user taps a choice. With no choice made, Valider falls to the
            // default case and just closes the dialog.
            int position = -1;

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetCancelable(false);
            alert.SetTitle(string.Empty);
            alert.SetSingleChoiceItems(items, -1, (c, ev) =>
            {
                position = ev.Which;
            });
            alert.SetPositiveButton("Valider", (c, ev) =>
            {
                switch (position)
                {
                    case 0:
                        // Puts the shipment back into the shared slot, because
                        // ShowScanManuelDialog reads its barcode from there to pre-fill the input.
                        App.expeditionSelectionnee = expe;
                        ShowScanManuelDialog();
                        break;

                    case 1:
                        App.DeleteExpedition(expe);
                        RefreshLaFile();
                        break;

                    case 2:
                        // Options 2 and 3 act on the whole current file rather than on the tapped
                        // shipment.
                        App.DeleteAllUnknown(App.GetFileCourante());
                        RefreshLaFile();
                        break;

                    case 3:
                        App.Current.SendAllUnknown(App.GetFileCourante());
                        RefreshLaFile();
                        break;

                    default:
                        break;
                }
                dialog.Dismiss();
            });
            alert.SetNegativeButton("Annuler", (c, ev) =>
            {
                dialog.Dismiss();
            });

            dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// Affiche les file pour déplacer une expédition
        /// </summary>
        public void ShowMoveExpeditionDialog()
        {
            // Posted to the UI thread because ScanPageAdapter's long-click handler calls this
            // method.
            RunOnUiThread(() =>
            {
                AlertDialog dialog = null;

                Expedition expe = App.expeditionSelectionnee;
                App.expeditionSelectionnee = null;

                string[] items = { "Ramasse", "Relais", "Livraison" };
                int position = -1;

                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetCancelable(false);
                alert.SetTitle("Sélection de la nouvelle file");
                // The current file is shown as the checked radio item; position changes only when
                // the user taps an item.
                alert.SetSingleChoiceItems(items, App.fileSelectionnee, (c, ev) =>
                {
                    position = ev.Which;
                });
                alert.SetPositiveButton("Valider", (c, ev) =>
                {
                    App.MoveExpedition(expe, position);
                    RefreshLaFile();
                    dialog.Dismiss();
                });
                // Opens a second confirmation dialog and closes this one at once. The
                // confirmation's Valider uses the captured position to move every shipment.
                alert.SetNeutralButton("Déplacer tout", (c, ev) =>
                {
                    AlertDialog dialogMoveAll = null;

                    AlertDialog.Builder alertMoveAll = new AlertDialog.Builder(this);
                    alertMoveAll.SetCancelable(false);
                    alertMoveAll.SetTitle("Déplacement de la file");
                    alertMoveAll.SetMessage("Êtes-vous sûr de vouloir déplacer toutes les expéditions de la file ? Cela peut prendre quelques secondes.");
                    alertMoveAll.SetPositiveButton("Valider", (c1, ev1) =>
                    {
                        App.MoveAllExpeditions(position);
                        dialogMoveAll.Dismiss();
                    });
                    alertMoveAll.SetNegativeButton("Annuler", (c2, ev2) =>
                    {
                        dialogMoveAll.Dismiss();
                    });
                    dialogMoveAll = alertMoveAll.Create();
                    dialogMoveAll.Show();

                    dialog.Dismiss();
                });
                alert.SetNegativeButton("Annuler", (c, ev) =>
                {
                    dialog.Dismiss();
                });

                dialog = alert.Create();
                dialog.Show();
            });
        }

        /// <summary>
        /// Affiche la boite de dialogue pour valider la file
        /// </summary>
        private void ShowValiderFileDialog()
        {
            // Confirmation shown only when the current file contains unknown barcodes.
            AlertDialog dialog = null;

            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetCancelable(false);
            alert.SetTitle("Codes-barres inconnus");
            alert.SetMessage("Présence de codes-barres inconnus. Voulez-vous vraiment valider ?");

            alert.SetPositiveButton("Valider", (c, ev) =>
            {
                Intent intent = new Intent(this, typeof(ValidationFileActivity));
                intent.PutExtra("numeroFile", App.fileSelectionnee);
                StartActivity(intent);
                dialog.Dismiss();
                // After ValidationFileActivity starts, this activity is finished so it leaves the
                // back stack on this path only.
                Finish();
            });
            alert.SetNegativeButton("Annuler", (c, ev) =>
            {
                dialog.Dismiss();
            });

            dialog = alert.Create();
            dialog.Show();
        }

        /// <summary>
        /// Back opens MenuActivity and does not call the base method, so this activity is not
        /// finished by the back key.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent intent = new Intent(this, typeof(MenuActivity));
            StartActivity(intent);
        }

        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.scanmenu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            int id = item.ItemId;

            // The manual-scan menu item opens the entry dialog with no pre-filled code unless a
            // selection is pending.
            if (id == Resource.Id.action_scan_manuel)
            {
                ShowScanManuelDialog();
            }

            return base.OnOptionsItemSelected(item);
        }

        #region TabLayout.IOnTabSelectedListener

        /// <summary>
        /// Re-tapping the current tab forces a redraw. A new selection is handled by
        /// OnPageSelected, since the linked pager changes page.
        /// </summary>
        public void OnTabReselected(TabLayout.Tab tab)
        {
            RefreshLaFile();
        }

        public void OnTabSelected(TabLayout.Tab tab)
        {

        }

        public void OnTabUnselected(TabLayout.Tab tab)
        {

        }

        #endregion
    }

    /// <summary>
    /// Builds the three pager pages, each a ListView filled with one file's shipments and tagged
    /// with the file name. It also turns list taps into shared selection and dialog calls on the
    /// owning ScanActivity. Every page view is its own page object.
    /// </summary>
    public class ScanPageAdapter : PagerAdapter
    {
        private Context context;
        /// <summary>
        /// Static, so all adapter instances share it. AddToArray needs a position from 0 to 2, or
        /// the array index throws.
        /// </summary>
        private static List<Expedition>[] lesFiles = new List<Expedition>[3];
        private readonly string[] titles = { "Ramasse", "Relais", "Livraison" };

        public ScanPageAdapter(Context context)
        {
            this.context = context;
        }

        public override int Count
        {
            get
            {
                // Three pages, one for each title.
                return titles.Length;
            }
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            // InstantiateItem returns the inflated view itself as the page object, so identity
            // comparison is enough.
            return view == obj;
        }

        public override int GetItemPosition(Java.Lang.Object @object)
        {
            // POSITION_NONE marks every page as changed, so each NotifyDataSetChanged on the pager
            // destroys and rebuilds all pages.
            return POSITION_NONE;
        }

        public void AddToArray(List<Expedition> list, int position)
        {
            // Overwrites the slot, so calling it again for the same position replaces the earlier
            // list.
            lesFiles[position] = list;
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            // The context passed to the constructor must be an AppCompatActivity; each list
            // adapter takes it cast to that type.
            LayoutInflater inflater = LayoutInflater.From(context);
            View view = inflater.Inflate(Resource.Layout.fragment_scan, null);
            // Get the listview element in the fragment_scan
            ListView listView = view.FindViewById<ListView>(Resource.Id.scanFragment_listView);
            // Filling the adapter for the listview
            switch (position)
            {
                // Each list's tag is its file name, which RefreshLaFile and CheckViewPagerForNulls
                // use to find the list again.
                case (int)FileType.Ramasse:
                    listView.Tag = "Ramasse";
                    listView.Adapter = new ListExpeditionsAdapter((AppCompatActivity)context, App.listeRamasse.lesExpeditions);
                    break;
                case (int)FileType.Relais:
                    listView.Tag = "Relais";
                    listView.Adapter = new ListExpeditionsAdapter((AppCompatActivity)context, App.listeRelais.lesExpeditions);
                    break;
                case (int)FileType.Livraison:
                    listView.Tag = "Livraison";
                    listView.Adapter = new ListExpeditionsAdapter((AppCompatActivity)context, App.listeLivraison.lesExpeditions);
                    break;
                default:
                    // Positions outside the three file types produce no page.
                    return null;
            }

            listView.ItemClick += ListView_ItemClick;
            listView.ItemLongClick += ListView_ItemLongClick;

            ((ViewPager)container).AddView(view);
            return view;
        }

        /// <summary>
        /// Indexes into App.GetFileCourante(), not the list that raised the event, so it relies on
        /// the selected file being the visible page. If the index is past the end, for example when
        /// the list shrank before the tap, the page is refreshed and nothing else happens.
        /// </summary>
        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            FileDeValidation file = App.GetFileCourante();
            int index = e.Position;
            if (index >= 0 && file != null)
            {
                try
                {
                    App.expeditionSelectionnee = file.lesExpeditions[index];
                }
                catch (Exception)
                {
                    ((ScanActivity)context).RefreshLaFile();
                    return;
                }
                // A shipment with an Identifiant opens its detail screen through the shared
                // selection. An unknown one has its first colis barcode sent again, and the
                // selection is cleared at once.
                if (App.expeditionSelectionnee.Identifiant.Length > 0)
                {
                    Intent intent = new Intent(context, typeof(ExpeditionDetailActivity));
                    context.StartActivity(intent);
                }
                else
                {
                    App.Current.SendBarCode(App.expeditionSelectionnee.LesColis[0].CodeBarre);
                    App.expeditionSelectionnee = null;
                }
            }
        }

        /// <summary>
        /// Same lookup and bounds handling as the item click. Known shipments get the move dialog
        /// and unknown ones get the options dialog, and both dialogs read and clear the shared
        /// selection.
        /// </summary>
        private void ListView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            FileDeValidation file = App.GetFileCourante();
            int index = e.Position;
            if (index >= 0 && file != null)
            {
                try
                {
                    App.expeditionSelectionnee = file.lesExpeditions[index];
                }
                catch (Exception)
                {
                    ((ScanActivity)context).RefreshLaFile();
                    return;
                }
                if (App.expeditionSelectionnee.Identifiant.Length > 0)
                {
                    ((ScanActivity)context).ShowMoveExpeditionDialog();
                }
                else
                {
                    ((ScanActivity)context).ShowUnknownBarCodeOptions();
                }
            }
        }

        /// <summary>
        /// Removes the page view that InstantiateItem added to the pager.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object view)
        {
            ((ViewPager)container).RemoveView(view as View);
        }

        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            // TabLayout.SetupWithViewPager uses these strings as the tab labels.
            return new Java.Lang.String(titles[position]);
        }
    }

    /// <summary>
    /// Carries no data, so a handler learns only that the event was raised.
    /// </summary>
    public class BarCodeScannedEventArgs : EventArgs
    {
        public BarCodeScannedEventArgs()
        {

        }
    }

    /// <summary>
    /// Holds the string given to the constructor in Data, which can be set only inside this class;
    /// the string is stored as passed and not parsed here.
    /// </summary>
    public class CmrReceivedEventArgs : EventArgs
    {
        public string Data { get; private set; }
        public CmrReceivedEventArgs(string json)
        {
            this.Data = json;
        }
    }
}
