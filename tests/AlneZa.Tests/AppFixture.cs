using System;
using System.IO;

namespace AlneZa.Tests
{
	/// <summary>Starts the stand-in phone once, on a fresh data folder, for the tests that call the app's code directly.</summary>
	internal static class AppFixture
	{
		static readonly object verrou = new object();
		static bool demarre;

		public static void Boot()
		{
			lock (verrou)
			{
				if (demarre) return;
				StandIn.Device.Boot(Path.Combine(Path.GetTempPath(), "alneza-tests-" + Guid.NewGuid().ToString("N")), typeof(App).Assembly);
				demarre = true;
			}
		}
	}
}
