// Stand-in storage of the phone: one JSON file of keys and values in the device's data folder
// (device settings, Preferences, SecureStorage).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace StandIn
{
	internal sealed class Store
	{
		readonly string path;
		readonly Dictionary<string, string> values;

		public Store(string path)
		{
			this.path = path;
			values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
		}

		public string Get(string key)
		{
			lock (values) return values.TryGetValue(key, out var value) ? value : null;
		}

		/// <summary>The rest of each key that starts with that prefix.</summary>
		public List<string> Keys(string prefix)
		{
			lock (values) return values.Keys.Where(k => k.StartsWith(prefix)).Select(k => k.Substring(prefix.Length)).ToList();
		}

		public void Set(string key, string value)
		{
			lock (values)
			{
				if (value == null) values.Remove(key);
				else values[key] = value;
				File.WriteAllText(path, JsonSerializer.Serialize(values));
			}
		}
	}
}
