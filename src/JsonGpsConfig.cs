/*
 * Holds two GPS settings, delay and max, which default to 180 and 500.
 */
namespace AlneZa
{
	public class JsonGpsConfig
	{
		public int delay = 180;
		public int max = 500;
	}
}
