using System.Text;

namespace AlneZa.Utils
{
	public static class BarcodeDelimiter
	{
		public static readonly string[] DISPLAYED_CHOICES = { "Enter", "Space", "Tab", "Keyboard Enter", "Keyboard Space", "Keyboard Tab", "Null" };
		/// <summary>
		/// Index-aligned with DISPLAYED_CHOICES; the stored value is looked up at the same
		/// position.
		/// </summary>
		public static readonly string[] TRANSLATED_CHOICES = { "Enter", " ", "\t", "KEnter", "KSpace", "KTab", "Null" };

		/// <summary>
		/// See => http://stackoverflow.com/questions/8061542/detect-empty-upper-128-character
		/// Only Control behaviour
		/// </summary>
		/// <param name="s">char as string</param>
		/// <returns>true if empty, false otherwize</returns>
		public static bool IsEmptyChar(string s)
		{
			switch (s)
			{
				// Only the literal space and tab count as real characters; every named choice and
				// any unknown value is treated as empty.
				case "Enter": return true;
				case " ": return false;
				case "\t": return false;
				case "KEnter": return true;
				case "KSpace": return true;
				case "KTab": return true;
				case "Null": return true;
			}
			return false;
		}

		/// <summary>
		/// Replace Control as simple CtrlChar : "\uXXXX"
		/// </summary>
		/// <param name="input">string to filter</param>
		/// <returns>received string, controlled</returns>
		public static string ReplaceCtrl(this string input)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < input.Length; i++)
			{
				char ch = input[i];
				bool IsControl = char.IsControl(ch);
				int num = ch;
				if (IsControl)
				{
					sb.Append(string.Format("\\u{0:X4}", num));
				}
				else
				{
					sb.Append(ch);
				}
			}
			return sb.ToString();
		}

	}
}
