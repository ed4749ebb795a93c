/*
 * Links a resource, given by its type and content, to an expedition id.
 */
namespace AlneZa
{
	public class JsonLink
	{
		public string expedition_id = string.Empty;
		public string resource_type = string.Empty;
		public string resource_content = string.Empty;
	}
}
