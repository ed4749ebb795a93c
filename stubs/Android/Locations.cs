// Stand-in of Android.Locations: GPS and network providers that follow the device's location switch.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Locations
{
	public enum Accuracy { Fine = 1, High = 3 }

	public enum Power { High = 3 }

	public enum Availability { OutOfService = 0, Available = 2 }

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
		public Power PowerRequirement { get; set; }
		public bool SpeedRequired { get; set; }
		public bool AltitudeRequired { get; set; }
		public bool BearingRequired { get; set; }
		public bool CostAllowed { get; set; }
		public Accuracy HorizontalAccuracy { get; set; }
	}

	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }
		public string Provider { get; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public interface ILocationListener
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, Availability status, Bundle extras);
	}

	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		internal static readonly LocationManager Instance = new LocationManager();
		internal readonly List<ILocationListener> Listeners = new List<ILocationListener>();
		internal Location Last;

		/// <summary>
		/// The provider is ignored: every name reports the one location switch, whereas Android
		/// keeps an enabled state per provider.
		/// </summary>
		public bool IsProviderEnabled(string provider) => StandIn.Device.IsOn("location");

		/// <summary>GPS while location is on; else the passive provider, which only hears others' fixes.</summary>
		public string GetBestProvider(Criteria criteria, bool enabledOnly) => IsProviderEnabled(GpsProvider) ? GpsProvider : "passive";

		/// <summary>
		/// Provider, minTime and minDistance are ignored, so the listener hears every fix; Android
		/// filters updates by them.
		/// </summary>
		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
		{
			lock (Listeners) Listeners.Add(listener);
		}

		public void RemoveUpdates(ILocationListener listener)
		{
			lock (Listeners) Listeners.Remove(listener);
		}

		/// <summary>
		/// Every provider shares the one last GPS fix, unlike Android, which keeps one per
		/// provider.
		/// </summary>
		public Location GetLastKnownLocation(string provider) => IsProviderEnabled(provider) ? Last : null;

		/// <summary>The GPS gets a fix: each listener hears it on the main thread, and it becomes the last known one.</summary>
		internal void Fix(double latitude, double longitude)
		{
			Last = new Location(GpsProvider) { Latitude = latitude, Longitude = longitude };
			List<ILocationListener> listeners;
			lock (Listeners) listeners = new List<ILocationListener>(Listeners);
			foreach (var listener in listeners) listener.OnLocationChanged(Last);
		}
	}

	public class LocationChangedEventArgs : EventArgs
	{
		public LocationChangedEventArgs(Location location) { Location = location; }
		public Location Location { get; }
	}

	public class ProviderDisabledEventArgs : EventArgs
	{
		public ProviderDisabledEventArgs(string provider) { Provider = provider; }
		public string Provider { get; }
	}

	public class ProviderEnabledEventArgs : EventArgs
	{
		public ProviderEnabledEventArgs(string provider) { Provider = provider; }
		public string Provider { get; }
	}

	public class StatusChangedEventArgs : EventArgs
	{
		public StatusChangedEventArgs(string provider, Availability status, Bundle extras)
		{
			Provider = provider;
			Status = status;
			Extras = extras;
		}

		public string Provider { get; }
		public Availability Status { get; }
		public Bundle Extras { get; }
	}
}
