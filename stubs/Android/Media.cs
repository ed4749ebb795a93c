// Stand-in of Android.Media: a tone is shown on the device's screen as a beep.
namespace Android.Media
{
	public enum Stream { Music = 3 }

	public enum Tone { CdmaAlertCallGuard = 93, CdmaPip = 35 }

	public class ToneGenerator : Java.Lang.Object
	{
		public ToneGenerator(Stream streamType, int volume) { }

		public bool StartTone(Tone toneType, int durationMs)
		{
			StandIn.Device.Event("beep", 1000);
			return true;
		}

		public void Release() { }
	}
}

// Namespaces the app imports without using any of their types.
namespace Android.Hardware { internal static class Unused { } }
namespace Android.Icu.Text { internal static class Unused { } }
namespace AndroidX.Core.Content { internal static class Unused { } }
