/*
 * Maps a consignment-note record from JSON. Counts and weight stay strings, and the date is read
 * into a DateTime that defaults to the current time when absent. Two helpers format that date for
 * display as a time and a day.
 */
using System;

using Newtonsoft.Json;

namespace AlneZa
{
	public class LettreDeVoiture
	{
		[JsonProperty("cmr_id")]
		public string CmrId { get; set; } = string.Empty;
		[JsonProperty("public_url")]
		public string Url { get; set; } = string.Empty;

		[JsonProperty("date")]
		public DateTime Date { get; set; } = DateTime.Now;
		[JsonProperty("nb_expeditions")]
		public string NbExpeditions { get; set; } = string.Empty;
		[JsonProperty("nb_scanned_packages")]
		public string NbScannedPackages { get; set; } = string.Empty;
		[JsonProperty("nb_packages")]
		public string NbPackages { get; set; } = string.Empty;
		[JsonProperty("total_weight")]
		public string Poids { get; set; } = string.Empty;
		[JsonProperty("type")]
		public string Type { get; set; } = string.Empty;

		/// <summary>
		/// The time uses the 24-hour clock, so a quarter past two in the afternoon gives 14:15:00.
		/// </summary>
		public string GetTime()
		{
			return Date.ToString("HH:mm:ss");
		}

		public string GetDate()
		{
			return Date.ToString("dd/MM/yyyy");
		}
	}
}
