/*
 * Turns the system's Bluetooth broadcasts into .NET events. OnReceive reads the device extra,
 * picks the event from the intent's action and raises it with this receiver as sender. Any other
 * action is ignored, and an event with no subscriber is skipped.
 */
using System;
using Android.Bluetooth;
using Android.Content;

namespace AlneZa
{
    /// <summary>
    /// Relaie les diffusions Bluetooth (appareil trouvé, début et fin de recherche, changement
    /// d'appairage) sous forme d'événements pour l'écran de configuration.
    /// </summary>
    public class BluetoothReceiver : BroadcastReceiver
    {
        public event EventHandler<DeviceFoundEventArgs> DeviceFound;
        public event EventHandler DiscoveryStarted;
        public event EventHandler DiscoveryFinished;
        public event EventHandler<BondStateChangedEventArgs> BondStateChanged;

        public override void OnReceive(Context context, Intent intent)
        {
            // This is read once for every action. The discovery start and finish broadcasts carry
            // no device, so for them it is null, but neither of their events uses it.
            BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);

            switch (intent.Action)
            {
                case BluetoothDevice.ActionFound:
                    DeviceFound?.Invoke(this, new DeviceFoundEventArgs(device));
                    break;

                case BluetoothAdapter.ActionDiscoveryStarted:
                    DiscoveryStarted?.Invoke(this, EventArgs.Empty);
                    break;

                case BluetoothAdapter.ActionDiscoveryFinished:
                    DiscoveryFinished?.Invoke(this, EventArgs.Empty);
                    break;

                case BluetoothDevice.ActionBondStateChanged:
                    // A missing state extra reads as Bond.None.
                    Bond ancien = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraPreviousBondState, (int)Bond.None);
                    Bond nouveau = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraBondState, (int)Bond.None);
                    BondStateChanged?.Invoke(this, new BondStateChangedEventArgs(device, ancien, nouveau));
                    break;
            }
        }
    }
}
