using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Server;
using Xunit;

namespace AlneZa.Tests
{
	/// <summary>The stand-in web services, started once for the test process on a copy of their data file.</summary>
	internal static class WebServices
	{
		static readonly Lazy<WebServer> server = new Lazy<WebServer>(() =>
		{
			var data = Path.Combine(Path.GetTempPath(), "alneza-server-" + Guid.NewGuid().ToString("N") + ".json");
			File.Copy(Path.Combine(AppContext.BaseDirectory, "server-data.json"), data);
			return WebServer.Start(0, data, Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
		});

		public static int Port => server.Value.Port;

		public static System.Collections.Generic.IReadOnlyList<string> Log => server.Value.Log;

		/// <summary>Waits (10 s at most) for a line of the server's log that matches the pattern, and returns its match.</summary>
		public static Match Logged(string pattern)
		{
			for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(50))
			{
				var match = server.Value.Log.Select(l => Regex.Match(l, pattern)).LastOrDefault(m => m.Success);
				if (match != null) return match;
			}
			Assert.Fail("the server logged no line like " + pattern + ":\n" + string.Join("\n", server.Value.Log));
			return null;
		}

		/// <summary>A phone logged in with that user, on the menu (past the user's login message, if any).</summary>
		public static Phone LoggedIn(string login = "chauffeur", string password = "secret", Action<string> prepare = null)
		{
			var phone = Phone.Ready(proxyPort: Port, prepare: prepare);
			phone.Do("check checkBox_CGU");
			phone.Do("type editText_Login " + login);
			phone.Do("type editText_Mdp " + password);
			phone.Do("tap button_Connect");
			phone.Wait(login == "livreur" ? "-- dialog: Message --" : "== AlneZa ==");
			if (login == "livreur") phone.Do("tap OK");
			return phone;
		}
	}
}
