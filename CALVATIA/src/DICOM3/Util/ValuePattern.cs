/*
 * Shared regular expressions for validating DICOM string values and extracting their fields. Most
 * come as an Is pattern and a plain one, often with identical text. The FromDate, FromTime and
 * FromDateTime patterns use lookbehinds to pull one field out of a longer value. Space and NUL
 * padding is matched by lookarounds, so Match.Value excludes it.
 */
using System;
using System.Text.RegularExpressions;

namespace CALVATIA.DICOM3.Util
{
	public static class ValuePattern
	{
		/// <summary>
		/// 045Y matches, but 45Y and 045y do not, since both ends are anchored.
		/// </summary>
		public static readonly Regex IsAge = new Regex (@"^[0-9]{3,3}[YMWD]$");

		public static readonly Regex Age = new Regex (@"^[0-9]{3,3}[YMWD]$");

		/// <summary>
		/// Only spaces or NULs may surround the content, and spaces may only sit between printable
		/// characters, so "  STORE SCP " yields STORE SCP, while any other character anywhere
		/// leaves no match.
		/// </summary>
		public static readonly Regex IsApplicationEntity = new Regex (@"(?<=^[\ \x00]*)[!-~](([!-~]|\ +[!-~])*)(?=([\ \x00]*$))");

		public static readonly Regex ApplicationEntity = new Regex (@"(?<=^[\ \x00]*)[!-~](([!-~]|\ +[!-~])*)(?=([\ \x00]*$))");

		/// <summary>
		/// Same structure as the application-entity pattern, limited to digits, capital letters and
		/// underscore.
		/// </summary>
		public static readonly Regex IsCode = new Regex(@"(?<=^[\ \x00]*)[0-9A-Z_](([0-9A-Z_]|\ +[0-9A-Z_])*)(?=([\ \x00]*$))");

		public static readonly Regex Code = new Regex(@"(?<=^[\ \x00]*)[0-9A-Z_](([0-9A-Z_]|\ +[0-9A-Z_])*)(?=([\ \x00]*$))");

		/// <summary>
		/// " -1.5e3 " yields -1.5e3; .5 and 1. are also accepted.
		/// </summary>
		public static readonly Regex IsDecimal = new Regex(@"(?<=^[\ \x00]*)[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][-+]?[0-9]+)?(?=([\ \x00]*$))|(?=([\ \x00]+$))$");

		public static readonly Regex Decimal = new Regex(@"(?<=^[\ \x00]*)[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][-+]?[0-9]+)?(?=([\ \x00]*$))|(?=([\ \x00]+$))$");

		public static readonly Regex IsYear = new Regex("^[0-9]{4}$");

		/// <summary>
		/// Unlike IsYear it has no end anchor, so it returns the first four digits of a longer
		/// value.
		/// </summary>
		public static readonly Regex Year = new Regex("^[0-9]{4}");

		public static readonly Regex IsMonth = new Regex(@"^(0[1-9]|1[0-2])$");

		public static readonly Regex Month = new Regex(@"^(0[1-9]|1[0-2])$");

		/// <summary>
		/// The lookbehind requires four digits from the start, so this returns the fifth and sixth
		/// characters, and only if they are 01 to 12.
		/// </summary>
		public static readonly Regex MonthFromDate = new Regex(@"(?<=^[0-9]{4})(0[1-9]|1[0-2])");

		public static readonly Regex IsDay = new Regex("^(3[01]|[12][0-9]|0[1-9])$");
		
		public static readonly Regex Day = new Regex("^(3[01]|[12][0-9]|0[1-9])$");
		
		/// <summary>
		/// The day is checked only against 01 to 31, without reference to the month.
		/// </summary>
		public static readonly Regex DayFromDate = new Regex("(?<=^[0-9]{4}(0[1-9]|1[0-2]))(3[01]|[12][0-9]|0[1-9])");

		public static readonly Regex IsDate = new Regex("^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])$");

		/// <summary>
		/// There is no end anchor, so characters after the eight digits are ignored; read the parts
		/// from the Year, Month and Day groups.
		/// </summary>
		public static readonly Regex Date = new Regex(@"(?<Year>^[0-9]{4})(?<Month>(0[1-9]|1[0-2]))(?<Day>(3[01]|[12][0-9]|0[1-9]))");

		public static readonly Regex IsHour = new Regex(@"^([01][0-9]|2[0-3])$");

		public static readonly Regex Hour = new Regex(@"^([01][0-9]|2[0-3])$");

		public static readonly Regex HourFromTime = new Regex(@"^([01][0-9]|2[0-3])");

		public static readonly Regex HourFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9]))([01][0-9]|2[0-3])");

		public static readonly Regex IsMinute = new Regex("^[0-5][0-9]$");

		public static readonly Regex MinuteFromTime = new Regex("(?<=^([01][0-9]|2[0-3]))[0-5][0-9]");

		public static readonly Regex MinuteFromDateTime = new Regex("(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3]))[0-5][0-9]");

		public static readonly Regex IsSecond = new Regex(@"^[0-5][0-9]$");

		public static readonly Regex Second = new Regex(@"^[0-5][0-9]$");

		public static readonly Regex SecondFromTime = new Regex(@"(?<=^([01][0-9]|2[0-3])([0-5][0-9]))[0-5][0-9]");

		public static readonly Regex SecondFromDateTime = new Regex("(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3])([0-5][0-9]))[0-5][0-9]");

		/// <summary>
		/// A dot may carry up to six digits, so . and .123456 match; without a dot, only the empty
		/// string does.
		/// </summary>
		public static readonly Regex IsMillisecond = new Regex(@"^(\.)?(?(1)[0-9]{0,6}|$)$");

		public static readonly Regex Millisecond = new Regex(@"^(\.)?(?(1)[0-9]{0,6}|$)$");

		/// <summary>
		/// The match includes the dot, so "123045.25 " yields .25; the match is empty when no
		/// fraction follows, and seven fraction digits give no match.
		/// </summary>
		public static readonly Regex MillisecondFromTime = new Regex(@"(?<=^([01][0-9]|2[0-3])([0-5][0-9][0-5][0-9]))(?<dot>\.)?(?(dot)[0-9]{0,6}|(?=([\ \x00]*$)))(?=([\ \x00]*$))");

		public static readonly Regex MillisecondFromDateTime = new Regex(@"(?<=^[0-9]{4}(0[1-9]|1[0-2])(3[01]|[12][0-9]|0[1-9])([01][0-9]|2[0-3])([0-5][0-9])([0-5][0-9]))(?<dot>\.)?(?(dot)[0-9]{0,6}|(?=([\ \x00]*$)))(?=([\ \x00]*$))");

		/// <summary>
		/// 12, 1230 and 123045.5 pass, each optionally padded; 123 fails because a minute needs two
		/// digits.
		/// </summary>
		public static readonly Regex IsTime = new Regex(@"^([01][0-9]|2[0-3])((?=([\ \x00]*$))|([0-5][0-9])((?=([\ \x00]*$))|([0-5][0-9])(?<dot>\.)?(?(dot)[0-9]{0,6}|(?=([\ \x00]*$)))))(?=([\ \x00]*$))");

		/// <summary>
		/// Groups after the last field present are unsuccessful, so check Group.Success before
		/// reading them.
		/// </summary>
		public static readonly Regex Time = new Regex(@"(?<Hour>^([01][0-9]|2[0-3]))((?=([\ \x00]*$))|(?<Minute>[0-5][0-9])((?=([\ \x00]*$))|(?<Second>[0-5][0-9])(?<Millisecond>(?<dot>\.)?(?(dot)[0-9]{0,6}|(?=([\ \x00]*$))))))(?=([\ \x00]*$))");

		/// <summary>
		/// Accepts +0000 to +1400 and -0001 to -1200, with minutes 00 to 59; the negative lookahead
		/// rejects -0000.
		/// </summary>
		public static readonly Regex IsOffsetFromUTC = new Regex("^([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))$");

		public static readonly Regex OffsetFromUTC = new Regex("^([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))$");

		/// <summary>
		/// Unanchored, so it finds the first valid offset anywhere in a date-time value.
		/// </summary>
		public static readonly Regex OffsetFromUTCFromDateTime = new Regex(@"([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))");

		/// <summary>
		/// After the four-digit year, month, day, hour, minute, second and a dotted fraction of up
		/// to six digits may follow in that order; the value can stop after any field, ending in
		/// padding or in an offset followed only by padding.
		/// </summary>
		public static readonly Regex IsDateTime = new Regex(@"^[0-9]{4}((?=([\ \x00]*$))|(0[1-9]|1[0-2])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|(3[01]|[12][0-9]|0[1-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|([01][0-9]|2[0-3])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|\.[0-9]{0,6}|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))((?=([\ \x00]*$))|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))");

		/// <summary>
		/// An offset lands in the group for the position where it appears: for a year followed by
		/// +0100, Month holds +0100 and Offset is empty.
		/// </summary>
		public static readonly Regex DateTime = new Regex(@"(?<Year>^[0-9]{4})(?<Month>(?=([\ \x00]*$))|(0[1-9]|1[0-2])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Day>(?=([\ \x00]*$))|(3[01]|[12][0-9]|0[1-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Hour>(?=([\ \x00]*$))|([01][0-9]|2[0-3])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Minute>(?=([\ \x00]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Second>(?=([\ \x00]*$))|([0-5][0-9])|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Millisecond>(?=([\ \x00]*$))|\.[0-9]{0,6}|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))(?<Offset>(?=([\ \x00]*$))|(([+](1400|([0][0-9]|[1][0-3])[0-5][0-9])|[-](?!0000)(1200|([0][0-9]|[1][0-1])[0-5][0-9]))(?=([\ \x00]*$))))");

		/// <summary>
		/// Runs of digits separated by dots; a leading dot, a trailing dot or two dots in a row
		/// give no match.
		/// </summary>
		public static readonly Regex IsUID = new Regex(@"^[0-9](([0-9]|\.[0-9])*)(?=([\ \x00]*$))");

		public static readonly Regex UID = new Regex(@"^[0-9](([0-9]|\.[0-9])*)(?=([\ \x00]*$))");

		/// <summary>
		/// Digits are optional, so an empty or all-padding value matches with an empty Match.Value.
		/// </summary>
		public static readonly Regex IsInteger = new Regex(@"(?<=^[\ \x00]*)[-+]?[0-9]*(?=([\ \x00]*$))");

		public static readonly Regex Integer = new Regex(@"(?<=^[\ \x00]*)[-+]?[0-9]*(?=([\ \x00]*$))");
	}
}
