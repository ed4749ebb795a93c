/*
 * Pairs a binder and a connection for ScanService, as the location pair does. On connect, the
 * connection stores the binder, raises ServiceConnected and then calls StartScanning, so binding
 * can start the reader if OnStartCommand found no socket. ServiceConnectedEventArgs carries the
 * raw IBinder and serves both connections.
 */
using System;
using Android.OS;
using Android.Content;

namespace AlneZa
{
    public class ScanServiceBinder : Binder
    {
        protected ScanService service;

        public ScanServiceBinder(ScanService service)
        {
            this.service = service;
        }

        public ScanService Service { get { return service; } }

        public bool IsBound { get; set; }
    }
    public class ScanServiceConnection : Java.Lang.Object, IServiceConnection
    {
        protected ScanServiceBinder binder;
        public ScanServiceConnection(ScanServiceBinder binder)
        {
            if (binder != null)
            {
                this.binder = binder;
            }
        }

        public ScanServiceBinder Binder
        {
            get { return binder; }
            set { binder = value; }
        }

        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // A failed cast, as with a binder from another process, skips storing, the event and
            // the scan start.
            ScanServiceBinder serviceBinder = service as ScanServiceBinder;

            if (serviceBinder != null)
            {
                binder = serviceBinder;
                binder.IsBound = true;

                ServiceConnected(this, new ServiceConnectedEventArgs() { Binder = service });
                serviceBinder.Service.StartScanning();
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Assumes a binder was stored, either by the constructor or by a successful connect.
            binder.IsBound = false;
        }

    }
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder
        {
            get;
            set;
        }
    }
}
