// Stand-in of Android.Bluetooth: the phone's adapter (on or off), the scanners in range that the
// user names ("bt-device NAME MAC"), discovery and pairing broadcasts, pairings kept in the device's
// data folder, and RFCOMM sockets whose input is what the connected scanner sends ("scanner TEXT").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Java.Util;
using StandIn;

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

		/// <summary>Scanners in range: MAC address to name.</summary>
		internal static readonly ConcurrentDictionary<string, string> InRange = new ConcurrentDictionary<string, string>();
		internal static BluetoothSocket Connected;
		int discovery;

		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		public bool IsEnabled => Device.IsOn("bluetooth");

		public State State => IsEnabled ? State.On : State.Off;

		public bool IsDiscovering => discovery > 0;

		public ICollection<BluetoothDevice> BondedDevices =>
			Device.Settings.Keys("bonded ").Select(mac => new BluetoothDevice(Device.Settings.Get("bonded " + mac), mac)).ToList();

		public bool Enable()
		{
			Switch(true);
			return true;
		}

		internal void Switch(bool on)
		{
			Device.Switch("bluetooth", on);
			if (!on) Connected?.Close();
		}

		/// <summary>Announces each scanner in range, then the end of the search a moment later.</summary>
		public bool StartDiscovery()
		{
			if (!IsEnabled) return false;
			int search = discovery = Math.Abs(discovery) + 1;
			Device.SendBroadcast(new Intent(ActionDiscoveryStarted));
			Task.Run(() =>
			{
				foreach (var device in InRange.ToList())
				{
					Thread.Sleep(200);
					if (discovery != search) return;
					Device.SendBroadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, new BluetoothDevice(device.Value, device.Key)));
				}
				Thread.Sleep(1000);
				if (discovery == search) CancelDiscovery();
			});
			return true;
		}

		public bool CancelDiscovery()
		{
			if (discovery <= 0) return true;
			discovery = -discovery;
			Device.SendBroadcast(new Intent(ActionDiscoveryFinished));
			return true;
		}
	}

	public class BluetoothDevice : Java.Lang.Object, Android.OS.IParcelable
	{
		public const string ActionFound = "android.bluetooth.device.action.FOUND";
		public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
		public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
		public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
		public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";

		internal BluetoothDevice(string name, string address)
		{
			Name = name;
			Address = address;
		}

		public string Name { get; }
		public string Address { get; }

		/// <summary>
		/// This gives only Bonded or None, never Bonding, even while CreateBond is pairing. Android
		/// reports Bond.Bonding during pairing.
		/// </summary>
		public Bond BondState => Device.Settings.Get("bonded " + Address) != null ? Bond.Bonded : Bond.None;

		/// <summary>Pairs with the scanner if it is in range: bonding, then bonded (kept), else back to none.</summary>
		public bool CreateBond()
		{
			if (BondState == Bond.Bonded || !BluetoothAdapter.DefaultAdapter.IsEnabled) return false;
			Changed(Bond.None, Bond.Bonding);
			Task.Run(() =>
			{
				Thread.Sleep(300);
				bool paired = BluetoothAdapter.InRange.ContainsKey(Address);
				if (paired) Device.Settings.Set("bonded " + Address, Name);
				Changed(Bond.Bonding, paired ? Bond.Bonded : Bond.None);
			});
			return true;
		}

		void Changed(Bond previous, Bond state) => Device.SendBroadcast(new Intent(ActionBondStateChanged)
			.PutExtra(ExtraDevice, this).PutExtra(ExtraPreviousBondState, (int)previous).PutExtra(ExtraBondState, (int)state));

		/// <summary>
		/// The UUID is ignored, so any service record gives a socket to the same scanner.
		/// </summary>
		public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this);
	}

	public class BluetoothSocket : Java.Lang.Object
	{
		readonly BluetoothDevice device;
		readonly Input input = new Input();

		internal BluetoothSocket(BluetoothDevice device) { this.device = device; }

		public Stream InputStream => input;

		/// <summary>Connects to the scanner, which must be in range with Bluetooth on.</summary>
		public void Connect()
		{
			if (!BluetoothAdapter.DefaultAdapter.IsEnabled || !BluetoothAdapter.InRange.ContainsKey(device.Address))
			{
				throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
			}
			BluetoothAdapter.Connected = this;
		}

		public void Close()
		{
			input.Close();
			if (BluetoothAdapter.Connected == this) BluetoothAdapter.Connected = null;
		}

		/// <summary>The scanner sends a code.</summary>
		internal bool Send(string text) => BluetoothAdapter.InRange.ContainsKey(device.Address) && input.Add(text);

		/// <summary>Blocks until the scanner sends; throws once the socket is closed.</summary>
		sealed class Input : Stream
		{
			readonly BlockingCollection<byte[]> sent = new BlockingCollection<byte[]>();

			public bool Add(string text) => !sent.IsAddingCompleted && sent.TryAdd(System.Text.Encoding.UTF8.GetBytes(text));

			public override int Read(byte[] buffer, int offset, int count)
			{
				byte[] data;
				try
				{
					// Codes sent before Close are still read out first. Only an empty, completed
					// collection throws. A closed Android socket fails the read at once.
					data = sent.Take();
				}
				catch (InvalidOperationException)
				{
					throw new Java.IO.IOException("bt socket closed, read return: -1");
				}
				// Each read returns at most one sent code, and the part of it beyond count is
				// dropped. A real stream keeps those bytes for the next read.
				Array.Copy(data, 0, buffer, offset, Math.Min(count, data.Length));
				return Math.Min(count, data.Length);
			}

			public override void Close() => sent.CompleteAdding();

			public override bool CanRead => true;
			public override bool CanSeek => false;
			public override bool CanWrite => false;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
			public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		}
	}
}
