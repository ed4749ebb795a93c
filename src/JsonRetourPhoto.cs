/*
 * Holds a public URL and an error text for a photo reply.
 */
namespace AlneZa
{
	public class JsonRetourPhoto
	{
		public string public_url = string.Empty;
		public string error = string.Empty;
	}
}
