// Stand-in of Android.OS, Android.Runtime, Android.Provider, Android.Manifest and the platform's
// Android.Resource: the device is an Android 11 phone.
using System;
using System.Collections.Generic;

namespace Android.OS
{
	public enum BuildVersionCodes { N = 24, O = 26, Q = 29, R = 30 }

	public static class Build
	{
		public static string Manufacturer => "Stand-in";
		public static string Model => "Stand-in phone";

		public static class VERSION
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
			public static string Release => "11";
		}
	}

	public static class Environment
	{
		public const string DirectoryPictures = "Pictures";
	}

	public interface IParcelable { }

	public interface IBinder { }

	public class Binder : Java.Lang.Object, IBinder { }

	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		internal void Put(string key, object value) => values[key] = value;

		internal object Get(string key) => values.TryGetValue(key, out var value) ? value : null;

		public void PutInt(string key, int value) => Put(key, value);

		public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;

		public string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;
	}

	public class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();
	}

	/// <summary>Posts to the main thread (the only looper the app uses).</summary>
	public class Handler : Java.Lang.Object
	{
		public Handler(Looper looper) { }

		/// <summary>
		/// Returns true even after the app has ended, when the post is dropped; Android returns
		/// false once the looper is quitting.
		/// </summary>
		public bool Post(Action action)
		{
			StandIn.Device.Main.Post(action);
			return true;
		}
	}

	public static class StrictMode
	{
		/// <summary>
		/// Does nothing in this stub; Android installs the policy for the process.
		/// </summary>
		public static void SetVmPolicy(VmPolicy policy) { }

		public class VmPolicy : Java.Lang.Object
		{
			public class Builder : Java.Lang.Object
			{
				public VmPolicy Build() => new VmPolicy();
			}
		}
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Provider
{
	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}

	public static class Settings
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
		}
	}

	public static class Resource
	{
		public static class Layout
		{
			public const int SimpleListItem1 = 0x01090003;
		}
	}
}
