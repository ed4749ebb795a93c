/*
 * Runs a full-screen camera barcode scanner that keeps the screen on. The first OnResume creates a
 * ZXing scanner fragment, places it in the cameraPreview container and starts it. OnPause switches
 * the torch off and stops the scan, and the next OnResume restarts the same fragment. Each decoded
 * text goes to App.Current.SendBarCode and is confirmed with a toast and a short tone on the UI
 * thread. The flash button toggles the torch and swaps its icon, while back and the full-screen
 * button both open ScanActivity.
 */
using System;
using AndroidX.AppCompat.App;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Media;
using ZXing.Mobile;

namespace AlneZa
{
    /// <summary>
    /// NoHistory keeps this activity off the back stack once the user leaves it, so pressing back
    /// from ScanActivity does not return here.
    /// </summary>
    [Activity(Label = "Fullscreen scan", Theme = "@style/AppTheme.NoActionBar", NoHistory = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class FullScreenScanActivity : MasterActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            RequestWindowFeature(Android.Views.WindowFeatures.NoTitle);
            Window.AddFlags(Android.Views.WindowManagerFlags.Fullscreen);
            Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
            RequestedOrientation = Android.Content.PM.ScreenOrientation.Sensor;

            // Set our view from the "main" layout resource and the chosen theme
            SetContentView(Resource.Layout.activity_scan_full);

            buttonFlash = FindViewById<ImageButton>(Resource.Id.buttonFlash);
            buttonFlash.Click += ButtonFlash_Click;

            buttonFullScreen = FindViewById<ImageButton>(Resource.Id.buttonFullScreen);
            buttonFullScreen.Click += ButtonFullScreen_Click;
        }

        protected override void OnResume() {
            base.OnResume();
            StartCameraScan();
            // SetFlashIcon runs after StartCameraScan, so the fragment exists and the icon matches
            // the torch state.
            SetFlashIcon();
        }

        protected override void OnPause() {
            // The scan stops before base.OnPause, and the torch is switched off first so the light
            // does not stay on while the activity is hidden.
            StopCameraScan();
            base.OnPause();
        }

        private void ButtonFullScreen_Click(object sender, EventArgs e) {
            OnBackPressed();
        }

        /// <summary>
        /// Toggles the torch and then reads the new state back for the icon. Before the first
        /// OnResume there is no fragment, and a click changes nothing.
        /// </summary>
        private void ButtonFlash_Click(object sender, EventArgs e) {
            if (scanFragment != null) {
                scanFragment.ToggleTorch();
            }
            SetFlashIcon();
        }

        #region couchecamerascan
        private ZXingScannerFragment scanFragment;
        private ImageButton buttonFlash;
        private ImageButton buttonFullScreen;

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
                DelayBetweenContinuousScans = 1000,
                AutoRotate = true
            };

            // While scanning continues, results come at most every 1000 ms. HandleScanResult posts
            // its UI work with RunOnUiThread, so this callback does not touch views itself.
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
            // A null result or an empty text is dropped, with no send, toast or tone.
            if (result != null && !string.IsNullOrEmpty(result.Text)) {
                // Envoi vers le serveur ou traitement
                App.Current.SendBarCode(result.Text);
                RunOnUiThread(() => {
                    // Affiche un toast sur l'UI
                    Toast.MakeText(this, $"Scanné : {result.Text}", ToastLength.Short).Show();
                    // Volume 100 is the top of the 0 to 100 range, and 150 is the tone length in
                    // ms; the generator is released once the tone is over.
                    ToneGenerator tone = new ToneGenerator(Stream.Music, 100);
                    tone.StartTone(Tone.CdmaAlertCallGuard, 150);
                    System.Threading.Tasks.Task.Delay(150).ContinueWith(t => tone.Release());
                });
            }
        }


        #endregion

        /// <summary>
        /// The icon shows what the next tap will do: with the torch on it shows the flash-off
        /// image. Without a fragment the icon is left unchanged.
        /// </summary>
        private void SetFlashIcon() {
            if (scanFragment != null) {
                if (scanFragment.IsTorchOn) {
                    buttonFlash.SetImageResource(Resource.Drawable.btnFlashOffScan);
                } else {
                    buttonFlash.SetImageResource(Resource.Drawable.btnFlashOnScan);
                }
            }
        }

        /// <summary>
        /// Replaces the default back behavior: base is not called, and ScanActivity is started
        /// instead.
        /// </summary>
        public override void OnBackPressed() {
            Intent intent = new Intent(this, typeof(ScanActivity));
            StartActivity(intent);
        }
    }
}
