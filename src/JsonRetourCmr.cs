/*
 * Holds a public URL and an error text, both empty by default.
 */
namespace AlneZa
{
	public class JsonRetourCmr
	{
		public string public_url = string.Empty;
		public string error = string.Empty;
	}
}
