/*
 * Converts between calendar dates and a day count, with an optional fraction of a day for the
 * time. JourJulien turns a year, month and day into a day number, and JourNumerique adds the time
 * as a fraction of a day. DateFromDouble reverses this by passing the integer part to DateFromJour
 * and the fraction to DureeFromDouble, then adding the two. No state is kept.
 */
using System;

namespace AlneZa.Utils
{
	public static class DateXML
	{
		public static Int64 JourJulien(int annee, int mois, int jour) 
		{
			long GREGORIAN = (15 + 31 * (10 + 12 * 1582));
			int B, a;
			int y = annee;
			// Year 0 is rejected with -1. Negative years are shifted up by one, so -1 enters the
			// formula as 0.
			if (y == 0) 
			{
				return -1;
			}
			else
			{
				if (y < 0) 
				{ 
					y++; 
				}
				if (mois > 2)
				{
					a = mois + 1;
				}
				else 
				{
					// January and February are counted as months 13 and 14 of the previous year.
					y--;
					a = mois + 13;
				}
				Int64 res = (Int64)(Math.Floor(365.25 * y) + Math.Floor(30.6001 * a) + jour + 1720995);
				// The century correction applies only when the date, encoded as jour + 31*(mois +
				// 12*annee), is at or after the same encoding of 15/10/1582, which is the
				// GREGORIAN value.
				if (jour + 31 * (mois + 12 * annee) >= GREGORIAN) 
				{ 
					B = (int)(0.01 * y);
					res += 2 - B + (int)(0.25 * B);
				}
				return res;
			}
		}

		public static Int64 JourJulien(DateTime uneDate)
		{
			return JourJulien(uneDate.Year, uneDate.Month, uneDate.Day);
		}
	
		public static Double JourNumerique(DateTime uneDate)
		{
			Int64 j = DateXML.JourJulien(uneDate);
			int h = uneDate.Hour;
			int m = uneDate.Minute;
			int s = uneDate.Second;

			double diviseur = 24;
			// For example, 14:30:00 adds 14/24 + 30/1440 = 0.6041666… to the day number.
			double res =  j + (double)h/diviseur;
			diviseur *= 60;
			res += (double)m/diviseur;
			diviseur *= 60;
			res += (double)s/diviseur;
			return res;
		}

		public static DateTime DateFromJour(Int64 julien) 
		{
			// Both day 0 and a date the DateTime constructor rejects give the current date and
			// time.
			if (julien == 0) 
			{ 
				return DateTime.Now;
			};
			Int64 JGREG = 2299161;
			Int64 jd, l, m, n, j;
			int d,mo, y;
			if (julien >= JGREG) 
			{
				Int64 t = (Int64)((julien - 1867216 - 0.25) / 36524.25);
				jd = julien + 1 + t - (Int64)(0.25 * t);
			}
			else 
			{ 
				jd = julien;
			}
			l = (Int64)(jd + 1524);
			n = (Int64)(6680 + (l - 2439870 - 122.1) / 365.25);
			j = (Int64)(365 * n + 0.25 * n);
			m = (Int64)((l - j) / 30.6001);
			d = (int)(l - j - (Int64)(30.6001 * m));
			mo = (int)(m - 1);
			if (mo > 12) mo = mo - 12;
			y = (int)(n - 4715);
			if (mo > 2) y--;
			if (y <= 0) y--;
			try
			{
				DateTime l_date = new DateTime(y, mo, d, 0, 0, 0, 0);
				return l_date;
			}
			catch (Exception)
			{
				// pas lisible correctement
			}
			return DateTime.Now;
		}

		public static DateTime DateFromDouble(this double x)
		{
			double t = Math.Floor(x);
			double reste = x - t;
			// t est la date sans l'heure
			Int64 lDate = (Int64)t;
			DateTime r = DateXML.DateFromJour(lDate);
			TimeSpan ts = DateXML.DureeFromDouble(reste);
			DateTime rr = r + ts;
			return rr;
		}


		public static TimeSpan DureeFromDouble(double x)
		{
			double r = x;
			double t = 24 * r;
			int heures = (int)(Math.Floor(t));
			// fractionnaire
			r = (t - heures);
			t = 60 * r;
			int minutes = (int)(Math.Floor(t));
			// fractionnaire
			r = t - minutes;
			t = 60 * r;
			int secondes = (int)(Math.Round(t));
			

			TimeSpan s = new TimeSpan(heures, minutes, secondes);
			return s;
		}
	}
}
