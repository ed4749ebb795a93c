/*
 * Turns text into numbers and returns 0 when the text can't be read; it also formats doubles with
 * a set number of decimals. Parsing uses the current culture, so the double readers swap '.' and
 * ',' to accept either separator. FormatAbsoluDecimales rounds first, then pads or cuts the
 * culture-formatted string.
 */
using System;
using System.Globalization;

namespace AlneZa.Utils
{
	public static class ValeurXML
	{
		public static Double DoubleValFR(this string texte)
		{
			double x;
			// Every '.' becomes ',' before parsing. Where the comma is the decimal separator,
			// "3.5" therefore reads as 3.5. Any parse failure gives 0.
			string newText = texte.Replace(".",",");
			try
			{
				x = Double.Parse(newText);
			}
			catch (Exception)
			{
				x = 0.0;
			}
			return x;
		}

		public static Double DoubleValAlways(string texte)
		{
			if (texte.Length == 0) return 0;
			double x = 0;
			string newText = texte;
			try
			{
				x = Double.Parse(newText, NumberStyles.Float);
				// A zero result, or text that throws, is parsed again with '.' and ',' swapped. If
				// that TryParse fails, x stays at 0.
				if (x == 0)
				{
					// ca ne passe pas ====> essai inverse
					if (texte.IndexOf(".") >= 0)
					{
						newText = texte.Replace(".", ",");
						x = Double.Parse(newText, NumberStyles.Float);
					}
					else
						if (texte.IndexOf(",") >= 0)
					{
						newText = texte.Replace(",", ".");
						x = Double.Parse(newText, NumberStyles.Float);
					}
				}
			}
			catch (Exception)
			{
				if (texte.IndexOf(".") >= 0)
				{
					newText = texte.Replace(".", ",");
					Double.TryParse(newText, NumberStyles.Float, null, out x);
				}
				else if (texte.IndexOf(",") >= 0)
				{
					newText = texte.Replace(",", ".");
					Double.TryParse(newText, NumberStyles.Float, null, out x);
				}
				else
				{
					x = 0.0;
				}
			}
			return x;
		}

		public static int IntVal(this string texte)
		{
			int resInt;
			if (!Int32.TryParse(texte, out resInt))
			{
				return 0;
			}
			return resInt;
		}

		public static long LongVal(string texte)
		{
			long resInt;
			if (!Int64.TryParse(texte, out resInt))
			{
				return 0;
			}
			return resInt;
		}

		public static string FormatAbsoluDecimales(this Double valeur, int decimales)
		{
			// CONVERSION facon C
			Double unNumber = valeur;
			string res;
			int ipt;

			if (decimales > 0)
			{
				Double facteur = 1;
				for (int i = 0; i < decimales; i++)
				{
					facteur *= 10;
				}
				Double x = unNumber * facteur;
				Double xinf = Math.Floor(x);
				Double xsup = Math.Ceiling(x);
				// The ceiling is chosen only when it is strictly closer, so halves round down: 2.5
				// with 0 decimals gives "2", and -2.5 gives "-3".
				if ((xsup - x) < (x - xinf))
				{
					x = xsup;
				}
				else
				{
					x = xinf;
				}
				unNumber = x / facteur;
			}
			else
			{
				Double xinf = Math.Floor(unNumber);
				Double xsup = Math.Ceiling(unNumber);
				if ((xsup - unNumber) < (unNumber - xinf))
				{
					return xsup.ToString();
				}
				else
				{
					return xinf.ToString();
				}
			}

			res = unNumber.ToString();
			ipt = res.IndexOf(".", 0);
			if (ipt < 0)
			{
				ipt = res.IndexOf(",", 0);
			}
			if (ipt >= 0)
			{
				int iEpt = res.IndexOf("E", 0);
				if (iEpt < 0)
				{
					iEpt = res.IndexOf("e", 0);
				}
				int lres = res.Length;
				// newLen is the length that leaves exactly decimales digits after the separator.
				// For example, 1.5 with 3 decimals has ipt 1 and newLen 5, so "1.5" is padded to
				// "1.500".
				int newLen = ipt + decimales + 1;
				// notation scientifique a traiter
				if (iEpt > 0)
				{
					string ent = res.Substring(0, iEpt);
					string suf = res.Substring(iEpt, lres - iEpt);
					if (ent.Length > newLen)
					{
						res = ent.Substring(0, newLen);
					}
					else if (ent.Length < newLen)
					{
						res = ent;
						int ll = newLen - ent.Length;
						for (int i = 0; i < ll; i++)
						{
							res += "0";
						}
					}
					res += suf;
				}
				else
				{
					if (lres > newLen)
					{
						res = res.Substring(0, newLen);
					}
					else if (lres < newLen)
					{
						int manque = newLen - lres;
						for (int i = 0; i < manque; i++)
						{
							res += "0";
						}
					}
					int ll;
					if (ipt > 0)
					{
						ll = (int)(decimales - (res.Length - ipt - 1));
					}
					else
					{
						res += NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
						ll = decimales;
					}
					for (int i = 0; i < ll; i++)
					{
						res += "0";
					}
				}
			}
			else
			{
				// non trouve comme separateur décimal
				int iEpt = res.IndexOf("E", 0);
				if (iEpt < 0)
				{
					iEpt = res.IndexOf("e", 0);
				}
				// A result with no separator gets the culture's separator plus decimales zeros.
				// With a '.' culture and 2 decimals, "2" becomes "2.00" and "1E+20" becomes
				// "1.00E+20".
				if (iEpt > 0)
				{
					string ent = res.Substring(0, iEpt);
					string suf = res.Substring(iEpt);
					res = ent;
					res += NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
					for (int i = 0; i < decimales; i++)
					{
						res += "0";
					}
					res += suf;
				}
				else
				{
					if (decimales > 0)
					{
						res += NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
						for (int i = 0; i < decimales; i++)
						{
							res += "0";
						}
					}
				}
			}
			return res;
		}
	}
}
