/*
 * Carries all the crash details in the single text field datas.
 */
namespace AlneZa
{
	public class JsonCrashReport
	{
		public string datas = string.Empty;
	}
}
