/*
 * Describes one consignment record: id, public URL, date, scanned and total package counts,
 * shipment count, total weight and type. Even the counts and the weight are kept as text.
 */
namespace AlneZa
{
	public class JsonLdv
	{
		public string cmr_id = string.Empty;
		public string public_url = string.Empty;
		public string date = string.Empty;
		public string nb_scanned_packages = string.Empty;
		public string nb_packages = string.Empty;
		public string nb_expeditions = string.Empty;
		public string total_weight = string.Empty;
		public string type = string.Empty;
	}
}
