/*
 * Reads and writes XML-like text by plain string search. FindBalise and InnerText return the text
 * between an opening tag and the first closing tag after it. AnalyseObjets calls FindBalise
 * repeatedly to collect successive occurrences in order. The Formatte overloads wrap a value's
 * default ToString in a pair of tags.
 */
using System;
using System.Collections.Generic;

namespace AlneZa.Utils
{
	public static class StringXML
	{
		public static List<string> AnalyseObjets(string texte, string bal)
		{
			List<string> res = new List<string>();
			String texte1 = texte;
			int vLength = texte1.Length;
			// Empty input returns an empty list without searching.
			bool fin = (vLength > 0);
			while (fin)
			{
				string findval = StringXML.FindBalise(bal, texte1);
				if (findval == null)
				{
					fin = false;
					break;
				}
				else
				{
					res.Add(findval);
					string balEnd = "</" + bal + ">";
					// The text is cut just after the closing tag so the next pass finds the next
					// element. For "<a>1</a><a>2</a>" with bal "a", the result is ["1", "2"].
					int lensuite = texte1.IndexOf(balEnd, texte1.IndexOf("<" + bal + ">"));
					if (lensuite > 0)
					{
						string s = texte1.Substring(lensuite + balEnd.Length);
						texte1 = s;
						fin = texte1.Length > 0;
					}
					continue;
				}
			}
			return res;
		}

		public static string FindBalise(string valeur, string entree)
		{
			string val1 = "<" + valeur + ">";
			int p1 = entree.IndexOf(val1);
			if (p1 >= 0)
			{
				string val2 = "</" + valeur + ">";
				int p2 = entree.IndexOf(val2, p1);
				if (p2 > 0)
				{
					int lVal1 = val1.Length;
					string res = entree.Substring(p1 + lVal1, p2 - p1 - lVal1);
					return res;
				}
			}
			// Null means the opening or closing tag is missing; AnalyseObjets stops on it.
			return null;
		}

		public static string InnerText(string texte, string balise)
		{
			// Only the start of the tag is matched, so attributes are allowed. The content begins
			// after the first '>' that follows, so "<x id=1>v</x>" yields "v".
			string val1 = "<" + balise;
			int p1 = texte.IndexOf(val1);
			if (p1 >= 0)
			{
				string val2 = "</" + balise + ">";
				int p2 = texte.IndexOf(val2, p1);
				if (p2 > 0)
				{
					int p3 = texte.IndexOf(">", p1);
					if (p3 >= 0)
					{
						string inner = texte.Substring(p3 + 1, p2 - p3 - 1);
						return inner;
					}
				}
			}
			return "";
		}

		public static string Formatte(this string entree, string balise)
		{
			return "<" + balise + ">" + entree + "</" + balise + ">";
		}

		public static string Formatte(string entree, string balise, string tag)
		{
			return "<" + balise + " " + tag + ">" + entree + "</" + balise + ">";
		}

		public static string Formatte(Int64 entree, string balise)
		{
			return "<" + balise + ">" + entree.ToString() + "</" + balise + ">";
		}

		public static string Formatte(this int entree, string balise)
		{
			return "<" + balise + ">" + entree.ToString() + "</" + balise + ">";
		}

		public static string Formatte(this Double entree, string balise)
		{
			return "<" + balise + ">" + entree.ToString() + "</" + balise + ">";
		}

		public static string Formatte(bool entree, string balise)
		{
			return "<" + balise + ">" + entree.ToString() + "</" + balise + ">";
		}

	}
}
