/*
 * Carries a name, street address, postal code, city, country and phone number as strings, each
 * empty by default.
 */
namespace AlneZa
{
	public class JsonAdresse
	{
		public string nom = string.Empty;
		public string address = string.Empty;
		public string postal = string.Empty;
		public string city = string.Empty;
		public string country = string.Empty;

		public string tel = string.Empty;
	}
}
