// Stand-in of Android.Net: the network state follows the device's Wi-Fi (the "network on|off" command).
namespace Android.Net
{
	public enum TransportType { Cellular = 0, Wifi = 1, Ethernet = 3 }

	public class Network : Java.Lang.Object { }

	public class NetworkCapabilities : Java.Lang.Object
	{
		/// <summary>
		/// Only Wi-Fi is ever reported, so a connection is never cellular or ethernet here, unlike
		/// Android.
		/// </summary>
		public bool HasTransport(TransportType transportType) => transportType == TransportType.Wifi;
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		internal static readonly ConnectivityManager Instance = new ConnectivityManager();

		public Network ActiveNetwork => StandIn.Device.IsOn("network") ? new Network() : null;

		public NetworkCapabilities GetNetworkCapabilities(Network network) => network == null ? null : new NetworkCapabilities();
	}

	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string uri;

		Uri(string uri) { this.uri = uri; }

		public static Uri Parse(string uriString) => new Uri(uriString);

		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

		internal string Path => new System.Uri(uri).LocalPath;

		public override string ToString() => uri;
	}
}
