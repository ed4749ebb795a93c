/*
 * Tests the text helpers used to save queues and positions: tagged-element reading and writing,
 * decimal-comma number parsing and formatting, day-number date conversion and barcode
 * end-character handling. Parallel test runs are switched off for the whole assembly, so these
 * tests and the phone-driven ones never overlap.
 */
using System;
using System.Globalization;
using AlneZa.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneZa.Tests
{
	/// <summary>The text formats the queues and positions are saved in, read back in the device's fr-FR locale.</summary>
	public class UtilsTests
	{
		/// <summary>
		/// Each test's constructor boots the app environment first, which is why 1.5 is formatted
		/// as 1,5 below.
		/// </summary>
		public UtilsTests() => AppFixture.Boot();

		[Fact]
		public void StringXML_reads_back_what_Formatte_writes()
		{
			string texte = "a".Formatte("_X") + "b".Formatte("_X") + 12.Formatte("_N") + 1.5.Formatte("_D");

			Assert.Equal(new[] { "a", "b" }, StringXML.AnalyseObjets(texte, "_X"));
			// A stray closing tag before the first element is ignored.
			Assert.Equal(new[] { "a" }, StringXML.AnalyseObjets("</_X>" + "a".Formatte("_X"), "_X"));
			Assert.Equal("1,5", StringXML.InnerText(texte, "_D"));
			Assert.Equal("a", StringXML.FindBalise("_X", texte));
			Assert.Equal("12", StringXML.InnerText(texte, "_N"));
			// An absent tag yields an empty string, whereas FindBalise yields null.
			Assert.Equal("", StringXML.InnerText(texte, "_ABSENT"));
			Assert.Empty(StringXML.AnalyseObjets("", "_X"));
			// InnerText skips the attributes of the opening tag; FindBalise only matches the bare tag.
			Assert.Equal("b", StringXML.InnerText("<_Y id=\"1\">b</_Y>", "_Y"));
			Assert.Null(StringXML.FindBalise("_Y", "<_Y id=\"1\">b</_Y>"));
		}

		[Fact]
		public void ValeurXML_parses_and_formats_with_a_decimal_comma()
		{
			// DoubleValFR accepts either separator, and unparsable text gives 0; IntVal also gives
			// 0 on trailing characters.
			Assert.Equal(12.5, "12.5".DoubleValFR());
			Assert.Equal(12.5, "12,5".DoubleValFR());
			Assert.Equal(0, "abc".DoubleValFR());
			Assert.Equal(7, "7".IntVal());
			Assert.Equal(0, "7x".IntVal());
			Assert.Equal(2.5, ValeurXML.DoubleValAlways("2.5"));
			var culture = CultureInfo.CurrentCulture;
			// Under en-US a comma would be a group separator, yet DoubleValAlways still reads 12,5
			// as 12.5.
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			try
			{
				Assert.Equal(12.5, ValeurXML.DoubleValAlways("12,5"));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}

			// The value is padded to exactly n decimals, with a comma separator.
			Assert.Equal("12,000", 12.0.FormatAbsoluDecimales(3));
			Assert.Equal("3,14", 3.14159.FormatAbsoluDecimales(2));
			Assert.Equal("48,856600", 48.8566.FormatAbsoluDecimales(6));
			// 2.5 gives 2 while 2.6 gives 3, so a midpoint is not rounded up.
			Assert.Equal("2", 2.5.FormatAbsoluDecimales(0));
			Assert.Equal("3", 2.6.FormatAbsoluDecimales(0));
		}

		[Fact]
		public void DateXML_turns_a_date_into_a_day_number_and_back()
		{
			// 1 January 2000 is Julian day 2451545, and year 0 is rejected with -1.
			Assert.Equal(2451545, DateXML.JourJulien(2000, 1, 1));
			Assert.Equal(-1, DateXML.JourJulien(0, 1, 1));
			// The time of day is added as a fraction: 6 h is 0.25 day.
			Assert.Equal(2451545.25, DateXML.JourNumerique(new DateTime(2000, 1, 1, 6, 0, 0)));

			var date = new DateTime(2026, 12, 14, 1, 52, 3);
			Assert.Equal(date, DateXML.JourNumerique(date).DateFromDouble());
			// 15 October 1582, the first Gregorian day, converts back unchanged.
			Assert.Equal(new DateTime(1582, 10, 15), DateXML.DateFromJour(DateXML.JourJulien(1582, 10, 15)));
		}

		[Fact]
		public void BarcodeDelimiter_treats_only_space_and_tab_as_real_end_characters()
		{
			// The displayed and translated choice arrays are parallel and must stay the same
			// length.
			Assert.Equal(BarcodeDelimiter.DISPLAYED_CHOICES.Length, BarcodeDelimiter.TRANSLATED_CHOICES.Length);
			Assert.True(BarcodeDelimiter.IsEmptyChar("Enter"));
			Assert.True(BarcodeDelimiter.IsEmptyChar("KTab"));
			Assert.False(BarcodeDelimiter.IsEmptyChar(" "));
			Assert.False(BarcodeDelimiter.IsEmptyChar("\t"));
			Assert.False(BarcodeDelimiter.IsEmptyChar(";"));
			Assert.Equal("A\\u000DB\\u0009", "A\rB\t".ReplaceCtrl());
			Assert.Equal("\U0001F600\\u000D", "\U0001F600\r".ReplaceCtrl());
		}
	}
}
