/*
 * Pairs a serial with a type string, both empty by default.
 */
namespace AlneZa
{
	public class SerialType
	{
		public string serial = string.Empty;
		public string type = string.Empty;
	}
}
