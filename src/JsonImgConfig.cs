/*
 * Holds a maximum image width and height, both defaulting to 1024.
 */
namespace AlneZa
{
	public class JsonImgConfig
    {
		public int max_width = 1024;
		public int max_height = 1024;
	}
}
