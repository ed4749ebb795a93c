/*
 * Holds one parcel's barcode together with its current scan state.
 */
namespace AlneZa
{
	public class Colis
	{
		public enum EtatColis { NonScanne, Absent, Present, Litige, Inconnu }

		public string CodeBarre { get; set; }
		public EtatColis Etat { get; set; }
	}
}
