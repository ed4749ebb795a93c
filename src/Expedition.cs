/*
 * Models one shipment: sender and recipient as tagged text, its parcels, weight, note and photos.
 * Completion compares the count of parcels in the Present or Litige state with the total, so an
 * empty parcel list counts as complete. The two address helpers read the same four tags from their
 * own field.
 */
using System.Collections.Generic;

using AlneZa.Utils;

namespace AlneZa
{
	public class Expedition
	{
		public string Identifiant { get; set; } = string.Empty;
		public string Expediteur { get; set; } = string.Empty;
		public string Destinataire { get; set; } = string.Empty;
		public List<Colis> LesColis { get; set; } = new List<Colis>();
		public double Poids { get; set; }
		public string Note { get; set; } = string.Empty;
		public List<Photo> LesPhotos { get; set; } = new List<Photo>();

		public bool IsComplete()
		{
			return ScannesCount() == LesColis.Count;
		}

		public int Count()
		{
			return LesColis.Count;
		}

		public int ScannesCount()
		{
			int nbScannes = 0;
			foreach (Colis unColis in LesColis)
			{
				// Litige counts as scanned too. For example, parcels Present, Litige and NonScanne
				// give 2 of 3, so IsComplete is false.
				if (unColis.Etat == Colis.EtatColis.Present || unColis.Etat == Colis.EtatColis.Litige)
				{
					nbScannes = nbScannes + 1;
				}
			}

			return nbScannes;
		}

		public string AdresseExpediteur()
		{
			string retour = string.Empty;

			// Each tag's inner text is followed by a space, so the result ends in a space even
			// when a tag yields nothing.
			retour += StringXML.InnerText(Expediteur, "NOM") + " ";
			retour += StringXML.InnerText(Expediteur, "ADR") + " ";
			retour += StringXML.InnerText(Expediteur, "ZIP") + " ";
			retour += StringXML.InnerText(Expediteur, "VIL") + " ";
			return retour;
		}

		public string AdresseDestinataire()
		{
			string retour = string.Empty;

			retour += StringXML.InnerText(Destinataire, "NOM") + " ";
			retour += StringXML.InnerText(Destinataire, "ADR") + " ";
			retour += StringXML.InnerText(Destinataire, "ZIP") + " ";
			retour += StringXML.InnerText(Destinataire, "VIL") + " ";
			return retour;
		}
	}
}
