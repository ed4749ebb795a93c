/*
 * Carries a photo's type, content and encrypt values, all as strings.
 */
namespace AlneZa
{
	public class JsonPhoto
	{
		public string type = string.Empty;
		public string content = string.Empty;
		public string encrypt = string.Empty;
	}
}
