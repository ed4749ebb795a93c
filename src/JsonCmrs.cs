/*
 * Holds a list of JsonLdv records plus an error text, both starting empty.
 */
using System.Collections.Generic;

namespace AlneZa
{
	public class JsonCmrs
	{
		public List<JsonLdv> data = new List<JsonLdv>();
		public string error = string.Empty;
	}
}
