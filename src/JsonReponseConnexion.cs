/*
 * Holds a login reply: message, token, error text and a configuration block that keeps its
 * defaults if the reply omits it.
 */
namespace AlneZa
{
	public class JsonReponseConnexion
	{
		public string message = string.Empty;
		public string token = string.Empty;
		public string error = string.Empty;
		public JsonConfiguration configuration = new JsonConfiguration();
	}
}
