/*
 * Gives the signed number of seconds between two dates; it is negative when fin is earlier.
 */
using System;

namespace AlneZa.Utils
{
    public static class DureeXML
    {
        public static double EcartSecondes(DateTime fin, DateTime debut)
        {
            TimeSpan span = fin - debut;
            return span.TotalSeconds;
        }
    }
}
