/*
 * One dated position with latitude and longitude as strings; the longitude uses the JSON name
 * long.
 */
using Newtonsoft.Json;

namespace AlneZa
{
	public class JsonLocation
	{
		public string lat = string.Empty;
		[JsonProperty(PropertyName = "long")]
		public string longitude = string.Empty;
		public string date = string.Empty;
	}
}
