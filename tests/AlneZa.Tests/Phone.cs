using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>
	/// A phone in the test's process: the app and the stand-in device are loaded afresh, as a new app
	/// process would be, on a data folder of their own; the test drives it with the device's commands.
	/// </summary>
	internal sealed class Phone : IDisposable
	{
		public const string Permissions = "{\"permission android.permission.ACCESS_FINE_LOCATION\":\"granted\",\"permission android.permission.CAMERA\":\"granted\",\"permission android.permission.ACCESS_BACKGROUND_LOCATION\":\"granted\"}";
		readonly Func<string, string> execute;

		public string DataDir { get; }
		public string Screen { get; private set; }

		/// <summary>Starts the app on that data folder (a new one by default); the app's web calls go to that proxy port.</summary>
		public Phone(string dataDir = null, int proxyPort = 1)
		{
			DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "alneza-phone-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(DataDir);
			HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
			var process = new AppProcess(Path.GetDirectoryName(typeof(Phone).Assembly.Location));
			var app = process.LoadFromAssemblyName(new AssemblyName("AlneZa"));
			var session = process.LoadFromAssemblyName(new AssemblyName("Android")).GetType("StandIn.Session").GetMethod("Start").Invoke(null, new object[] { DataDir, app });
			execute = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), session, "Execute");
			Screen = execute("screen");
		}

		/// <summary>A phone whose permissions were granted before, with these preferences (JSON) already stored, and whatever else prepare leaves in its data folder.</summary>
		public static Phone Ready(string preferences = "{}", int proxyPort = 1, Action<string> prepare = null)
		{
			var dir = Path.Combine(Path.GetTempPath(), "alneza-phone-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "device.json"), Permissions);
			File.WriteAllText(Path.Combine(dir, "preferences.json"), preferences);
			prepare?.Invoke(dir);
			return new Phone(dir, proxyPort);
		}

		public string Do(string command) => Screen = execute(command);

		/// <summary>Waits (10 s at most) until the screen shows the text.</summary>
		public string Wait(string text)
		{
			Screen = execute("wait " + text);
			Assert.False(Screen.StartsWith("!!"), Screen);
			return Screen;
		}

		/// <summary>From the menu: picks that row of the settings' barcode end characters, then comes back to the menu.</summary>
		public void EndCharacter(int choice)
		{
			Do("menu Paramètres");
			Do("menu Caractère de fin de code-barre");
			Do("select spinner_bc_end " + choice);
			Do("tap buttonSave");
			Do("back");
		}

		public void Dispose() => execute("quit");

		sealed class AppProcess : AssemblyLoadContext
		{
			readonly string dir;

			public AppProcess(string dir) { this.dir = dir; }

			/// <summary>The app and the stand-in hold the process's state, so they are loaded again; the rest is shared.</summary>
			protected override Assembly Load(AssemblyName name) =>
				name.Name == "AlneZa" || name.Name == "Android" ? LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll")) : null;
		}
	}
}
