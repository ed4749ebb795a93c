/*
 * Groups serial and type pairs into retrievals, relay and delivery lists. A single validation
 * block with a note, date, GPS position, photos and signature sits alongside them.
 */
using System.Collections.Generic;

namespace AlneZa
{
	public class JsonResult
	{
		public List<SerialType> retrievals = new List<SerialType>();
		public List<SerialType> relay = new List<SerialType>();
		public List<SerialType> delivery = new List<SerialType>();

		public JsonValidation validation = new JsonValidation();
	}
}
