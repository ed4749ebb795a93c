/*
 * Groups the GPS and image settings, each created with its own default values.
 */
namespace AlneZa
{
	public class JsonConfiguration
    {
        public JsonGpsConfig gps = new JsonGpsConfig();
        public JsonImgConfig image = new JsonImgConfig();
    }
}
