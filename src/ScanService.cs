/*
 * Reads text from the Bluetooth socket in App.LeSocket and turns each chunk into a web request,
 * running as a foreground service. A ReadThread raises StreamRead per chunk. Reading_StreamRead
 * lets one chunk through at a time via the static CanSend flag. Chunks longer than four characters
 * are sent as barcodes or CMR requests depending on App.isOnLdvActivity; shorter ones are shown in
 * a toast. Results reach the UI through the BarCodeScanned and CmrReceived events and through
 * toasts posted to the main looper.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.ComponentModel;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Widget;
using AndroidX.Core.App;

namespace AlneZa
{
    [Service(Label = "Service de scan")]
    public class ScanService : Service, INotifyPropertyChanged
    {
        // The system notification ID.
        private const int SERVICE_RUNNING_NOTIFICATION_ID = 102;

        // The notification channel ID.
        private const string NOTIFICATION_CHANNEL_ID = "obdavel.notification.channel";

        private IBinder binder;
        /// <summary>
        /// Static, so the one-send-at-a-time rule holds across service instances;
        /// Reading_StreamRead claims it under verrouEnvoi.
        /// </summary>
        private static bool canSend = true;
        /// <summary>
        /// Static as well; set when a ReadThread starts and cleared by that thread when its loop
        /// ends, so at most one reader runs at a time.
        /// </summary>
        private static bool isRunning = false;
        private static readonly object verrouEnvoi = new object();
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<BarCodeScannedEventArgs> BarCodeScanned = delegate { };
        public event EventHandler<CmrReceivedEventArgs> CmrReceived = delegate { };

        public bool CanSend
        {
            get { return canSend; }

            // Every change raises PropertyChanged; since NotifySendingStateChanged is called from
            // this setter, the caller-name parameter fills in "CanSend".
            private set
            {
                canSend = value;
                NotifySendingStateChanged();
            }
        }

        public void NotifySendingStateChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public bool IsBound { get; private set; }

        public override IBinder OnBind(Intent intent)
        {
            IsBound = true;

            binder = new ScanServiceBinder(this);
            return binder;
        }

        public override void OnRebind(Intent intent)
        {
            IsBound = true;

            base.OnRebind(intent);
        }

        public override bool OnUnbind(Intent intent)
        {
            IsBound = false;

            return base.OnUnbind(intent);
        }

        /// <summary>
        /// Shows notification 102 the same way LocationService does, then tries to start the
        /// reader. If no socket exists yet, the connection's StartScanning call after binding gets
        /// another chance.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                Notification notification;
                NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID);

                notification = notificationBuilder.SetContentTitle(Resources.GetString(Resource.String.app_name))
                    .SetContentText(Resources.GetString(Resource.String.confirm_scan))
                    .SetSmallIcon(Resource.Drawable.icons8_elephant)
                    .SetOngoing(true)
                    .Build();

                NotificationManager manager = GetSystemService(NotificationService) as NotificationManager;
                NotificationChannel channel = new NotificationChannel(NOTIFICATION_CHANNEL_ID, "On-going Notification", NotificationImportance.Min);
                manager.CreateNotificationChannel(channel);

                StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
            }
            else
            {
                NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this)
                .SetContentTitle(Resources.GetString(Resource.String.app_name))
                .SetContentText(Resources.GetString(Resource.String.confirm_scan))
                .SetPriority((int)NotificationPriority.Default)
                .SetAutoCancel(true);
                Notification notification = notificationBuilder.Build();
                StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
            }

            StartScanning();
            
            return StartCommandResult.Sticky;
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            // The Bluetooth connection is dropped through App before the notification is removed
            // and the service stops.
            App.DisconnectBluetooth();
            base.StopForeground(true); //levée des notification
            StopSelf();
            base.OnTaskRemoved(rootIntent);
        }

        /// <summary>
        /// Needs a socket and no running reader; calling it while a ReadThread is alive does
        /// nothing. The handler is attached before Start so no chunk is raised without a
        /// subscriber.
        /// </summary>
        public void StartScanning()
        {
            if (App.LeSocket != null && !isRunning)
            {
                ReadThread read = new ReadThread(App.LeSocket.InputStream);
                read.StreamRead += Reading_StreamRead;
                isRunning = true;
                read.Start();
            }
        }

        public void OnBarCodeScanned()
        {
            BarCodeScanned(this, new BarCodeScannedEventArgs());
        }

        public void OnCmrReceived(string json)
        {
            CmrReceived(this, new CmrReceivedEventArgs(json));
        }

        public class ReadThread : Java.Lang.Thread
        {
            public delegate void StreamReadEventHandler(object sender, StreamReadEventArgs e);

            private Stream input;
            public event StreamReadEventHandler StreamRead;

            public ReadThread(Stream input)
            {
                this.input = input;
            }

            protected void OnStreamRead(StreamReadEventArgs e)
            {
                // Event will be null if there are no subscribers
                StreamRead?.Invoke(this, e);
            }

            /// <summary>
            /// Reads up to 1024 bytes at a time and raises each read as one UTF-8 string: a 13-byte
            /// read gives one 13-byte chunk, and data split across two reads arrives as two chunks.
            /// A read of zero or less, or a Java or .NET IO exception, ends the loop and clears
            /// isRunning so StartScanning can start a new reader.
            /// </summary>
            public override void Run()
            {
                base.Run();
                byte[] buffer = new byte[1024];

                while (true)
                {
                    try
                    {
                        int size = input.Read(buffer, 0, buffer.Length);
                        if (size <= 0) break;
                        String data = Encoding.UTF8.GetString(buffer, 0, size);
                        OnStreamRead(new StreamReadEventArgs(data));
                    }
                    catch (Java.IO.IOException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                        break;
                    }
                }
                isRunning = false;
            }
            public class StreamReadEventArgs : EventArgs
            {
                public string Data { get; private set; }
                public StreamReadEventArgs(string Data)
                {
                    this.Data = Data;
                }
            }
        }

        /// <summary>
        /// Raised on the reader thread and async void, so several calls can overlap. Each waits in
        /// 25 ms steps until it can flip CanSend from true to false under the lock, so only one
        /// chunk is sent at a time. With an empty token the chunk is dropped without taking the
        /// flag.
        /// </summary>
        public async void Reading_StreamRead(object sender, ReadThread.StreamReadEventArgs e)
        {
            if (AppPreferences.Token.Length > 0)
            {
                while (true)
                {
                    lock (verrouEnvoi)
                    {
                        if (CanSend)
                        {
                            CanSend = false;
                            break;
                        }
                    }
                    await Task.Delay(25);
                }


                string trimed = App.RemoveWhiteSpaces(e.Data);

                // The length test applies to the text returned by App.RemoveWhiteSpaces, not the
                // raw chunk.
                if (trimed.Length > 4)
                {
                    if (!App.isOnLdvActivity)
                    {
                        await SendBarCodeAsync(trimed);
                    }
                    else
                    {
                        await RequestCmrAsync(trimed);
                    }
                }
                else
                {
                    ShowBatteryToast(trimed);
                }

                // Releases the claim so the next waiting chunk can proceed; both HTTP helpers
                // catch their own request failures.
                CanSend = true;
            }
        }

        /// <summary>
        /// Sends the code and token as escaped query parameters. When offline or on failure, retour
        /// stays empty and is still passed to App.Current.AddBarCode on the main thread; a false
        /// result shows a network error toast. BarCodeScanned is raised right after posting, so it
        /// can fire before AddBarCode runs.
        /// </summary>
        private async Task SendBarCodeAsync(string barcode)
        {
            string retour = string.Empty;

            string url = "https://mob.tracking.example/expedition2.php";
            url = url + "?serial=" + Uri.EscapeDataString(barcode) + "&token=" + Uri.EscapeDataString(AppPreferences.Token);

            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage response = await App.clientHttp.GetAsync(url);

                    retour = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                ShowNoConnToast();
            }

            Handler mainHandler = new Handler(Looper.MainLooper);
            mainHandler.Post(() =>
            {
                if (!App.Current.AddBarCode(retour, barcode))
                {
                    var errMessage = "Une erreur réseau s'est produite. Si le problème persiste, essayez d'utiliser le réseau mobile ou un autre réseau wifi.";
                    var toast = Toast.MakeText(this, errMessage, ToastLength.Long);
                    toast.Show();
                }
            });
            OnBarCodeScanned();
        }

        /// <summary>
        /// When online, CmrReceived is raised with the response body, or with an empty string if
        /// the request failed. Offline, only the no-connection toast is shown and no event is
        /// raised.
        /// </summary>
        private async Task RequestCmrAsync(string barcode)
        {
            string retour = string.Empty;
            string url = "https://mob.tracking.example/cmr.php";
            url = url + "?token=" + Uri.EscapeDataString(AppPreferences.Token) + "&tracking_number=" + Uri.EscapeDataString(barcode);

            if (App.IsOnline(this))
            {
                try
                {
                    HttpResponseMessage response = await App.clientHttp.GetAsync(url);
                    retour = await response.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                }

                OnCmrReceived(retour);
            }
            else
            {
                ShowNoConnToast();
            }
        }

        /// <summary>
        /// Toasts are posted to the main looper because these helpers run off the UI thread.
        /// </summary>
        protected void ShowNoConnToast()
        {
            Handler mainHandler = new Handler(Looper.MainLooper);
            mainHandler.Post(() =>
            {
                Toast.MakeText(this, "Connexion réseau indisponible", ToastLength.Long).Show();
            });
        }

        private void ShowBatteryToast(string battery)
        {
            Handler mainHandler = new Handler(Looper.MainLooper);
            mainHandler.Post(() =>
            {
                Toast.MakeText(this, battery, ToastLength.Long).Show();
            });
        }
    }
}
