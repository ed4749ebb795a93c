/*
 * Serialises a latitude and a longitude as strings; the longitude is written under the JSON name
 * long.
 */
using Newtonsoft.Json;

namespace AlneZa
{
	public class Gps
	{
		public string lat = string.Empty;
		[JsonProperty(PropertyName = "long")]
		public string longitude = string.Empty;
	}
}
