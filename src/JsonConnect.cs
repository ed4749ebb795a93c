/*
 * Carries a login, password and version as strings, all empty by default.
 */
namespace AlneZa
{
	public class JsonConnect
	{
		public string login = string.Empty;
		public string password = string.Empty;
		public string version = string.Empty;
	}
}
