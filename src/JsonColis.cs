/*
 * Wraps one parcel serial number as a string, empty by default.
 */
namespace AlneZa
{
	public class JsonColis
	{
		public string serial = string.Empty;
	}
}
