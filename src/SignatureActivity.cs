/*
 * Lets the user draw a signature, saves it as a PNG under App.photoPath and returns the file path
 * to the calling activity. Validating sets Ok with the "signature" extra, or shows an error toast
 * and sets Canceled. Either way the activity finishes, and Back also reports Canceled.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Content.PM;
using Android.Graphics;
using Android.Views;

namespace AlneZa
{
    /// <summary>
    /// NoHistory keeps the screen off the back stack once left; the listed configuration changes
    /// are handled without recreating the activity.
    /// </summary>
    [Activity(Label = "Signature", Theme = "@style/AppTheme", NoHistory = true, ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SignatureActivity : MasterActivity
    {
        Button buttonValider;
        Xamarin.Controls.SignaturePadView signatureView;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            SetContentView(Resource.Layout.signary);

            signatureView = FindViewById<Xamarin.Controls.SignaturePadView>(Resource.Id.signaturePadView);
            // Caption, clear label and line are black, matching the black-on-white export used
            // when saving.
            signatureView.Caption.Text = "Veuillez signer au dessus de la ligne.";
            signatureView.Caption.SetTextColor(Color.Black);
            signatureView.ClearLabel.Text = "Effacer";
            signatureView.ClearLabel.SetTextColor(Color.Black);
            signatureView.SignatureLineColor = Color.Black;

            buttonValider = FindViewById<Button>(Resource.Id.buttonValiderSignature);
            buttonValider.Click += ButtonValider_Click;

        }

        void ButtonValider_Click(object sender, EventArgs e)
        {
            SaveSignatureAsync();
        }
        
        /// <summary>
        /// err doubles as the failure flag: any non-empty text means a step failed and skips the
        /// later ones. A GUID in the file name gives each save its own file. The image is copied to
        /// disk before the result is set, and Finish runs only after that await, so the caller
        /// receives the path of a fully written file.
        /// </summary>
        private async void SaveSignatureAsync()
        {
            String folder = App.photoPath;
            string err = String.Empty;

            //create directory if it does not exist
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception error)
                {
                    err = error.ToString();
                }
            }

            if (signatureView != null && err.Length <= 0)
            {
                String filename = "signature_" + Guid.NewGuid().ToString() + ".png";
                String file = System.IO.Path.Combine(folder, filename);
                try
                {
                    using (Stream bitmap = await signatureView.GetImageStreamAsync(Xamarin.Controls.SignatureImageFormat.Png, Color.Black, Color.White))
                    {
                        using (FileStream dest = System.IO.File.OpenWrite(file))
                        {
                            await bitmap.CopyToAsync(dest);
                        }
                    }
                }
                catch (Exception ex)
                {
                    err = ex.ToString();
                }


                if (err.Length <= 0)
                {
                    Intent returnIntent = new Intent();

                    returnIntent.PutExtra("signature", file);
                    SetResult(Result.Ok, returnIntent);
                }
                else
                {
                    DisplayToast("Erreur d'enregistrement de la signature", ToastLength.Long);
                    Intent returnIntent = new Intent();
                    SetResult(Result.Canceled, returnIntent);
                }
            }
            else
            {
                DisplayToast("Erreur d'enregistrement de la signature", ToastLength.Long);
                Intent returnIntent = new Intent();
                SetResult(Result.Canceled, returnIntent);
            }

            Finish();

        }

        /// <summary>
        /// Sets Canceled with an empty intent before the base call finishes the activity.
        /// </summary>
        public override void OnBackPressed()
        {
            Intent returnIntent = new Intent();
            SetResult(Result.Canceled, returnIntent);

            base.OnBackPressed();
        }
    }
}
