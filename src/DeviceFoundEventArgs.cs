/*
 * Event argument carriers for Bluetooth broadcasts: a found device, a bond change with its old and
 * new state, and a fetched UUID. Each value is set once in the constructor and exposed through
 * read-only properties.
 */
using System;
using Android.Bluetooth;

namespace AlneZa
{
    public class DeviceFoundEventArgs : EventArgs
    {
        private BluetoothDevice device;

        public DeviceFoundEventArgs(BluetoothDevice Device)
        {
            device = Device;
        }

        public BluetoothDevice Device { get { return device; } }
    }

    public class BondStateChangedEventArgs : EventArgs
    {
        private BluetoothDevice device;
        private Bond oldState;
        private Bond newState;

        /// <summary>
        /// ConfigurationActivity reads only NewState and Device from this.
        /// </summary>
        public BondStateChangedEventArgs(BluetoothDevice Device, Bond OldState, Bond NewState)
        {
            device = Device;
            oldState = OldState;
            newState = NewState;
        }

        public BluetoothDevice Device { get { return device; } }
        public Bond OldState { get { return oldState; } }
        public Bond NewState { get { return newState; } }
    }

    public class UUIDFetchedEventArgs : EventArgs
    {
        private Java.Util.UUID uuid;

        public UUIDFetchedEventArgs(Java.Util.UUID uuid)
        {
            this.uuid = uuid;
        }

        public Java.Util.UUID UUID { get { return uuid; } }
    }
}
