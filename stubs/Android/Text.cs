// Stand-in of Android.Text: HTML turned into text with its links, input types and text-change events.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
	[Flags]
	public enum InputTypes { Null = 0, TextVariationNormal = 0 }

	[Flags]
	public enum FromHtmlOptions { ModeLegacy = 0, ModeCompact = 63 }

	public interface ISpanned : Java.Lang.ICharSequence { }

	public interface IEditable : Java.Lang.ICharSequence { }

	internal sealed class Spanned : Java.Lang.Object, ISpanned
	{
		readonly string text;
		internal readonly Dictionary<string, string> Links = new Dictionary<string, string>();

		public Spanned(string html)
		{
			foreach (Match m in Regex.Matches(html, "<a\\s+href=\"([^\"]*)\"\\s*>(.*?)</a>"))
			{
				Links[WebUtility.HtmlDecode(m.Groups[2].Value)] = WebUtility.HtmlDecode(m.Groups[1].Value);
			}
			text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
		}

		public override string ToString() => text;
	}

	public static class Html
	{
		public static ISpanned FromHtml(string source) => new Spanned(source);

		public static ISpanned FromHtml(string source, FromHtmlOptions flags) => new Spanned(source);
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
		public IEditable Editable { get; }
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod { }

	/// <summary>Lets the user follow the links of a text view (the device's "tap" on the link text).</summary>
	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();
	}
}
