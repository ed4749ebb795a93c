// Stand-in of Android.Content (contexts, intents, receivers, service connections), Android.Content.PM
// and Android.Content.Res: contexts hand their calls to the stand-in device.
using System;
using System.Collections.Generic;
using Android.OS;
using StandIn;

namespace Android.Content
{
	[Flags]
	public enum Bind { AutoCreate = 1 }

	public abstract class Context : Java.Lang.Object
	{
		public const string BluetoothService = "bluetooth";
		public const string ConnectivityService = "connectivity";
		public const string LocationService = "location";
		public const string NotificationService = "notification";

		public Java.Lang.Object GetSystemService(string name) => name switch
		{
			BluetoothService => Android.Bluetooth.BluetoothManager.Instance,
			ConnectivityService => Android.Net.ConnectivityManager.Instance,
			LocationService => Android.Locations.LocationManager.Instance,
			NotificationService => Android.App.NotificationManager.Instance,
			_ => null
		};

		public Res.Resources Resources { get; } = new Res.Resources();

		public PM.PackageManager PackageManager { get; } = new PM.PackageManager();

		public virtual void StartActivity(Intent intent) => Device.StartActivity(intent, this, -1);

		public ComponentName StartService(Intent service)
		{
			Device.StartService(service);
			return new ComponentName(this, service.Component);
		}

		public ComponentName StartForegroundService(Intent service) => StartService(service);

		/// <summary>
		/// The flags are ignored and true is always returned. Android returns false when no such
		/// service can be bound.
		/// </summary>
		public bool BindService(Intent service, IServiceConnection conn, Bind flags)
		{
			Device.BindService(service, conn);
			return true;
		}

		public void UnbindService(IServiceConnection conn) => Device.UnbindService(conn);

		/// <summary>
		/// This always returns null. Android returns the current sticky broadcast that matches the
		/// filter, if there is one.
		/// </summary>
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			Device.RegisterReceiver(this, receiver, filter);
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(receiver);

		public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Device.FilesDir(System.IO.Path.Combine("external", type)));

		public PM.Permission CheckSelfPermission(string permission) => Device.CheckPermission(permission);
	}

	public class ContextWrapper : Context { }

	public class ComponentName : Java.Lang.Object
	{
		public ComponentName(Context context, Type type) { }
	}

	public interface IServiceConnection
	{
		void OnServiceConnected(ComponentName name, IBinder service);
		void OnServiceDisconnected(ComponentName name);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter(string action) { Action = action; }
		internal string Action { get; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";

		public Intent() { }

		public Intent(string action) { Action = action; }

		public Intent(string action, Android.Net.Uri uri) : this(action) { Data = uri; }

		public Intent(Context packageContext, Type type) { Component = type; }

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		internal Type Component { get; }
		public Bundle Extras { get; private set; }

		Intent Put(string name, object value)
		{
			Extras ??= new Bundle();
			Extras.Put(name, value);
			return this;
		}

		public Intent PutExtra(string name, int value) => Put(name, value);

		public Intent PutExtra(string name, string value) => Put(name, value);

		public Intent PutExtra(string name, IParcelable value) => Put(name, value);

		public int GetIntExtra(string name, int defaultValue) => Extras?.GetInt(name, defaultValue) ?? defaultValue;

		public Java.Lang.Object GetParcelableExtra(string name) => Extras?.Get(name) as Java.Lang.Object;
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	[Flags]
	public enum ConfigChanges { Orientation = 128, KeyboardHidden = 32, ScreenSize = 1024 }

	public enum ScreenOrientation { Sensor = 4, Portrait = 1 }

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2 }

	[Flags]
	public enum PackageInfoFlags { MatchDefaultOnly = 65536 }

	public class ResolveInfo : Java.Lang.Object { }

	public class PackageManager : Java.Lang.Object
	{
		/// <summary>The phone's own apps that answer this intent (a browser, the location settings, a camera app).</summary>
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) =>
			SystemApps.For(intent) != null ? new List<ResolveInfo> { new ResolveInfo() } : new List<ResolveInfo>();
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		public string GetString(int id) => Device.Res.GetString(id);
	}
}
