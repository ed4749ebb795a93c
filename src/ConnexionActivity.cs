/*
 * Login screen. It pre-fills the stored login and password, requires the terms checkbox and both
 * fields, and posts the credentials as JSON. A successful reply stores the token and server
 * settings (image size limits and GPS delay and distance) in AppPreferences before MenuActivity
 * opens. A click validates the form, then ConnexionAsync runs on a background task: it disables
 * the button, posts the request if the device is online, parses the reply with
 * AnalyseConnexionJSon, shows a server message or opens the menu, and finally re-enables the
 * button. Every change to the UI from that task goes through RunOnUiThread.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Text.Method;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;

namespace AlneZa
{
    [Activity(Label = "Connexion", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
        Theme = "@style/AppTheme", NoHistory = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ConnexionActivity : MasterActivity
    {
        private TextView textViewCGU;
        private TextView textViewVersion;
        private EditText editTextLogin;
        private EditText editTextMdp;
        private CheckBox checkBoxCGU;
        private Button buttonConnexion;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.connexion);

            editTextLogin = FindViewById<EditText>(Resource.Id.editText_Login);
            editTextMdp = FindViewById<EditText>(Resource.Id.editText_Mdp);
            checkBoxCGU = FindViewById<CheckBox>(Resource.Id.checkBox_CGU);
            textViewCGU = FindViewById<TextView>(Resource.Id.textView_CGU);
            textViewVersion = FindViewById<TextView>(Resource.Id.textView_version);

            textViewVersion.Text = "Version 2.1.0.0 du 28/05/2021";

            string s = "En vous connectant, vous acceptez les <a href=\"http://mobile.example/mentionslegales.php\">conditions générales d'utilisation</a>";
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
            {
                // From API 24 the flag-taking FromHtml overload is used; older versions use the
                // single-argument form. LinkMovementMethod makes the embedded terms link tappable.
                textViewCGU.TextFormatted = Android.Text.Html.FromHtml(s, Android.Text.FromHtmlOptions.ModeCompact | Android.Text.FromHtmlOptions.ModeLegacy);
            }
            else
            {
                textViewCGU.TextFormatted = Android.Text.Html.FromHtml(s);
            }
            textViewCGU.MovementMethod = LinkMovementMethod.Instance;

            buttonConnexion = FindViewById<Button>(Resource.Id.button_Connect);
            buttonConnexion.Click += ButtonConnexion_Click;
        }

        protected override void OnResume()
        {
            base.OnResume();

            editTextLogin.Text = AppPreferences.Login;
            // The Password getter reads SecureStorage. It also moves any value still held in plain
            // preferences into SecureStorage and removes it from preferences.
            editTextMdp.Text = AppPreferences.Password;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.options_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            int id = item.ItemId;
            if (id == Resource.Id.action_quitter)
            {
                // Closes every activity of the task and then ends the process.
                FinishAffinity();
                Java.Lang.JavaSystem.Exit(0);
            }
            return base.OnOptionsItemSelected(item);
        }

        private void ButtonConnexion_Click(object sender, System.EventArgs e)
        {
            // Counts failed checks. Only the missing terms acceptance shows a message; an empty
            // login or password just blocks the attempt silently.
            int nbErreurs = 0;
            if (!checkBoxCGU.Checked)
            {
                nbErreurs++;
                DisplayToast("Veuillez accepter les conditions d'utilisation pour continuer", ToastLength.Long);
            }
            if (editTextLogin.Text.Length == 0)
            {
                nbErreurs++;
            }
            if (editTextMdp.Text.Length == 0)
            {
                nbErreurs++;
            }
            if (nbErreurs == 0)
            {
                // Runs the request off the UI thread so the network call does not block the
                // screen.
                Task.Run(async () => await ConnexionAsync());
            }
        }

        private async Task ConnexionAsync()
        {
            // The button is made unclickable and turned red for the whole request, which prevents
            // a second submission; EnableConnexion undoes this at the end.
            DisableConnexion();

            string login = editTextLogin.Text;
            string password = editTextMdp.Text;

            string retour = string.Empty;

            string url = "https://mobile.example/test001.php";
            JsonConnect obj = new JsonConnect
            {
                login = login,
                password = password,
                version = "2.1.0.0"
            };

            string json = JsonConvert.SerializeObject(obj);

            // When offline, or when the post throws, retour stays empty and the reply is not
            // analysed. The user only sees the toast and the re-enabled button.
            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage result = await App.clientHttp.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                    retour = await result.Content.ReadAsStringAsync();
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
                string message = string.Empty;
                // Login and password are saved only when parsing succeeds and a non-empty token
                // was stored. A non-empty server message is shown first, and its OK button opens
                // the menu; otherwise the menu opens directly.
                if (AnalyseConnexionJSon(retour, out message))
                {
                    if (AppPreferences.Token.Length > 0)
                    {
                        AppPreferences.Login = login;
                        AppPreferences.Password = password;
                        if (!string.IsNullOrEmpty(message))
                        {
                            ShowMessageDialog(message, true);
                        }
                        else
                        {
                            Intent intent = new Intent(this, typeof(MenuActivity));
                            StartActivity(intent);
                        }
                    }
                }
            }
            EnableConnexion();
        }

        private void EnableConnexion()
        {
            RunOnUiThread(() =>
            {
                if (buttonConnexion != null)
                {
                    buttonConnexion.Clickable = true;
                    buttonConnexion.SetBackgroundResource(Resource.Drawable.btnVerteSelector);
                }
            });
        }
        private void DisableConnexion()
        {
            RunOnUiThread(() =>
            {
                if (buttonConnexion != null)
                {
                    buttonConnexion.Clickable = false;
                    buttonConnexion.SetBackgroundResource(Resource.Drawable.btnRougeSelector);
                }
            });
        }

        private bool AnalyseConnexionJSon(string json, out string message)
        {
            message = string.Empty;
            string erreurs;
            // CleanJSon returns the text to parse and reports problems through erreurs. Any
            // reported problem wins over the parsed reply: a toast is shown and false is returned.
            json = App.CleanJSon(json, out erreurs);
            JsonReponseConnexion reponse = JsonConvert.DeserializeObject<JsonReponseConnexion>(json);
            if (erreurs.Length > 0)
            {
                DisplayToast(erreurs, ToastLength.Long);
            }
            else if (reponse != null)
            {
                message = reponse.message;
                // An empty error field means success: the token, image limits and GPS settings are
                // all written to preferences before returning true. A non-empty error opens the
                // error dialog and returns false, as does a null reply.
                if (reponse.error.Length == 0)
                {
                    AppPreferences.Token = reponse.token;

                    AppPreferences.ImgMaxWidth = reponse.configuration.image.max_width;
                    AppPreferences.ImgMaxHeight = reponse.configuration.image.max_height;

                    AppPreferences.GPSDelay = reponse.configuration.gps.delay;
                    AppPreferences.GPSMax = reponse.configuration.gps.max;

                    return true;
                }
                else
                {
                    ShowErrorDialog(reponse.error, message);
                }
            }
            return false;
        }

        /// <summary>
        /// canConnect decides whether OK goes on to MenuActivity. Any exception from Show is
        /// swallowed, so the dialog simply does not appear.
        /// </summary>
        private void ShowMessageDialog(string message, bool canConnect)
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle("Message");
                alert.SetCancelable(false);
                alert.SetMessage(message);

                alert.SetPositiveButton("OK", (c, ev) =>
                {
                    if (canConnect)
                    {
                        Intent intent = new Intent(this, typeof(MenuActivity));
                        StartActivity(intent);
                    }

                    alert.Dispose();
                });
                try
                {
                    alert.Show();
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// After OK, a server message that came with the error is still shown, with canConnect
        /// false so no navigation happens.
        /// </summary>
        private void ShowErrorDialog(string err, string message)
        {
            RunOnUiThread(() =>
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle("Erreur");
                alert.SetCancelable(false);
                alert.SetMessage(err);

                alert.SetPositiveButton("J'ai compris", (c, ev) =>
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        ShowMessageDialog(message, false);
                    }

                    alert.Dispose();
                });
                alert.Show();
            });
        }
    }
}
