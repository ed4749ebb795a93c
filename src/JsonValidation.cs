/*
 * Holds a validation's note, date, GPS position, list of photo strings and signature string, all
 * starting empty.
 */
using System.Collections.Generic;

namespace AlneZa
{
	public class JsonValidation
    {
        public string note = string.Empty;
        public string date = string.Empty;
        public Gps gps = new Gps();
        public List<string> photos = new List<string>();
        public string signature = string.Empty;
	}
}
