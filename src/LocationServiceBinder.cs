/*
 * Connects a client to LocationService in the same process. The binder exposes the service object.
 * On connect, the connection keeps that binder, raises ServiceConnected and then starts location
 * updates, so binding is what begins tracking.
 */
using System;
using Android.OS;
using Android.Content;

namespace AlneZa
{
    public class LocationServiceBinder : Binder
    {
        protected LocationService service;

        public LocationServiceBinder(LocationService service)
        {
            this.service = service;
        }

        public LocationService Service { get { return service; } }

        public bool IsBound { get; set; }
    }
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        protected LocationServiceBinder binder;

        /// <summary>
        /// A null binder leaves the field null until OnServiceConnected assigns one.
        /// </summary>
        public LocationServiceConnection(LocationServiceBinder binder)
        {
            if (binder != null)
            {
                this.binder = binder;
            }
        }

        public LocationServiceBinder Binder
        {
            get { return binder; }
            set { binder = value; }
        }

        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // The cast only succeeds for a binder from this process; otherwise the callback does
            // nothing.
            LocationServiceBinder serviceBinder = service as LocationServiceBinder;

            if (serviceBinder != null)
            {
                binder = serviceBinder;
                binder.IsBound = true;

                ServiceConnected(this, new ServiceConnectedEventArgs() { Binder = service });
                serviceBinder.Service.StartLocationUpdates();
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Only clears the binder's flag; the service's own IsBound is kept by its unbind
            // callback.
            binder.IsBound = false;
        }

    }
}
