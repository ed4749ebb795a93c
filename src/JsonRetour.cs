/*
 * Holds only an error text. MenuActivity's crash upload treats an empty one as success.
 */
namespace AlneZa
{
	public class JsonRetour
	{
		public string error = string.Empty;
	}
}
