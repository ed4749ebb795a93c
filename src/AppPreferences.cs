using Xamarin.Essentials;

namespace AlneZa
{
    /// <summary>
    /// Wraps persisted settings. Missing keys return the defaults below. ConnexionActivity
    /// overwrites the image and GPS limits from the server on each successful login.
    /// </summary>
    public static class AppPreferences
    {
        /// <summary>
        /// Jeton de connexion
        /// </summary>
        public static string Token
        {
            get => Preferences.Get("Token", string.Empty);
            set => Preferences.Set("Token", value);
        }

        /// <summary>
        /// Utilisateur
        /// </summary>
        public static string Login
        {
            get => Preferences.Get("Login", string.Empty);
            set => Preferences.Set("Login", value);
        }

        /// <summary>
        /// Mot de passe
        /// </summary>
        public static string Password
        {
            get
            {
                // A password still held in plain Preferences is moved into SecureStorage and
                // deleted from Preferences on first read. After that, reads come only from
                // SecureStorage.
                string stored = Preferences.Get("Password", null);
                if (stored != null)
                {
                    SecureStorage.SetAsync("Password", stored).GetAwaiter().GetResult();
                    Preferences.Remove("Password");
                    return stored;
                }
                // A missing SecureStorage entry yields an empty string, matching the other string
                // settings.
                return SecureStorage.GetAsync("Password").GetAwaiter().GetResult() ?? string.Empty;
            }
            // Null is stored as an empty string.
            set => SecureStorage.SetAsync("Password", value ?? string.Empty).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Distance max tolérée entre deux points GPS
        /// </summary>
        public static int GPSMax
        {
            get => Preferences.Get("GPS_MAX", 500);
            set => Preferences.Set("GPS_MAX", value);
        }

        /// <summary>
        /// Durée en secondes entre deux tentatives de relevé de position GPS
        /// </summary>
        public static int GPSDelay
        {
            get => Preferences.Get("GPS_DELAY", 180);
            set => Preferences.Set("GPS_DELAY", value);
        }

        /// <summary>
        /// Hauteur max (en pixels) des images JPEG
        /// </summary>
        public static int ImgMaxHeight
        {
            get => Preferences.Get("IMG_MAX_H", 1024);
            set => Preferences.Set("IMG_MAX_H", value);
        }

        /// <summary>
        /// Largeur max (en pixels) des images JPEG
        /// </summary>
        public static int ImgMaxWidth
        {
            get => Preferences.Get("IMG_MAX_W", 1024);
            set => Preferences.Set("IMG_MAX_W", value);
        }

        public static string LastBtMacAddress
        {
            get => Preferences.Get("LAST_BT_MAC", string.Empty);
            set => Preferences.Set("LAST_BT_MAC", value);
        }
        /// <summary>
        /// Caractère de fin de lecture d'un code-barre. C'est un caractère de retour de chariot ou de retour de chariot+nouvelle ligne, ou un caractère spécifié
        /// par l'utilisateur (notamment avec les " - dump" d'un RFID).
        /// </summary>
        public static string BarCodeEndChar
        {
            // Defaults to the first translated choice, so BarcodeEndDialog selects spinner index 0
            // until another value is saved.
            get => Preferences.Get("BC_END_CHAR", Utils.BarcodeDelimiter.TRANSLATED_CHOICES[0]);
            set => Preferences.Set("BC_END_CHAR", value);
        }
    }
}
