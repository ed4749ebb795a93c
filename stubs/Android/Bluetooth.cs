// Stand-in of Android.Bluetooth: the phone's Bluetooth adapter, the scanners it knows and the RFCOMM
// sockets the app reads barcodes from.
using System.Collections.Generic;
using System.IO;
using Java.Util;

namespace Android.Bluetooth
{
	public enum Bond { None = 10, Bonding = 11, Bonded = 12 }

	public enum State { Off = 10, On = 12 }

	public class BluetoothManager : Java.Lang.Object
	{
		internal static readonly BluetoothManager Instance = new BluetoothManager();

		public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
	}

	public class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
		public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		public bool IsEnabled => StandIn.Device.IsOn("bluetooth");

		public State State => IsEnabled ? State.On : State.Off;

		public bool IsDiscovering { get; private set; }

		public ICollection<BluetoothDevice> BondedDevices => new List<BluetoothDevice>();

		public bool Enable()
		{
			StandIn.Device.Switch("bluetooth", true);
			return true;
		}

		public bool StartDiscovery() => false;

		public bool CancelDiscovery() => true;
	}

	public class BluetoothDevice : Java.Lang.Object
	{
		public const string ActionFound = "android.bluetooth.device.action.FOUND";
		public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
		public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
		public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
		public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";

		public string Name { get; }
		public string Address { get; }
		public Bond BondState => Bond.None;

		public bool CreateBond() => false;

		public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket();
	}

	public class BluetoothSocket : Java.Lang.Object
	{
		public Stream InputStream => Stream.Null;

		public void Connect() => throw new Java.IO.IOException("read failed, socket might closed or timeout");

		public void Close() { }
	}
}
