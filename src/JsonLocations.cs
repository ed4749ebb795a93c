/*
 * Wraps a list of JsonLocation entries under a field named data.
 */
using System.Collections.Generic;

namespace AlneZa
{
	public class JsonLocations
	{
		public List<JsonLocation> data = new List<JsonLocation>();
	}
}
