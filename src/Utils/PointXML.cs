/*
 * Holds one point as public mutable fields: a longitude, a latitude, and a time stored as a
 * double.
 */
namespace AlneZa.Utils
{
    public class PointXML
    {
        public double longitude;
        public double latitude;
        public double date;
        public PointXML() 
        {
        }
        
        public PointXML(double t, double lon, double lat) {
            this.date = t;
            this.longitude = lon;
            this.latitude = lat;
        }
    }
}
