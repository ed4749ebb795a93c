/*
 * Application-wide singleton for a shipment-scanning Android app. It holds three in-memory
 * validation queues, numbered 0, 1 and 2 and selected through fileSelectionnee, and saves each
 * queue to its own tagged text file under internalPath. Server JSON for a scanned barcode goes
 * into AddBarCode, which updates the current queue and saves it; barcodes the server does not
 * recognise are kept as expeditions with an empty Identifiant and can be resubmitted through the
 * scan service. GPS fixes reach NouveauPointAsync, which throttles them and posts them to the
 * server; a point that fails to send is buffered in positions.txt and sent later in one batch. The
 * class also starts, binds and stops the scan and location services and re-raises their connection
 * events, holds one Bluetooth RFCOMM socket, logs unhandled exceptions to fatalerror.txt and turns
 * photos into downsized Base64 images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Java.Util;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Net;
using AlneZa.Utils;

namespace AlneZa
{

    public class App
    {
        //
        // Constantes
        //

        public const string VERSION_NUMBER = "2.1.0.0";
        public const string VERSION_DATE = "28/05/2021";

        //
        // Nouvelle version 2.1.0
        //

        public static string internalPath = string.Empty;
        /// <summary>
        /// The constructor fills both paths. internalPath is the app's Personal folder, which holds
        /// fatalerror.txt, positions.txt and the three queue files. photoPath is a TrackNTrace
        /// subfolder of the app's external Pictures directory, and DeletePhotoDir removes it as a
        /// whole.
        /// </summary>
        public static string photoPath = string.Empty;

        /// <summary>
        /// One HttpClient is shared by every location POST, so sends reuse the same client instead
        /// of creating one per request.
        /// </summary>
        public static readonly HttpClient clientHttp = new HttpClient();
        public const string URL_SERVEUR = "https://api.parcels.example";

        //
        // User interface
        //

        public static bool useCameraToScan = false;

        //
        // Processing Image
        //

        public static Bitmap bitmap = null;

        // Singleton

        static App()
        {
            // The static constructor builds the single instance the first time App is touched,
            // which runs the protected constructor below. The first access to App therefore also
            // resolves the storage paths through Application.Context.
            Current = new App();
        }

        /// <summary>
        /// Both connections are created once with a null argument and reused by every Start and
        /// Stop call. Their Binder stays null until the bind completes, and the ScanService and
        /// LocationService properties throw until then.
        /// </summary>
        protected static LocationServiceConnection locationServiceConnection;
        /// <summary>
        /// Time of the last fix that passed the GPSDelay throttle. It starts at default(DateTime)
        /// and changes only when NouveauPointAsync accepts a fix.
        /// </summary>
        private static DateTime lastLoc = default;

        protected static ScanServiceConnection scanServiceConnection;

        /// <summary>
        /// Initialised with empty delegates so the constructor's lambdas can call Invoke without a
        /// null check, even when no activity has subscribed.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> ScanServiceConnected = delegate { };
        public event EventHandler<ServiceConnectedEventArgs> LocationServiceConnected = delegate { };
        public event EventHandler<EventArgs> TokenExpired = delegate { };

        protected App()
        {
            // Registered first, so failures later in construction or anywhere else in the app
            // domain still reach fatalerror.txt.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            internalPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            photoPath = System.IO.Path.Combine(Application.Context.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures).AbsolutePath, "TrackNTrace");

            // GPS Service init
            locationServiceConnection = new LocationServiceConnection(null);
            // Each connection object raises its own event. These lambdas re-raise it from the
            // singleton, so activities only need to subscribe on App.Current.
            locationServiceConnection.ServiceConnected += (object sender, ServiceConnectedEventArgs e) =>
            {
                // Notify Activities that service connection changed
                LocationServiceConnected.Invoke(this, e);
            };

            // Comm Service init
            scanServiceConnection = new ScanServiceConnection(null);
            scanServiceConnection.ServiceConnected += (object sender, ServiceConnectedEventArgs e) =>
            {
                // Notify Activities that service connection changed
                ScanServiceConnected.Invoke(this, e);
            };
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var androidVersion = Android.OS.Build.VERSION.Release;
            var model = GetPhoneModel();

            // ExceptionObject is typed as object, so the 'as' cast can yield null. Wrapping it
            // always gives a non-null exception whose ToString includes the inner exception when
            // one is present.
            var exception = new Exception("CurrentDomainOnUnhandledException", e.ExceptionObject as Exception);
            LogUnhandledException(androidVersion, model, exception.ToString());
        }

        private static void LogUnhandledException(string androidVersion, string model, string exception)
        {
            var errorFile = System.IO.Path.Combine(internalPath, "fatalerror.txt");

            // Each crash appends one record with three tagged sections: OS release, device model
            // and the full exception text.
            var errorMessage =
                "<_VER>" + androidVersion + "</_VER>\n" +
                "<_MDL>" + model + "</_MDL>\n" +
                "<_EXC>" + exception + "</_EXC>";

            // Write failures are swallowed so the crash handler itself never throws.
            try
            {
                System.IO.File.AppendAllText(errorFile, errorMessage, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private static string GetPhoneModel()
        {
            var manufacturer = Android.OS.Build.Manufacturer;
            var phoneModel = Android.OS.Build.Model;

            // Avoids printing the manufacturer twice. With manufacturer "Maker", a model "Maker Z"
            // is returned unchanged, while a model "Z" becomes "Maker Z".
            if (phoneModel.StartsWith(manufacturer))
            {
                return phoneModel;
            }

            return manufacturer + " " + phoneModel;
        }

        // Singleton

        public static App Current { get; }

        //
        // Service Comm
        //

        public ScanService ScanService
        {
            get
            {
                // Reading this property before the bind completes throws. SendBarCode lets that
                // exception propagate, while StopScanService catches it.
                if (scanServiceConnection.Binder == null)
                {
                    throw new System.Exception("Service not bound yet");
                }

                return scanServiceConnection.Binder.Service;
            }
        }

        public static void StartScanService()
        {
            // Runs off the calling thread. On Android 8 (API 26) and later the service is started
            // through StartForegroundService, and on older versions through StartService. It is
            // then bound with AutoCreate, and the connection's ServiceConnected, re-raised as
            // ScanServiceConnected, signals when ScanService can be read.
            Task.Run(() =>
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O) // Android 8 or later
                {
                    Application.Context.StartForegroundService(new Android.Content.Intent(Application.Context, typeof(ScanService)));
                }
                else
                {
                    Application.Context.StartService(new Android.Content.Intent(Application.Context, typeof(ScanService)));
                }

                Intent serviceToStart = new Intent(Application.Context, typeof(ScanService));
                Application.Context.BindService(serviceToStart, scanServiceConnection, Bind.AutoCreate);
            });
        }

        public static void StopScanService()
        {
            // Each shutdown step has its own try block, so a failure does not skip the later
            // steps; for example, the property throws when the service was never bound. The order
            // is unbind, then leave the foreground and remove the notification, then stop.
            if (scanServiceConnection != null)
            {
                try
                {
                    Application.Context.UnbindService(scanServiceConnection);
                }
                catch (Exception) { }
            }

            try
            {
                Current.ScanService.StopForeground(true);
            }
            catch (Exception) { }

            try
            {
                Current.ScanService.StopSelf();
            }
            catch (Exception) { }
        }

        //
        // Service GPS
        //

        public LocationService LocationService
        {
            get
            {
                if (locationServiceConnection.Binder == null)
                {
                    throw new System.Exception("Service not bound yet");
                }

                return locationServiceConnection.Binder.Service;
            }
        }

        public static void StartLocationService()
        {
            // Same start-then-bind sequence as StartScanService, for LocationService;
            // LocationServiceConnected fires once the bind completes.
            Task.Run(() =>
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O) // Android 8 or later
                {
                    Application.Context.StartForegroundService(new Android.Content.Intent(Application.Context, typeof(LocationService)));
                }
                else
                {
                    Application.Context.StartService(new Android.Content.Intent(Application.Context, typeof(LocationService)));
                }

                Intent serviceToStart = new Intent(Application.Context, typeof(LocationService));
                Application.Context.BindService(serviceToStart, locationServiceConnection, Bind.AutoCreate);
            });
        }

        public static void StopLocationService()
        {
            // Mirrors StopScanService: unbind, then StopForeground(true) and StopSelf through the
            // LocationService property, each failure swallowed on its own.
            if (locationServiceConnection != null)
            {
                try
                {
                    Application.Context.UnbindService(locationServiceConnection);
                }
                catch (Exception)
                { }
            }

            try
            {
                Current.LocationService.StopForeground(true);
            }
            catch (Exception) { }

            try
            {
                Current.LocationService.StopSelf();
            }
            catch (Exception) { }
        }

        //
        // GPS
        //

        public static async void NouveauPointAsync(Location location)
        {
            var aD = DateTime.Now;
            // Throttle: a fix is dropped when its gap from lastLoc, as computed by
            // DureeXML.EcartSecondes, is below AppPreferences.GPSDelay. lastLoc is updated before
            // the network send, so a fix that then fails to send still resets the throttle.
            var ecart = DureeXML.EcartSecondes(aD,lastLoc);

            if(ecart < AppPreferences.GPSDelay) { return; }

            lastLoc = aD;

            // The timestamp is kept as the numeric value from DateXML.JourNumerique;
            // GenererJsonLoc turns it back into a date with DateFromDouble.
            var D = DateXML.JourNumerique(aD);

            PointXML P = new PointXML(D, location.Longitude, location.Latitude);

            // The backlog is sent only after this live send succeeds, and positions.txt is deleted
            // only when that batch also succeeds, so buffered points survive any failed attempt.
            // When the live send fails, this point is buffered instead.
            var sended = await SendPointAsync(P);

            if(sended)
            {
                var sendedStored = await SendSavedPointsAsync();

                if(sendedStored) 
                {
                    var pointFile = System.IO.Path.Combine(internalPath, "positions.txt");

                    if (System.IO.File.Exists(pointFile))
                    {
                        try
                        {
                            System.IO.File.Delete(pointFile);
                        }
                        catch (Exception) { }
                    }
                }
            }
            else
            {
                SavePoint(P);
            }
        }

        /// <summary>
        /// Returns true when there is no backlog file, so the caller's delete step does nothing
        /// harmful then. Otherwise each Z record is parsed back into X as longitude, Y as latitude
        /// and T as the date, and all of them go out in a single POST whose success is the result.
        /// </summary>
        private static async Task<bool> SendSavedPointsAsync()
        {
            var pointFile = System.IO.Path.Combine(internalPath, "positions.txt");

            List<string> liste = null;

            if (System.IO.File.Exists(pointFile))
            {
                var objets = string.Empty;

                try
                {
                    objets = System.IO.File.ReadAllText(pointFile);
                }
                catch { }

                liste = StringXML.AnalyseObjets(objets, "Z");
            }

            if (liste == null) { return true; }

            JsonLocations json = new JsonLocations();

            for (int i = 0; i < liste.Count; i++)
            {
                var point = liste[i];

                PointXML P = new PointXML()
                {
                    longitude = StringXML.InnerText(point, "X").DoubleValFR(),
                    latitude = StringXML.InnerText(point, "Y").DoubleValFR(),
                    date = StringXML.InnerText(point, "T").DoubleValFR(),
                };

                json.data.Add(GenererJsonLoc(P));
            }

            string s = JsonConvert.SerializeObject(json);

            var sendOk = await SendLocationsAsync(s);

            return sendOk;
        }

        private static async Task<bool> SendPointAsync(PointXML P)
        {
            // Skips the network when IsOnline finds no cellular, Wi-Fi or Ethernet transport, and
            // returns false so NouveauPointAsync buffers the point.
            if (IsOnline(Application.Context))
            {
                JsonLocations json = new JsonLocations();

                json.data.Add(GenererJsonLoc(P));

                string s = JsonConvert.SerializeObject(json);

                var sendOk = await SendLocationsAsync(s);

                return sendOk;
            }

            return false;
        }

        private static async Task<bool> SendLocationsAsync(string json)
        {
            string url = URL_SERVEUR + "/gpsin2.php";

            // The account token travels as a query parameter. The result is true only when the
            // POST completes, the body is non-empty, it deserializes to a non-null JsonRetour and
            // that object's error string is empty. Transport exceptions, an empty body, JSON that
            // cannot be parsed or a reported error all give false.
            url += "?token=" + AppPreferences.Token;

            // Client HTTP

            string rep;

            try
            {
                var res = await clientHttp.PostAsync(url, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                rep = await res.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                return false;
            }

            if (rep.Length > 0)
            {
                // Exploitation réponse Json

                try
                {
                    JsonRetour rRetour = JsonConvert.DeserializeObject<JsonRetour>(rep);

                    if (rRetour != null)
                    {
                        if (rRetour.error.Length > 0)
                        {
                            return false;
                        }

                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Coordinates are formatted by FormatAbsoluDecimales(6) and any comma is replaced by a
        /// dot, so the server always gets a dot decimal separator. The "zzz" offset puts a value
        /// such as +02:00 at the end of a 25-character string; index 22 is its colon, so
        /// Remove(22,1) turns it into +0200.
        /// </summary>
        private static JsonLocation GenererJsonLoc(PointXML P)
        {
            // 2019-05-15T16:21:51+0200
            JsonLocation loc = new JsonLocation()
            {
                lat = P.latitude.FormatAbsoluDecimales(6).Replace(",", "."),
                longitude = P.longitude.FormatAbsoluDecimales(6).Replace(",", "."),
                date = P.date.DateFromDouble().ToString("yyyy-MM-ddTHH:mm:sszzz").Remove(22,1),
            };

            return loc;
        }

        private static void SavePoint(PointXML P)
        {
            var pointFile = System.IO.Path.Combine(internalPath, "positions.txt");

            List<string> liste;

            if (System.IO.File.Exists(pointFile))
            {
                liste = new List<string>(System.IO.File.ReadAllLines(pointFile));

                // Keeps the file as a ring buffer of at most GPSMax lines once the new point is
                // added. With GPSMax 3 and 3 stored lines, min(3, 1) = 1 oldest line is dropped;
                // with 5 stored lines, min(5, 3) = 3 are dropped, leaving 2 plus the new one.
                if (liste.Count >= AppPreferences.GPSMax)
                {
                    var aSuppr = Math.Min(liste.Count, liste.Count - AppPreferences.GPSMax + 1);
                    liste.RemoveRange(0, aSuppr);
                }
            }
            else
            {
                liste = new List<string>();
            }

            // One record per line in the Z/X/Y/T layout that SendSavedPointsAsync parses back; the
            // whole file is rewritten on each call.
            var obj = "<Z><X>" + P.longitude.ToString() + "</X><Y>" + P.latitude.ToString() + "</Y><T>" + P.date.ToString() + "</T></Z>";

            liste.Add(obj);

            System.IO.File.WriteAllLines(pointFile, liste);
        }

        //
        // Bluetooth
        //     

        #region "Bluetooth ?"

        public event EventHandler NoBluetoothOnDevice;
        /// <summary>
        /// Each On… helper raises its event only when it has subscribers; InitializeBluetooth and
        /// ConnectToBluetoothDevice are the only raisers here.
        /// </summary>
        protected void OnNoBluetoothOnDevice(EventArgs e)
        {
            NoBluetoothOnDevice?.Invoke(this, e);
        }

        public event EventHandler BluetoothNotEnabled;
        protected void OnBluetoothNotEnabled(EventArgs e)
        {
            BluetoothNotEnabled?.Invoke(this, e);
        }

        // BluetoothSocket
        public event EventHandler BluetoothConnectionFailed;
        protected void OnBluetoothConnectionFailed(EventArgs e)
        {
            BluetoothConnectionFailed?.Invoke(this, e);
        }

        // BluetoothSocket
        public event EventHandler BluetoothConnectionSucceed;
        protected void OnBluetoothConnectionSucceed(EventArgs e)
        {
            BluetoothConnectionSucceed?.Invoke(this, e);
        }

        /// <summary>
        /// InitializeBluetooth caches _adapter, and ConnectToBluetoothDevice uses it outside its
        /// try block, so InitializeBluetooth has to run first. LeSocket holds the connected socket;
        /// each successful connect replaces it and DisconnectBluetooth clears it.
        /// </summary>
        private static BluetoothAdapter _adapter = null;
        public static BluetoothSocket LeSocket = null;

        #endregion

        //
        // Utilities
        //

        internal static string RemoveWhiteSpaces(string s)
        {
            // Removes every whitespace run, including inner ones: " 12 34\r\n" becomes "1234".
            string motif = @"\s+";

            return System.Text.RegularExpressions.Regex.Replace(s, motif, string.Empty);
        }

        // Connexion Internet ?

        public static bool IsOnline(Context ctx)
        {
            // Looks only at the transports of the active network: cellular, Wi-Fi or Ethernet give
            // true. A null context, a missing ConnectivityManager, null capabilities or any other
            // transport give false, and real Internet reachability is not tested.
            if (ctx != null)
            {
                ConnectivityManager cm = (ConnectivityManager)ctx.GetSystemService(Context.ConnectivityService);

                if (cm != null)
                {
                    NetworkCapabilities nc = cm.GetNetworkCapabilities(cm.ActiveNetwork);

                    if (nc != null)
                    {
                        if (nc.HasTransport(TransportType.Cellular))
                        {
                            return true;
                        }

                        if (nc.HasTransport(TransportType.Wifi))
                        {
                            return true;
                        }

                        if (nc.HasTransport(TransportType.Ethernet))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Méthodes

        public void InitializeBluetooth()
        {
            // Stops at the first problem and reports it by event: no adapter raises
            // NoBluetoothOnDevice, and a disabled adapter raises BluetoothNotEnabled. Otherwise
            // each bonded device whose address equals the saved LastBtMacAddress gets a connection
            // attempt on a pool thread, because Connect blocks.
            _adapter = BluetoothAdapter.DefaultAdapter;

            if (_adapter == null)
            {
                OnNoBluetoothOnDevice(new EventArgs());
                return;
            }

            if (!_adapter.IsEnabled == true)
            {
                OnBluetoothNotEnabled(new EventArgs());
                return;
            }

            foreach (var BD in _adapter.BondedDevices)
            {
                if (BD.Address == AppPreferences.LastBtMacAddress)
                {
                    Task.Run(() => ConnectToBluetoothDevice(BD));
                }
            }
        }

        public void ConnectToBluetoothDevice(BluetoothDevice dev)
        {
            // Cancel discovery because it's costly and we're about to connect
            _adapter.CancelDiscovery();

            BluetoothSocket s = null;
            try
            {
                // Connect blocks until the link is up or fails. On success the socket is stored in
                // LeSocket before BluetoothConnectionSucceed fires. On failure any created socket
                // is closed, BluetoothConnectionFailed fires and the saved address is left
                // unchanged.
                UUID uuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
                s = dev.CreateRfcommSocketToServiceRecord(uuid);

                s.Connect();
                LeSocket = s;
                OnBluetoothConnectionSucceed(new EventArgs());
            }
            catch (Exception)
            {
                s?.Close();
                OnBluetoothConnectionFailed(new EventArgs());
                return;
            }

            // Stocker le device utilisé en dernier
            AppPreferences.LastBtMacAddress = dev.Address;
        }

        public static void DisconnectBluetooth()
        {
            // Close, Dispose and the reset run in one try block, so if Close throws, LeSocket
            // keeps its old reference.
            if (LeSocket != null)
            {
                try
                {
                    LeSocket.Close();
                    LeSocket.Dispose();
                    LeSocket = null;
                }
                catch (Exception) { }
            }
        }

        public static void DeletePhotoDir()
        {
            try
            {
                // Deletes photoPath recursively; a missing folder or any IO error is ignored.
                System.IO.Directory.Delete(photoPath, true);
            }
            catch (Exception) { }
        }

        public static string CleanJSon(string json, out string reste)
        {
            // Splits two back-to-back JSON objects at the first "}{": for "{a}{b}" the match is at
            // 2, i becomes 3, "{a}" is returned and reste is "{b}". Without a match, the whole
            // input is returned and reste is empty.
            var i = json.IndexOf("}{");

            if(i < 0) 
            {
                reste = string.Empty;
                return json; 
            }

            i++;

            string aRet = json.Substring(0, i);

            reste = json.Substring(i);

            return aRet;
        }

        public static FileDeValidation GetFile(int numeroFile)
        {
            // Queue numbering used throughout: 0, 1 and 2 map to the three queues, and any other
            // number gives null.
            switch (numeroFile)
            {
                case 0:
                    return listeRamasse;

                case 1:
                    return listeRelais;

                case 2:
                    return listeLivraison;

                default:
                    break;
            }

            return null;
        }

        public static FileDeValidation GetFile(FileType typeFile)
        {
            // Passes the enum's integer value, so it resolves only when that value is 0, 1 or 2.
            return GetFile((int)typeFile);
        }

        public static FileDeValidation GetFileCourante()
        {
            // Same mapping as GetFile, applied to fileSelectionnee; an out-of-range selection
            // gives null, which AddBarCode and FindExpedition check for.
            switch (fileSelectionnee)
            {
                case 0:
                    return listeRamasse;

                case 1:
                    return listeRelais;

                case 2:
                    return listeLivraison;

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Index of the queue in use, read by GetFileCourante, AddBarCode, the Move methods and the
        /// deletes. The three queue objects are created once for the process, and
        /// LoadExpeditionsFromDevice only replaces their lists.
        /// </summary>
        public static int fileSelectionnee = 0;
        public static FileDeValidation listeRamasse = new FileDeValidation();
        public static FileDeValidation listeRelais = new FileDeValidation();
        public static FileDeValidation listeLivraison = new FileDeValidation();

        public static void ResetFile(int numeroFile)
        {
            var internalPath = App.internalPath;

            string laFile = string.Empty;

            // Clears the chosen queue in memory and deletes its file. For any other number nothing
            // is reset, and the delete of the empty path fails inside the try, so nothing changes.
            switch (numeroFile)
            {
                case 0:
                    listeRamasse.Reset();
                    laFile = System.IO.Path.Combine(internalPath, "ramasse.txt");
                    break;

                case 1:
                    listeRelais.Reset();
                    laFile = System.IO.Path.Combine(internalPath, "relais.txt");
                    break;

                case 2:
                    listeLivraison.Reset();
                    laFile = System.IO.Path.Combine(internalPath, "livraison.txt");
                    break;
            }

            try
            {
                System.IO.File.Delete(laFile);
            }
            catch (Exception) { }
        }

        public static Expedition expeditionSelectionnee = null;
        public static bool isOnLdvActivity = false;

        public static void MoveExpedition(Expedition expe, int to)
        {
            var from = fileSelectionnee;

            var laFileFrom = App.GetFile(from);
            var laFileTo = App.GetFile(to);

            // Duplicate guard on the target queue: known expeditions match by Identifiant, and
            // unknown ones by their single barcode. If a match exists, the method returns without
            // touching the source, so a move to the current queue itself does nothing.
            if (expe.Identifiant.Length > 0 ? FindExpedition(expe.Identifiant, to) != null : FindUnknownBarcode(GetFile(to), expe.LesColis[0].CodeBarre) != null)
            {
                // in both; no need to go further!
                return;
            }

            // Both queues are saved after the move so their files match memory.
            if (laFileFrom != null && laFileTo != null)
            {
                laFileFrom.Remove(expe);
                laFileTo.Add(expe);

                SaveExpeditionsOnDevice(to);
                SaveExpeditionsOnDevice(from);
            }
        }

        public static void MoveAllExpeditions(int to)
        {
            var from = fileSelectionnee;

            var laFileFrom = App.GetFile(from);
            var laFileTo = App.GetFile(to);

            if (from == to)
            {
                return;
            }

            if (laFileFrom != null && laFileTo != null)
            {
                // Every expedition is copied to the target without a duplicate check, and the
                // target is saved. ResetFile then empties the source and deletes its file instead
                // of rewriting it.
                for (int i = 0; i < laFileFrom.Count; i++)
                {
                    laFileTo.Add(laFileFrom.lesExpeditions[i]);
                }

                SaveExpeditionsOnDevice(to);

                ResetFile(from);
            }
        }

        public static void DeleteExpedition(Expedition expe)
        {
            // Removes the expedition from whichever queue is current and rewrites that queue's
            // file.
            var laFile = App.GetFileCourante();
            laFile.Remove(expe);

            App.SaveExpeditionsOnDevice(fileSelectionnee);
        }

        public static int GetColisInconnusCount(List<Expedition> laFile)
        {
            int c = 0;

            foreach (Expedition exp in laFile)
            {
                // An empty Identifiant marks an expedition the server did not resolve; each such
                // entry counts once.
                if(exp.Identifiant.Length > 0) { continue; }

                c++;
            }

            return c;
        }

        public static int GetColisScannesCount(List<Expedition> laFile)
        {
            int c = 0;

            foreach (Expedition exp in laFile)
            {
                foreach (var colis in exp.LesColis)
                {
                    // Counts packages whose state is neither NonScanne nor Absent, so Present and
                    // Litige packages both count.
                    if (colis.Etat == Colis.EtatColis.NonScanne) { continue; }

                    if (colis.Etat == Colis.EtatColis.Absent) { continue; }

                    c++;
                }
            }

            return c;
        }

        public static int GetColisLitigeCount(List<Expedition> laFile)
        {
            int c = 0;

            foreach (Expedition exp in laFile)
            {
                foreach (var colis in exp.LesColis)
                {
                    if (colis.Etat != Colis.EtatColis.Litige) { continue; }

                    c++;
                }
            }

            return c;
        }

        public static double GetPoidsTotalFile(List<Expedition> laFile)
        {
            double poids = 0;

            foreach (Expedition exp in laFile)
            {
                poids += exp.Poids;
            }

            return poids;
        }

        public async void SendAllUnknown(FileDeValidation laFile)
        {
            // Tous les codes barres inconnus doivent être envoyés dans l'ordre

            List<Expedition> unknowns = new List<Expedition>();

            // Unknown entries are copied out first, because DeleteAllUnknown then drops them all
            // from the queue and saves it. Each first barcode is then resubmitted through
            // SendBarCode in the original queue order, as if it had just been scanned.
            for (int i = 0; i < laFile.Count; i++)
            {
                var exp = laFile.lesExpeditions[i];

                if (exp.Identifiant.Length <= 0)
                {
                    unknowns.Add(exp);
                }
            }

            DeleteAllUnknown(laFile);

            foreach (Expedition exp in unknowns)
            {
                SendBarCode(exp.LesColis[0].CodeBarre);

                // Un certain temps d'attente est nécessaire entre 2 scan successifs
                await Task.Delay(20);
            }
        }

        public static void DeleteAllUnknown(FileDeValidation laFile)
        {
            laFile.RemoveAllUnknown();

            App.SaveExpeditionsOnDevice(fileSelectionnee);
        }

        public void SendBarCode(string barcode)
        {
            // Au cas ou (problème rencontré avec scanner infralog)

            barcode = RemoveWhiteSpaces(barcode);

            // Passes the barcode straight to the scan service's read handler, as though the
            // scanner had sent it. Reading Current.ScanService throws if the service is not bound
            // yet.
            var e = new ScanService.ReadThread.StreamReadEventArgs(barcode);

            Current.ScanService.Reading_StreamRead(this, e);
        }

        public void OnTokenExpired()
        {
            TokenExpired.Invoke(this, new BarCodeScannedEventArgs());
        }

        public bool AddBarCode(string json, string barcode)
        {
            var laFile = App.GetFileCourante();

            // The return value says whether the response was handled: it is false only when the
            // JSON cannot be deserialized. With no current queue, after a token expiry or after
            // normal processing it is true.
            if (laFile == null) { return true; }

            JsonRetourCode rCode;

            try
            {
                rCode = JsonConvert.DeserializeObject<JsonRetourCode>(json);
            }
            catch
            {
                return false;
            }

            if (rCode != null && rCode.error.Length > 0)
            {
                var erreur = rCode.error;

                // The expired token is recognised only by this exact server error string; any
                // other error falls through to the normal processing below.
                if (erreur == "Erreur recuperation compte token")
                {
                    OnTokenExpired();
                    // retourne succes pour éviter un nouvel envoi du code dont le token est expiré
                    return true;
                }
            }

            // 
            // Traitement quelque soit la File en cours
            //

            Expedition tmp;

            // Si l'Expédition est présente dans la liste des inconnus, alors on la supprime
            tmp = FindUnknownBarcode(laFile, barcode);
            if (tmp != null)
            {
                // Si scan d'un colis inconnu d'une expe inconnue, il ne doit plus être affiché
                laFile.Remove(tmp);
            }

            // A non-empty expedition_id means the server resolved the barcode. The expedition is
            // looked up in the current queue, or built from the response and added when absent.
            // The package whose barcode equals the returned serial is then marked Present and the
            // count-changed notification is raised; if no package matches, nothing is marked.
            if (rCode != null && rCode.expedition_id.Length > 0)
            {
                // Scan normal
                var expId = rCode.expedition_id;

                tmp = FindExpedition(expId);
                if (tmp == null)
                {
                    tmp = InitialiserExpedition(rCode);
                    laFile.Add(tmp);
                }

                foreach (var colis in tmp.LesColis)
                {
                    if (colis.CodeBarre == rCode.serial.ToString())
                    {
                        colis.Etat = Colis.EtatColis.Present;
                        laFile.OnCountChanged(EventArgs.Empty);
                        break;
                    }
                }
            }
            else
            {
                // Pas trouvé dans la base
                tmp = new Expedition();

                // An unresolved scan becomes an expedition with an empty Identifiant and exactly
                // one Present package; FindUnknownBarcode, MoveExpedition and SendAllUnknown read
                // that package at index 0.
                Colis c = new Colis()
                {
                    CodeBarre = barcode,
                    Etat = Colis.EtatColis.Present
                };

                tmp.LesColis.Add(c);
                laFile.Add(tmp);
            }

            // The current queue is saved on every path that reaches here, even when nothing
            // changed.
            App.SaveExpeditionsOnDevice(fileSelectionnee);

            return true;
        }

        public static void SaveExpeditionsOnDevice(int quelleFile)
        {
            var internalPath = App.internalPath;

            string laFile = string.Empty;

            // Turns one queue into nested tags and overwrites its file. Each _EXPEDITION holds the
            // text fields, the weight, a _PHOTOS block of _PHOTO entries (path, state as int, url)
            // and a _LESCOLIS block of _COLIS entries (barcode, state as int). The tag names must
            // match AnalyseFichierExpeditions, and an index outside 0–2 never writes.
            var data = GetFile(quelleFile);

            if (System.IO.Directory.Exists(internalPath))
            {
                switch (quelleFile)
                {
                    case 0:
                        laFile = System.IO.Path.Combine(internalPath, "ramasse.txt");
                        break;

                    case 1:
                        laFile = System.IO.Path.Combine(internalPath, "relais.txt");
                        break;

                    case 2:
                        laFile = System.IO.Path.Combine(internalPath, "livraison.txt");
                        break;

                    default:
                        return;
                }
            }

            if (data != null)
            {
                var allDatas = string.Empty;

                foreach(var exp in data.lesExpeditions)
                {
                    var expData = string.Empty;

                    expData += exp.Identifiant.Formatte("_IDENTIFIANT");
                    expData += exp.Expediteur.Formatte("_EXPEDITEUR");
                    expData += exp.Destinataire.Formatte("_DESTINATAIRE");
                    expData += exp.Note.Formatte("_NOTE");
                    expData += exp.Poids.Formatte("_POIDS");

                    var XMLPhotos = string.Empty;

                    foreach(var pic in exp.LesPhotos)
                    {
                        XMLPhotos += "<_PHOTO>";
                        XMLPhotos += pic.Path.Formatte("_PHOTOPATH");
                        XMLPhotos += ((int)pic.TheSendingState).Formatte("_PHOTOSTATE");
                        XMLPhotos += pic.Url.Formatte("_PHOTOURL");
                        XMLPhotos += "</_PHOTO>";
                    }

                    expData += XMLPhotos.Formatte("_PHOTOS");

                    var XMLColis = string.Empty;

                    foreach(var colis in exp.LesColis)
                    {
                        XMLColis += "<_COLIS>";
                        XMLColis += colis.CodeBarre.Formatte("_CDBR");
                        XMLColis += ((int)colis.Etat).Formatte("_CDBRSTATE");
                        XMLColis += "</_COLIS>";
                    }

                    expData += XMLColis.Formatte("_LESCOLIS");

                    allDatas += expData.Formatte("_EXPEDITION");
                }

                if(allDatas != null)
                {
                    // StreamWriter truncates an existing file, so the new content fully replaces
                    // the previous save.
                    using (StreamWriter outputFile = new StreamWriter(laFile))
                    {
                        outputFile.WriteLine(allDatas);
                    }
                }
            }
        }

        public void LoadExpeditionsFromDevice()
        {            
            var internalPath = App.internalPath;

            if (System.IO.Directory.Exists(internalPath))
            {         
                // The array order must match the queue numbering 0, 1, 2 used by GetFile, because
                // numeroFile advances in step with it.
                string[] files = new string[] { "ramasse.txt", "relais.txt", "livraison.txt" };

                int numeroFile = 0;

                foreach(var fich in files)
                {
                    string fichier = System.IO.Path.Combine(internalPath, fich);

                    if (System.IO.File.Exists(fichier))
                    {
                        // charger expéditions depuis fichier
                        List<Expedition> liste = AnalyseFichierExpeditions(fichier);
                        
                        switch(numeroFile)
                        {
                            case 0:
                                listeRamasse.lesExpeditions = liste;
                                break;

                            case 1:
                                listeRelais.lesExpeditions = liste;
                                break;

                            case 2:
                                listeLivraison.lesExpeditions = liste;
                                break;
                        }
                   
                        // virer le fichier
                        try
                        {
                            System.IO.File.Delete(fichier);
                        }
                        catch { }
                    }

                    // Runs for every index. A queue that was just loaded is written back after its
                    // original file was deleted, and when no file existed the queue's current
                    // in-memory content is written out.
                    SaveExpeditionsOnDevice(numeroFile);

                    numeroFile++;
                }
            }
        }

        private List<Expedition> AnalyseFichierExpeditions(string fichier)
        {
            List<Expedition> laFile = new List<Expedition>();

            string data = string.Empty;
            
            try
            {
                data = System.IO.File.ReadAllText(fichier);
            }
            catch { }

            // An unreadable or empty file gives an empty list. Otherwise each _EXPEDITION block is
            // rebuilt, stored integers are cast back to the Photo and Colis state enums, and
            // numbers are parsed with DoubleValFR and IntVal.
            if (data.Length > 0)
            {
                var objets = StringXML.AnalyseObjets(data, "_EXPEDITION");

                for (int i = 0; i < objets.Count; i++)
                {
                    var obj = objets[i];

                    Expedition exp = new Expedition()
                    {
                        Identifiant = StringXML.InnerText(obj, "_IDENTIFIANT"),
                        Expediteur = StringXML.InnerText(obj, "_EXPEDITEUR"),
                        Destinataire = StringXML.InnerText(obj, "_DESTINATAIRE"),
                        Note = StringXML.InnerText(obj, "_NOTE"),
                        Poids = StringXML.InnerText(obj, "_POIDS").DoubleValFR(),
                    };

                    var photos = StringXML.AnalyseObjets(obj, "_PHOTO");

                    for(int j=0;j<photos.Count;j++)
                    {
                        var phot = photos[j];

                        Photo pic = new Photo()
                        {
                            Path = StringXML.InnerText(phot, "_PHOTOPATH"),
                            TheSendingState = (Photo.SendingState)StringXML.InnerText(phot, "_PHOTOSTATE").IntVal(),
                            Url = StringXML.InnerText(phot, "_PHOTOURL")
                        };

                        exp.LesPhotos.Add(pic);
                    }

                    var colis = StringXML.AnalyseObjets(obj, "_COLIS");

                    for(int j=0;j<colis.Count;j++)
                    {
                        var col = colis[j];

                        Colis c = new Colis()
                        {
                            CodeBarre = StringXML.InnerText(col, "_CDBR"),
                            Etat = (Colis.EtatColis)StringXML.InnerText(col, "_CDBRSTATE").IntVal()
                        };

                        exp.LesColis.Add(c);
                    }

                    laFile.Add(exp);
                }
            }

            return laFile;
        }

        private Expedition InitialiserExpedition(JsonRetourCode rCode)
        {
            // Expéditeur

            var expediteur =
            StringXML.Formatte(rCode.from.nom.ToString(), "NOM") +
            StringXML.Formatte(rCode.from.address.ToString(), "ADR") +
            StringXML.Formatte(rCode.from.postal.ToString(), "ZIP") +
            StringXML.Formatte(rCode.from.city.ToString(), "VIL") +
            StringXML.Formatte(rCode.from.country.ToString(), "PAYS") +
            StringXML.Formatte(rCode.from.tel.ToString(), "TEL");

            var destinataire =
                StringXML.Formatte(rCode.to.nom.ToString(), "NOM") +
                StringXML.Formatte(rCode.to.address.ToString(), "ADR") +
                StringXML.Formatte(rCode.to.postal.ToString(), "ZIP") +
            StringXML.Formatte(rCode.to.city.ToString(), "VIL") +
                StringXML.Formatte(rCode.to.country.ToString(), "PAYS") +
                StringXML.Formatte(rCode.to.tel.ToString(), "TEL");

            Expedition E = new Expedition()
            {
                Identifiant = rCode.expedition_id,
                Poids = rCode.weight,
                Expediteur = expediteur,
                Destinataire = destinataire,
            };

            foreach (var s in rCode.packages)
            {
                Colis c = new Colis()
                {
                    CodeBarre = s.serial,
                    Etat = Colis.EtatColis.NonScanne
                };

                E.LesColis.Add(c);
            }

            return E;
        }

        private static Expedition FindExpedition(string id, int quelleFile = -1)
        {
            FileDeValidation quelles;

            // A negative quelleFile, the default, searches the current queue, and any other value
            // goes through GetFile. The first expedition whose Identifiant equals id exactly is
            // returned, or null when none matches or the queue is null.
            if (quelleFile < 0)
            {
                quelles = GetFileCourante();
            }
            else
            {
                quelles = GetFile(quelleFile);
            }

            if (quelles != null)
            {
                foreach (var exp in quelles.lesExpeditions)
                {
                    if (exp.Identifiant == id)
                    {
                        return exp;
                    }
                }
            }

            return null;
        }

        public static bool HasUnknownBarcode(FileDeValidation laFile)
        {
            if (laFile != null)
            {
                foreach (var exp in laFile.lesExpeditions)
                {
                    // Returns true as soon as one expedition has an empty Identifiant; a null
                    // queue gives false.
                    if (exp.Identifiant.Length <= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Expedition FindUnknownBarcode(FileDeValidation laFile, string barcode)
        {
            if (laFile != null)
            {
                foreach (var exp in laFile.lesExpeditions)
                {
                    // Unknown entries are matched on their first package only, which holds the
                    // scanned barcode.
                    if (exp.Identifiant.Length <= 0 && exp.LesColis[0].CodeBarre == barcode)
                    {
                        return exp;
                    }
                }
            }

            return null;
        }

        public static string ConvertToBase64Png(string fichier)
        {
            string base64 = string.Empty;

            if (System.IO.File.Exists(fichier))
            {
                // Décodage en double temps

                BitmapFactory.Options opt1 = new BitmapFactory.Options() { InJustDecodeBounds = true };
                // The first pass reads only the dimensions, without allocating pixels. The integer
                // ratio becomes InSampleSize, which Android rounds down to a power of two. For
                // example, a 4000×3000 photo with an 800×600 maximum gives min(5, 5) = 5 and
                // decodes at 1/4 as 1000×750, then is scaled to exactly 800×600.
                BitmapFactory.DecodeFile(fichier, opt1);
                var width = opt1.OutWidth;
                var height = opt1.OutHeight;
                var reducerRatio = System.Math.Min(width / AppPreferences.ImgMaxWidth, height / AppPreferences.ImgMaxHeight);

                BitmapFactory.Options opt2 = new BitmapFactory.Options() { InJustDecodeBounds = false, InSampleSize = reducerRatio };
                Bitmap bitmapTemp = BitmapFactory.DecodeFile(fichier, opt2);
                // CreateScaledBitmap forces the exact ImgMaxWidth×ImgMaxHeight size, so the aspect
                // ratio changes whenever the source proportions differ.
                Bitmap bitmap = Bitmap.CreateScaledBitmap(bitmapTemp, AppPreferences.ImgMaxWidth, AppPreferences.ImgMaxHeight, true);
                // Each bitmap is recycled as soon as it is no longer needed, so its pixel memory
                // is released right away instead of waiting for garbage collection.
                bitmapTemp.Recycle();
                bitmapTemp.Dispose();
                bitmapTemp = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    // PNG is lossless, so the quality argument 0 does not affect the output.
                    bitmap.Compress(Bitmap.CompressFormat.Png, 0, ms);
                    var data = ms.ToArray();
                    base64 = Convert.ToBase64String(data);
                }

                bitmap.Recycle();
                bitmap.Dispose();
                bitmap = null;
            }

            return base64;
        }

        public static string ConvertToBase64Jpg(string fichier)
        {
            string base64 = string.Empty;

            // Same two-pass decode and exact resize as ConvertToBase64Png, but encoded as JPEG at
            // quality 100; a missing file returns an empty string.
            if (System.IO.File.Exists(fichier))
            {
                // Décodage en double temps

                BitmapFactory.Options opt1 = new BitmapFactory.Options() { InJustDecodeBounds = true };
                BitmapFactory.DecodeFile(fichier, opt1);
                var width = opt1.OutWidth;
                var height = opt1.OutHeight;
                var reducerRatio = System.Math.Min(width / AppPreferences.ImgMaxWidth, height / AppPreferences.ImgMaxHeight);

                BitmapFactory.Options opt2 = new BitmapFactory.Options() { InJustDecodeBounds = false, InSampleSize = reducerRatio };
                Bitmap bitmapTemp = BitmapFactory.DecodeFile(fichier, opt2);
                Bitmap bitmap = Bitmap.CreateScaledBitmap(bitmapTemp, AppPreferences.ImgMaxWidth, AppPreferences.ImgMaxHeight, true);
                bitmapTemp.Recycle();
                bitmapTemp.Dispose();
                bitmapTemp = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
                    var data = ms.ToArray();
                    base64 = Convert.ToBase64String(data);
                }

                bitmap.Recycle();
                bitmap.Dispose();
                bitmap = null;
            }

            return base64;
        }
    }
}
