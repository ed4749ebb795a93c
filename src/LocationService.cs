/*
 * Runs location tracking as a foreground service. Once started, it pins an ongoing notification.
 * After a client bound through LocationServiceConnection calls StartLocationUpdates, each fix from
 * the LocationManager is raised as LocationChanged and passed to App.NouveauPointAsync. Provider
 * and status callbacks are only re-raised as events. OnDestroy unregisters the listener that
 * StartLocationUpdates registered.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Locations;
using AndroidX.Core.App;

namespace AlneZa
{
	[Service(Label = "Service de localisation")]
    public class LocationService : Service, ILocationListener
    {
        /// <summary>
        /// Fixed ID for the foreground notification; ScanService uses 102, so the two notifications
        /// stay separate.
        /// </summary>
        private const int SERVICE_RUNNING_NOTIFICATION_ID = 101;

        private const string NOTIFICATION_CHANNEL_ID = "obdavel.notification.channel";

        /// <summary>
        /// Each event starts with an empty delegate, so raising it needs no null check even with no
        /// subscribers.
        /// </summary>
        public event EventHandler<LocationChangedEventArgs> LocationChanged = delegate { };

        public event EventHandler<ProviderDisabledEventArgs> ProviderDisabled = delegate { };

        public event EventHandler<ProviderEnabledEventArgs> ProviderEnabled = delegate { };

        public event EventHandler<StatusChangedEventArgs> StatusChanged = delegate { };

        /// <summary>
        /// Read from the application context when the instance is constructed; every later call on
        /// LocMgr relies on this cast having produced a LocationManager.
        /// </summary>
        protected LocationManager LocMgr = Application.Context.GetSystemService(Context.LocationService) as LocationManager;

        private IBinder binder;

        public bool IsBound { get; private set; }

        /// <summary>
        /// Each bind hands back a new LocationServiceBinder wrapping this instance, which lets a
        /// client in the same process reach the service object directly.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            IsBound = true;

            binder = new LocationServiceBinder(this);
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
        /// Subscribers see the fix before it is passed to App.NouveauPointAsync.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            this.LocationChanged(this, new LocationChangedEventArgs(location));
            App.NouveauPointAsync(location);
        }

        public void OnProviderDisabled(string provider)
        {
            this.ProviderDisabled(this, new ProviderDisabledEventArgs(provider));
        }

        public void OnProviderEnabled(string provider)
        {
            this.ProviderEnabled(this, new ProviderEnabledEventArgs(provider));
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
            this.StatusChanged(this, new StatusChangedEventArgs(provider, status, extras));
        }

        /// <summary>
        /// Promotes the service to the foreground with notification 101. From Android O on, the
        /// notification needs a channel, so the channel is created before StartForeground.
        /// Returning Sticky asks the system to recreate the service after it is killed.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                Notification notification;
                NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID);

                notification = notificationBuilder.SetContentTitle(Resources.GetString(Resource.String.app_name))
                    .SetContentText(Resources.GetString(Resource.String.confirm_loc))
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
                .SetContentText(Resources.GetString(Resource.String.confirm_loc))
                .SetPriority((int)NotificationPriority.Default)
                .SetAutoCancel(true);
                Notification notification = notificationBuilder.Build();
                StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
            }

            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Picks the best enabled provider for fine, high-power criteria and falls back to GPS when
        /// none matches. The minimum interval is AppPreferences.GPSDelay * 1000 / 2 milliseconds in
        /// integer math, e.g. 10 gives 5000 and 3 gives 1500. A minimum distance of 0 means
        /// distance never filters updates.
        /// </summary>
        public void StartLocationUpdates()
        {
            Criteria locationCriteria = new Criteria();
            locationCriteria.Accuracy = Accuracy.Fine;
            locationCriteria.PowerRequirement = Power.High;
            locationCriteria.SpeedRequired = false;
            locationCriteria.AltitudeRequired = false;
            locationCriteria.BearingRequired = false;
            locationCriteria.CostAllowed = true;
            locationCriteria.HorizontalAccuracy = Accuracy.High;

            string locationProvider = LocMgr.GetBestProvider(locationCriteria, true);
            LocMgr.RequestLocationUpdates(locationProvider ?? LocationManager.GpsProvider, AppPreferences.GPSDelay * 1000 / 2, 0, this);
        }

        /// <summary>
        /// Unregisters this listener so the LocationManager stops delivering fixes to the destroyed
        /// service.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            LocMgr.RemoveUpdates(this);
        }

        /// <summary>
        /// When the app's task is swiped away, the notification is removed and the service stops
        /// itself.
        /// </summary>
        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.StopForeground(true); //levée des notification
            StopSelf();
            base.OnTaskRemoved(rootIntent);
        }
    }
}
