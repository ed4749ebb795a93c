/*
 * Describes one shipment in a reply: serial, expedition id, numeric weight, package list, sender
 * and recipient addresses. An error text comes alongside these fields.
 */
using System.Collections.Generic;

namespace AlneZa
{
	public class JsonRetourCode
	{
		public string serial = string.Empty;
		public string expedition_id = string.Empty;
		public double weight = 0;
		public List<JsonColis> packages = new List<JsonColis>();
		public JsonAdresse from = new JsonAdresse();
		public JsonAdresse to = new JsonAdresse();

		public string error = string.Empty;
	}
}
