/*
 * Writes and reads iCalendar text lines for a CalDAV server, converts their string values to
 * dates, offsets, enums, numbers and URIs, and builds XML elements in the DAV-related namespaces.
 * On the write side, every typed Property overload ends up in the string overload, which
 * upper-cases the name, appends parameters through FormatParameters and ParamEncode, and escapes
 * the value with PropertyEncode unless told it is already escaped. On the read side, the
 * TextReader Property overload unfolds one logical line and splits it into name, parameters and
 * raw value, reversing the parameter quoting that ParamEncode applies. Date parsing uses the regex
 * fields and ConvertToTimeZone, which combines a fixed minute-offset table with the system's zone
 * data for the given date. That table is static and shared by all callers, and AddTimeZone can
 * extend it at run time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CalDav.Server.Contracts;

namespace TORTELIO.Storage.Server.CalDav
{
    /// <summary>
    /// Holds no per-call state; the only mutable shared data is the TimeZones table further down.
    /// </summary>
    public static class DavHelper
    {
        public const string PRODID = "-//zalsavex/iCal//caldav v1.0//EN";

        /// <summary>
        /// Used with the Element extension below, so that for example xDav.Element("href", "/a")
        /// builds an href element in the DAV: namespace.
        /// </summary>
        public static readonly XNamespace xDav = XNamespace.Get("DAV:");

        public static readonly XNamespace xCalDav = XNamespace.Get("urn:ietf:params:xml:ns:caldav");

        public static readonly XNamespace xApple = XNamespace.Get("http://apple.com/ns/ical/");

        public static readonly XNamespace xCS = XNamespace.Get("http://calendarserver.org/ns/");

        public static readonly XNamespace xCardDav = XNamespace.Get("urn:ietf:params:xml:ns:carddav");

        /// <summary>
        /// Writes "BEGIN:" plus the upper-cased name, so "vevent" becomes BEGIN:VEVENT; callers
        /// pair it with EndBlock using the same name.
        /// </summary>
        internal static void BeginBlock(this TextWriter wrtr, string name)
        {
            wrtr.WriteLine("BEGIN:" + name.ToUpper());
        }

        internal static void EndBlock(this TextWriter wrtr, string name)
        {
            wrtr.WriteLine("END:" + name.ToUpper());
        }

        /// <summary>
        /// Each item is escaped on its own before joining, and the result is passed on with
        /// encoded=true so the separating commas are not escaped again; ["a,b", "c"] is written as
        /// a\,b,c. A null sequence makes Select throw, while an empty one writes "NAME:" with no
        /// value.
        /// </summary>
        internal static void Property(this TextWriter wrtr, string name, IEnumerable<string> value)
        {
            wrtr.Property(name, string.Join(",", value.Select(PropertyEncode)), true);
        }

        private static string PropertyEncode(string value)
        {
            // Backslashes are doubled first so the backslashes added for ; and , are not doubled
            // again; a;b, a newline, then c,d becomes a\;b\nc\,d.
            return value
                .Replace(@"\", @"\\")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace(";", @"\;")
                .Replace(",", @"\,")
                .Replace("\r", "");
        }

        /// <summary>
        /// Null counts as the empty string on either side, so null.Is("") is true; the comparison
        /// is ordinal and ignores case.
        /// </summary>
        public static bool Is(this string input, string other)
        {
            return string.Equals(input ?? string.Empty, other ?? string.Empty, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes straight through to the two-argument overload below, and a null result stays
        /// null.
        /// </summary>
        public static DateTime? ToDateTime(this string value, CalendarDav calendarDav, NameValueCollection parameters)
        {
            var result = value.ToDateTime(parameters);

            if (!result.HasValue)
                return null;

            return result;
        }

        /// <summary>
        /// Reverses the text escapes one sequence at a time, so a\,b becomes a,b and a\;b becomes
        /// a;b.
        /// </summary>
        private static string Decode(string value)
        {
            return value
                .Replace(@"\n", "\n")
                .Replace(@"\r", "\r")
                .Replace(@"\\", @"\")
                .Replace(@"\;", ";")
                .Replace(@"\,", ",");
        }

        /// <summary>
        /// Null or empty input gives null, not a default member, so callers can tell a missing
        /// value apart from a parsed one.
        /// </summary>
        public static T? ToEnum<T>(this string input) where T : struct, IConvertible
        {
            if (string.IsNullOrEmpty(input))
                return null;

            // Hyphens become underscores and case is ignored, so "needs-action" matches a member
            // named NEEDS_ACTION; Enum.TryParse also accepts a numeric string such as "2".
            if (Enum.TryParse(input.Replace("-", "_"), true, out T result))
                return result;

            return null;
        }

        /// <summary>
        /// Only "TRUE" in any letter case gives true; null, empty, "1" and "yes" all give false.
        /// </summary>
        public static bool ToBool(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            return input.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns null rather than an empty list for null or empty input.
        /// </summary>
        public static List<string> ToList(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            // Splits on every comma with no escape handling and drops empty pieces, so "a,,b"
            // gives [a, b] and "," gives an empty list.
            return input.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// The overload that all the other writers end in; a null value writes nothing at all,
        /// while an empty string still writes "NAME:".
        /// </summary>
        internal static void Property(this TextWriter wrtr, string name, string value, bool encoded = false, NameValueCollection parameters = null)
        {
            if (value == null)
                return;

            // Parameters go between the name and the colon, so name "dtstart" with
            // TZID=Europe/Berlin and value 20240715T090000 becomes
            // DTSTART;TZID=Europe/Berlin:20240715T090000.
            var ln = name.ToUpper() + FormatParameters(parameters) + ":" + (encoded ? value : PropertyEncode(value));

            if (ln.Length > 0)
                wrtr.WriteLine(ln);
        }

        internal static void Property(this TextWriter wrtr, string name, DateTime? value)
        {
            // Null values, and dates before 1753-01-01 or after the end of 9999 (the SqlDateTime
            // range), are skipped, so DateTime.MinValue writes nothing.
            if (!value.HasValue || value < SqlDateTime.MinValue.Value || value > SqlDateTime.MaxValue.Value)
                return;

            // The formatted date holds only digits, T and Z, so the escaping in the string
            // overload leaves it unchanged.
            wrtr.Property(name, value.Value.FormatDate());
        }

        /// <summary>
        /// Writes the member name upper-cased, so a member named Confirmed is written as CONFIRMED.
        /// </summary>
        internal static void Property(this TextWriter wrtr, string name, Enum value)
        {
            if (value == null)
                return;

            wrtr.Property(name, value.ToString().ToUpper());
        }

        /// <summary>
        /// Catches any value whose static type fits none of the typed overloads; its text comes
        /// from Convert.ToString, and if it implements IHasParameters, its own parameters are
        /// written with it.
        /// </summary>
        internal static void Property(this TextWriter wrtr, string name, object value)
        {
            if (value == null)
                return;

            wrtr.Property(name, Convert.ToString(value), false, value is IHasParameters ? ((IHasParameters)value).GetParameters() : null);
        }

        /// <summary>
        /// Null or empty collections add nothing, so the line goes straight from the name to the
        /// colon.
        /// </summary>
        internal static string FormatParameters(NameValueCollection parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();

            // Keys appear in AllKeys order; for a key that holds several values, the indexer
            // returns them joined with commas.
            foreach (var k in parameters.AllKeys)
            {
                // Each pair becomes ;KEY=value, and ParamEncode quotes a value that holds = or ;
                // so the reader below can find where the value ends.
                sb.AppendFormat(";{0}={1}", k, ParamEncode(parameters[k]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits only at separators not directly after the escape character, and the escape
        /// character is kept in the pieces: a\,b,c gives a\,b and c.
        /// </summary>
        internal static IEnumerable<string> SplitEscaped(this string input, char split = ',', char escape = '\\')
        {
            if (input == null)
            {
                yield break;
            }

            // Remembers the previous character so an escaped separator can be recognised; it
            // starts as NUL so a separator at position 0 splits.
            var last = '\0';

            var ln = string.Empty;

            foreach (var c in input)
            {
                // Empty pieces between two separators are still yielded, so "a,,b" gives a, an
                // empty string, and b.
                if (c == split && last != escape)
                {
                    yield return ln;
                    ln = string.Empty;
                }
                else
                    ln += c;

                last = c;
            }

            // A trailing empty piece is dropped, so "a," gives just a.
            if (!string.IsNullOrEmpty(ln))
                yield return ln;
        }

        /// <summary>
        /// Reads one logical content line and returns false only at end of input. Name is the text
        /// before the first delimiter, parameters go into the given collection, and value is the
        /// raw text after the value colon, with backslash escapes still in place.
        /// </summary>
        internal static bool Property(this TextReader rdr, out string name, out string value, NameValueCollection parameters)
        {
            value = name = null;

            // Read past multi-line
            var ln = rdr.ReadLine();

            // The peek loop below unfolds continuation lines: each next line starting with a space
            // or tab is appended without that one character. At end of input Peek returns -1,
            // which is not in the set, so the loop stops.
            if (ln == null)
                return false;

            // See if there are any multi-line properties on subsequent lines
            while (new[] { '\x20', '\x9' }.Contains((char)rdr.Peek()))
                ln += rdr.ReadLine().Substring(1);

            // The caller's collection is emptied for each line, so parameters from the previous
            // line must be copied out before the next call.
            parameters.Clear();

            var idx = 0;
            // A colon ends the name or parameter part, a semicolon starts a parameter and an
            // equals sign separates a parameter key from its value.
            var identifiers = new char[] { ':', ';', '=' };

            while (ln.Length > 0)
            {
                // Each pass cuts the text up to the next delimiter; which delimiter it was decides
                // what that text is.
                idx = ln.IndexOfAny(identifiers);

                // With no delimiter left, the rest is the value; a line with no delimiter at all
                // therefore gives a null name and the whole line as value.
                if (idx == -1)
                {
                    value = ln;
                    return true;
                }

                // The delimiter that ended the cut text.
                var remainder = ln[idx];

                var data = ln.Substring(0, idx);
                ln = ln.Substring(idx + 1);

                //Name not set, so we always get name first
                if (name == null)
                {
                    // Whatever delimiter follows, the first cut text is always the name, even when
                    // the delimiter is = rather than ; or :.
                    name = data;

                    // Everything after the first colon is the value, further colons and semicolons
                    // included: DESCRIPTION:a:b;c=d gives value a:b;c=d.
                    if (remainder == ':')
                    {
                        value = ln;
                        return true;
                    }
                }
                else
                {

                    // Reached after the parameters; the colon that follows them, kept in place by
                    // the parameter parsing below, gives data "" and starts the value.
                    if (remainder == ':')
                    {
                        // Fix for https:// in values
                        if (data.Contains("http"))
                        {
                            value = $"{data}{remainder}{ln}";
                            return true;
                        }
                        value = ln;
                        return true;
                    }

                    // A semicolon after the name just moves on to the next parameter key; only =
                    // stores a parameter.
                    if (remainder == '=')
                    {
                        string paramValue;

                        // Quoted values run up to the next double quote, so their ; : and = are
                        // kept; a lone quote character takes the unquoted branch.
                        if (ln.Length > 1 && ln[0] == '"')
                        {
                            // CN="A; B":mailto:x gives the value A; B. With no closing quote,
                            // IndexOf gives -1 and Substring throws ArgumentOutOfRangeException.
                            paramValue = ln.Substring(1, ln.IndexOf('"', 1) - 1);
                            // Skips the value and both quotes, then one following semicolon; a
                            // following colon is left for the next pass.
                            ln = ln.Substring(paramValue.Length + 2);
                            if (ln.Length > 0 && ln[0] == ';')
                                ln = ln.Substring(1);
                        }
                        else
                        {
                            // An unquoted value runs to the next delimiter, or to the end of the
                            // line if there is none.
                            idx = ln.IndexOfAny(identifiers);
                            if (idx == -1)
                                idx = ln.Length;
                            paramValue = ln.Substring(0, idx);
                            // A following colon is kept so the next pass reads it as the start of
                            // the value; a semicolon or = is skipped. In
                            // TZID=Europe/Berlin:2024... the colon stays, while A=1;B=2:v
                            // continues at B=2:v.
                            ln = ln.Substring(idx < ln.Length && ln[idx] == ':' ? idx : Math.Min(ln.Length, paramValue.Length + 1));
                        }

                        // Reverses ParamEncode's =3D, so a value written as "x=3Dy" comes back as
                        // x=y.
                        paramValue = paramValue.Replace(@"=3D", "=").Replace(@"\;", ";");

                        // Setting through the indexer replaces any earlier value for the same key
                        // on this line.
                        parameters[data] = paramValue;
                    }
                }
            }

            // Reached when the text ran out without a value colon, as in X;A=1: name and
            // parameters are set but value stays null, and true is still returned.
            return true;
        }

        internal static string ParamEncode(string value)
        {
            if (value == null) return null;

            // Only values holding = or ; are quoted, with each = written as =3D: "a=b" becomes
            // "a=3Db" in quotes, which the reader turns back into a=b.
            if (value.Contains('=') || value.Contains(';'))
                return "\"" + value.Replace("=", "=3D") + "\"";

            return value;
        }

        /// <summary>
        /// Null gives null, which the string Property overload turns into no line at all.
        /// </summary>
        public static string FormatDate(this DateTime? dateTime)
        {
            if (!dateTime.HasValue)
                return null;

            return FormatDate(dateTime.Value);
        }

        /// <summary>
        /// T is a literal in the pattern; 2024-07-15 09:00 with Kind Utc gives 20240715T090000Z,
        /// and Local or Unspecified values get no Z.
        /// </summary>
        public static string FormatDate(this DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddTHHmmss") + (dateTime.Kind == DateTimeKind.Utc ? "Z" : "");
        }

        /// <summary>
        /// Same rule as FormatDate but only the date part, so a UTC value gives 20240715Z.
        /// </summary>
        public static string FormatDateShort(this DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMdd") + (dateTime.Kind == DateTimeKind.Utc ? "Z" : "");
        }

        /// <summary>
        /// Writes a sign only for negative offsets, then hours and minutes as two digits each:
        /// -5:30 gives -0530 and +1:00 gives 0100.
        /// </summary>
        internal static string FormatOffset(this TimeSpan offset)
        {
            var neg = offset < TimeSpan.Zero;

            // Works on the absolute whole minutes, so seconds are dropped and the sign is added
            // back separately at the end.
            var hm = (int)Math.Abs(offset.TotalMinutes);

            var hrs = (int)Math.Floor(hm / 60.0);

            hm -= hrs * 60;

            return (neg ? "-" : null) + hrs.ToString("00") + hm.ToString("00");
        }

        /// <summary>
        /// Builds the element name from the namespace, so xCalDav.Element("calendar-data", text)
        /// gives calendar-data in the CalDAV namespace with text as its content.
        /// </summary>
        public static XElement Element(this XNamespace ns, string name, params object[] inner)
        {
            return new XElement(ns.GetName(name), inner);
        }

        /// <summary>
        /// The same as above, for callers that already hold a full XName.
        /// </summary>
        public static XElement Element(this XName name, params object[] inner)
        {
            return new XElement(name, inner);
        }

        /// <summary>
        /// Eight groups: 0 is the whole match, 1 to 6 are year, month, day, hour, minute and
        /// second, and 7 is the optional Z. The lazy {2}? still demands exactly two digits, so a
        /// match needs 14 digits; it is not anchored, so the first such run anywhere is used.
        /// </summary>
        static Regex _regexDateTime = new Regex(@"(\d{4})(\d{2})(\d{2})T?(\d{2}?)(\d{2}?)(\d{2}?)(Z?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Year, month and day, then group 4 holds an optional Z; it is not anchored either, so it
        /// also matches the first eight digits of a date-time.
        /// </summary>
        static Regex _regexDate = new Regex(@"(\d{4})(\d{2})(\d{2})(Z?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the sign, 3 the one or two hour digits and 4 the optional two minute digits
        /// after an optional colon.
        /// </summary>
        static Regex rxOffset = new Regex(@"((\+|\-)?)(\d{1,2})\:?(\d{2})?", RegexOptions.Compiled);

        /// <summary>
        /// The parameters must not be null, since TZID and VALUE are read through its indexer; a
        /// missing TZID leaves every offset below at 0.
        /// </summary>
        public static DateTime? ToDateTime(this string value, NameValueCollection parameters)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var timeZoneID = parameters["TZID"];

            // Compared case-sensitively; any other VALUE, and a date that fails the date regex, go
            // on to the date-time parsing below.
            if (parameters["VALUE"] == "DATE")
            {
                var matchDate = _regexDate.Match(value);

                if (matchDate.Success)
                {
                    var grps = matchDate.Groups;

                    // The last group is the Z marker, so 20240715Z starts out as Utc and 20240715
                    // as Unspecified.
                    var kind = grps[grps.Count - 1].Value.Is("Z") ? DateTimeKind.Utc : DateTimeKind.Unspecified;

                    var tmOffset = ConvertToTimeZone(timeZoneID);

                    // The table value for the zone, not the one for the date, decides the Kind; a
                    // positive value marks the result as Utc.
                    if (tmOffset > 0)
                        kind = DateTimeKind.Utc;

                    // Builds midnight of that day; fields out of range, such as month 13, make the
                    // DateTime constructor throw.
                    var dtResult = new DateTime(grps[1].Value.ToInt() ?? 0, grps[2].Value.ToInt() ?? 0, grps[3].Value.ToInt() ?? 0, 0, 0, 0, kind);

                    // Subtracts the zone's offset for that date: 20240715 with TZID=Asia/Tokyo
                    // becomes 2024-07-14 15:00 Utc.
                    dtResult = dtResult.AddMinutes(-ConvertToTimeZone(timeZoneID, dtResult));

                    return dtResult;
                }
            }

            // Reached for date-times and for date values that did not match above.
            var match = _regexDateTime.Match(value);

            if (match.Success)
            {
                var grps = match.Groups;

                var kind = grps[grps.Count - 1].Value.Is("Z") ? DateTimeKind.Utc : DateTimeKind.Unspecified;

                var tmOffset = ConvertToTimeZone(timeZoneID);

                // Any nonzero table value makes the result Utc, as does a trailing Z.
                // Europe/London, listed with 0, leaves a July time Unspecified but still shifts it
                // back by its 60-minute summer offset.
                if (tmOffset != 0)
                    kind = DateTimeKind.Utc;

                // Invalid fields such as hour 25 make the constructor throw rather than return
                // null.
                var dtResult = new DateTime(grps[1].Value.ToInt() ?? 0, grps[2].Value.ToInt() ?? 0, grps[3].Value.ToInt() ?? 0, grps[4].Value.ToInt() ?? 0, grps[5].Value.ToInt() ?? 0, grps[6].Value.ToInt() ?? 0, kind);

                // 20240715T090000 with TZID=Europe/Berlin: the table value 60 makes it Utc, and
                // the date offset 120 moves it to 07:00 Utc; if the system does not know the ID,
                // 60 is used instead and the result is 08:00.
                dtResult = dtResult.AddMinutes(-ConvertToTimeZone(timeZoneID, dtResult));

                return dtResult;
            }

            // Last resort for text the regexes miss; parsing follows the current culture, and the
            // Kind is whatever the parse produces.
            if (DateTime.TryParse(value, out DateTime dtTemp))
            {
                return dtTemp;
            }

            return null;
        }

        /// <summary>
        /// Parses a comma-separated list with the same rules as ToDateTime, item by item; the
        /// commas are not checked for escapes.
        /// </summary>
        public static DateTime[] ToDateTimeArray(this string value, NameValueCollection parameters)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var timeZoneID = parameters["TZID"];

            if (parameters["VALUE"] == "DATE")
            {
                var dates = new List<DateTime>();

                // Items that fail the date regex are skipped; if none match, the whole list goes
                // on to the date-time pass.
                foreach (var d in value.Split(','))
                {
                    var matchDate = _regexDate.Match(d);

                    if (matchDate.Success)
                    {
                        var grps = matchDate.Groups;

                        var kind = grps[grps.Count - 1].Value.Is("Z") ? DateTimeKind.Utc : DateTimeKind.Unspecified;

                        var tmOffset = ConvertToTimeZone(timeZoneID);

                        if (tmOffset > 0)
                            kind = DateTimeKind.Utc;

                        var dtResult = new DateTime(grps[1].Value.ToInt() ?? 0, grps[2].Value.ToInt() ?? 0, grps[3].Value.ToInt() ?? 0, 0, 0, 0, kind);

                        dtResult = dtResult.AddMinutes(-ConvertToTimeZone(timeZoneID, dtResult));

                        dates.Add(dtResult);
                    }
                }

                // An empty date result is never returned from this branch.
                if (dates.Count > 0)
                    return dates.ToArray();
            }

            var psplit = value.Split(',');

            // Sized for every item and filled from the front; z counts the filled slots and is the
            // length of the returned slice.
            var tempResult = new DateTime[psplit.Length];

            int z = 0;

            foreach (var dt in psplit)
            {
                // Each item is matched on its own, and items that fail are dropped unless no item
                // at all matches.
                var match = _regexDateTime.Match(dt);

                if (match.Success)
                {
                    var grps = match.Groups;

                    var kind = grps[grps.Count - 1].Value.Is("Z") ? DateTimeKind.Utc : DateTimeKind.Unspecified;

                    var tmOffset = ConvertToTimeZone(timeZoneID);

                    if (tmOffset != 0)
                        kind = DateTimeKind.Utc;

                    var dtResult = new DateTime(grps[1].Value.ToInt() ?? 0, grps[2].Value.ToInt() ?? 0, grps[3].Value.ToInt() ?? 0, grps[4].Value.ToInt() ?? 0, grps[5].Value.ToInt() ?? 0, grps[6].Value.ToInt() ?? 0, kind);

                    dtResult = dtResult.AddMinutes(-ConvertToTimeZone(timeZoneID, dtResult));

                    tempResult[z] = dtResult;

                    z++;
                }

            }

            // The range copies just the filled part: three items with two matches give an array of
            // length 2.
            if (z > 0)
                return tempResult[..z];

            // Reached only when no item matched the regex, so z is still 0 and the same array is
            // filled again from the start.
            foreach (var dt in psplit)
            {
                if (DateTime.TryParse(dt, out DateTime dtTemp))
                {
                    tempResult[z] = dtTemp;

                    z++;
                }
            }

            if (z > 0)
                return tempResult[..z];

            return null;
        }

        /// <summary>
        /// Parses a UTC offset such as -0530, +01:00 or 2; null or text without a digit gives null.
        /// </summary>
        public static TimeSpan? ToOffset(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            var match = rxOffset.Match(input);

            if (!match.Success)
                return null;

            var groups = match.Groups;

            // Only an explicit minus makes the offset negative; a missing sign means positive.
            var neg = groups[1].Value == "-";

            // Counting from the end picks groups 3 and 4, the hours and minutes; missing minutes
            // are 0.
            var hrs = groups[groups.Count - 2].Value.ToInt() ?? 0;

            var mins = groups[groups.Count - 1].Value.ToInt() ?? 0;

            // -0530 gives hours 5 and minutes 30, which is 5.5 hours, then negated to -05:30, the
            // inverse of FormatOffset.
            var tspan = TimeSpan.FromHours(hrs + (mins / 60.0));

            return neg ? -tspan : tspan;
        }

        public static Uri ToUri(this string input, Uri @base = null, UriKind kind = UriKind.Absolute)
        {
            if (@base != null)
            {
                if (Uri.TryCreate(@base, input, out Uri href))
                    return href;
            }
            else
            {
                if (Uri.TryCreate(input, kind, out Uri href))
                    return href;
            }

            return null;
        }

        /// <summary>
        /// Any text int.TryParse rejects, including null, "12a" and values beyond the int range,
        /// gives null.
        /// </summary>
        public static int? ToInt(this string input)
        {
            if (int.TryParse(input, out int output))
                return output;

            return null;
        }

        // As above, but will convert null to zero
        public static int ToInt2(this string input)
        {
            // Because failures give 0, a caller cannot tell "0" apart from unparsable text here.
            if (int.TryParse(input, out int output))
                return output;

            return 0;
        }

        /// <summary>
        /// Offsets are in minutes east of UTC, one fixed number per zone, which mixes standard and
        /// summer time; ConvertToTimeZone given a time uses the zone's offset on that date instead.
        /// Lookup is case-sensitive, so "europe/berlin" is not found. Example: Asia/Kolkata 330 is
        /// 5h30.
        /// </summary>
        private static readonly Dictionary<string, int> TimeZones = new()
        {
            { "Africa/Abidjan", 0 },
            { "Africa/Accra", 0 },
            { "Africa/Addis_Ababa", 180 },
            { "Africa/Algiers", 60 },
            { "Africa/Asmara", 180 },
            { "Africa/Bamako", 0 },
            { "Africa/Bangui", 60 },
            { "Africa/Banjul", 0 },
            { "Africa/Bissau", 0 },
            { "Africa/Blantyre", 120 },
            { "Africa/Brazzaville", 60 },
            { "Africa/Bujumbura", 120 },
            { "Africa/Cairo", 120 },
            { "Africa/Casablanca", 0 },
            { "Africa/Ceuta", 60 },
            { "Africa/Conakry", 0 },
            { "Africa/Dakar", 0 },
            { "Africa/Dar_es_Salaam", 180 },
            { "Africa/Djibouti", 180 },
            { "Africa/Douala", 60 },
            { "Africa/El_Aaiun", 0 },
            { "Africa/Freetown", 0 },
            { "Africa/Gaborone", 120 },
            { "Africa/Harare", 120 },
            { "Africa/Johannesburg", 120 },
            { "Africa/Juba", 120 },
            { "Africa/Kampala", 180 },
            { "Africa/Khartoum", 120 },
            { "Africa/Kigali", 120 },
            { "Africa/Kinshasa", 60 },
            { "Africa/Lagos", 60 },
            { "Africa/Libreville", 60 },
            { "Africa/Lome", 0 },
            { "Africa/Luanda", 60 },
            { "Africa/Lubumbashi", 120 },
            { "Africa/Lusaka", 120 },
            { "Africa/Malabo", 60 },
            { "Africa/Maputo", 120 },
            { "Africa/Maseru", 120 },
            { "Africa/Mbabane", 120 },
            { "Africa/Mogadishu", 180 },
            { "Africa/Monrovia", 0 },
            { "Africa/Nairobi", 180 },
            { "Africa/Ndjamena", 60 },
            { "Africa/Niamey", 60 },
            { "Africa/Nouakchott", 0 },
            { "Africa/Ouagadougou", 0 },
            { "Africa/Porto-Novo", 60 },
            { "Africa/Sao_Tome", 0 },
            { "Africa/Tripoli", 120 },
            { "Africa/Tunis", 60 },
            { "Africa/Windhoek", 120 },
            { "America/Adak", -540 },
            { "America/Anchorage", -480 },
            { "America/Anguilla", -240 },
            { "America/Antigua", -240 },
            { "America/Araguaina", -180 },
            { "America/Argentina/Buenos_Aires", -180 },
            { "America/Argentina/Catamarca", -180 },
            { "America/Argentina/Cordoba", -180 },
            { "America/Argentina/Jujuy", -180 },
            { "America/Argentina/La_Rioja", -180 },
            { "America/Argentina/Mendoza", -180 },
            { "America/Argentina/Rio_Gallegos", -180 },
            { "America/Argentina/Salta", -180 },
            { "America/Argentina/San_Juan", -180 },
            { "America/Argentina/San_Luis", -180 },
            { "America/Argentina/Tucuman", -180 },
            { "America/Argentina/Ushuaia", -180 },
            { "America/Aruba", -240 },
            { "America/Asuncion", -180 },
            { "America/Atikokan", -300 },
            { "America/Bahia", -180 },
            { "America/Bahia_Banderas", -360 },
            { "America/Barbados", -240 },
            { "America/Belem", -180 },
            { "America/Belize", -360 },
            { "America/Blanc-Sablon", -240 },
            { "America/Boa_Vista", -240 },
            { "America/Bogota", -300 },
            { "America/Boise", -360 },
            { "America/Cambridge_Bay", -360 },
            { "America/Campo_Grande", -240 },
            { "America/Cancun", -300 },
            { "America/Caracas", -240 },
            { "America/Cayenne", -180 },
            { "America/Cayman", -300 },
            { "America/Chicago", -300 },
            { "America/Chihuahua", -360 },
            { "America/Ciudad_Juarez", -360 },
            { "America/Costa_Rica", -360 },
            { "America/Creston", -420 },
            { "America/Cuiaba", -240 },
            { "America/Curacao", -240 },
            { "America/Danmarkshavn", 0 },
            { "America/Dawson", -420 },
            { "America/Dawson_Creek", -420 },
            { "America/Denver", -360 },
            { "America/Detroit", -240 },
            { "America/Dominica", -240 },
            { "America/Edmonton", -360 },
            { "America/Eirunepe", -300 },
            { "America/El_Salvador", -360 },
            { "America/Fort_Nelson", -420 },
            { "America/Fortaleza", -180 },
            { "America/Glace_Bay", -180 },
            { "America/Goose_Bay", -180 },
            { "America/Grand_Turk", -240 },
            { "America/Grenada", -240 },
            { "America/Guadeloupe", -240 },
            { "America/Guatemala", -360 },
            { "America/Guayaquil", -300 },
            { "America/Guyana", -240 },
            { "America/Halifax", -180 },
            { "America/Havana", -240 },
            { "America/Hermosillo", -420 },
            { "America/Indiana/Indianapolis", -240 },
            { "America/Indiana/Knox", -300 },
            { "America/Indiana/Marengo", -240 },
            { "America/Indiana/Petersburg", -240 },
            { "America/Indiana/Tell_City", -300 },
            { "America/Indiana/Vevay", -240 },
            { "America/Indiana/Vincennes", -240 },
            { "America/Indiana/Winamac", -240 },
            { "America/Inuvik", -360 },
            { "America/Iqaluit", -240 },
            { "America/Jamaica", -300 },
            { "America/Juneau", -480 },
            { "America/Kentucky/Louisville", -240 },
            { "America/Kentucky/Monticello", -240 },
            { "America/Kralendijk", -240 },
            { "America/La_Paz", -240 },
            { "America/Lima", -300 },
            { "America/Los_Angeles", -420 },
            { "America/Lower_Princes", -240 },
            { "America/Maceio", -180 },
            { "America/Managua", -360 },
            { "America/Manaus", -240 },
            { "America/Marigot", -240 },
            { "America/Martinique", -240 },
            { "America/Matamoros", -300 },
            { "America/Mazatlan", -420 },
            { "America/Menominee", -300 },
            { "America/Merida", -360 },
            { "America/Metlakatla", -480 },
            { "America/Mexico_City", -360 },
            { "America/Miquelon", -120 },
            { "America/Moncton", -180 },
            { "America/Monterrey", -360 },
            { "America/Montevideo", -180 },
            { "America/Montserrat", -240 },
            { "America/Nassau", -240 },
            { "America/New_York", -240 },
            { "America/Nome", -480 },
            { "America/Noronha", -120 },
            { "America/North_Dakota/Beulah", -300 },
            { "America/North_Dakota/Center", -300 },
            { "America/North_Dakota/New_Salem", -300 },
            { "America/Nuuk", -120 },
            { "America/Ojinaga", -300 },
            { "America/Panama", -300 },
            { "America/Paramaribo", -180 },
            { "America/Phoenix", -420 },
            { "America/Port-au-Prince", -240 },
            { "America/Port_of_Spain", -240 },
            { "America/Porto_Velho", -240 },
            { "America/Puerto_Rico", -240 },
            { "America/Punta_Arenas", -180 },
            { "America/Rankin_Inlet", -300 },
            { "America/Recife", -180 },
            { "America/Regina", -360 },
            { "America/Resolute", -300 },
            { "America/Rio_Branco", -300 },
            { "America/Santarem", -180 },
            { "America/Santiago", -180 },
            { "America/Santo_Domingo", -240 },
            { "America/Sao_Paulo", -180 },
            { "America/Scoresbysund", -60 },
            { "America/Sitka", -480 },
            { "America/St_Barthelemy", -240 },
            { "America/St_Johns", -150 },
            { "America/St_Kitts", -240 },
            { "America/St_Lucia", -240 },
            { "America/St_Thomas", -240 },
            { "America/St_Vincent", -240 },
            { "America/Swift_Current", -360 },
            { "America/Tegucigalpa", -360 },
            { "America/Thule", -180 },
            { "America/Tijuana", -420 },
            { "America/Toronto", -240 },
            { "America/Tortola", -240 },
            { "America/Vancouver", -420 },
            { "America/Whitehorse", -420 },
            { "America/Winnipeg", -300 },
            { "America/Yakutat", -480 },
            { "Antarctica/Casey", 480 },
            { "Antarctica/Davis", 420 },
            { "Antarctica/DumontDUrville", 600 },
            { "Antarctica/Macquarie", 660 },
            { "Antarctica/Mawson", 300 },
            { "Antarctica/McMurdo", 780 },
            { "Antarctica/Palmer", -180 },
            { "Antarctica/Rothera", -180 },
            { "Antarctica/Syowa", 180 },
            { "Antarctica/Troll", 0 },
            { "Antarctica/Vostok", 300 },
            { "Arctic/Longyearbyen", 60 },
            { "Asia/Aden", 180 },
            { "Asia/Almaty", 360 },
            { "Asia/Amman", 180 },
            { "Asia/Anadyr", 720 },
            { "Asia/Aqtau", 300 },
            { "Asia/Aqtobe", 300 },
            { "Asia/Ashgabat", 300 },
            { "Asia/Atyrau", 300 },
            { "Asia/Baghdad", 180 },
            { "Asia/Bahrain", 180 },
            { "Asia/Baku", 240 },
            { "Asia/Bangkok", 420 },
            { "Asia/Barnaul", 420 },
            { "Asia/Beirut", 120 },
            { "Asia/Bishkek", 360 },
            { "Asia/Brunei", 480 },
            { "Asia/Chita", 540 },
            { "Asia/Choibalsan", 480 },
            { "Asia/Colombo", 330 },
            { "Asia/Damascus", 180 },
            { "Asia/Dhaka", 360 },
            { "Asia/Dili", 540 },
            { "Asia/Dubai", 240 },
            { "Asia/Dushanbe", 300 },
            { "Asia/Famagusta", 120 },
            { "Asia/Gaza", 120 },
            { "Asia/Hebron", 120 },
            { "Asia/Ho_Chi_Minh", 420 },
            { "Asia/Hong_Kong", 480 },
            { "Asia/Hovd", 420 },
            { "Asia/Irkutsk", 480 },
            { "Asia/Jakarta", 420 },
            { "Asia/Jayapura", 540 },
            { "Asia/Jerusalem", 120 },
            { "Asia/Kabul", 270 },
            { "Asia/Kamchatka", 720 },
            { "Asia/Karachi", 300 },
            { "Asia/Kathmandu", 345 },
            { "Asia/Khandyga", 540 },
            { "Asia/Kolkata", 330 },
            { "Asia/Krasnoyarsk", 420 },
            { "Asia/Kuala_Lumpur", 480 },
            { "Asia/Kuching", 480 },
            { "Asia/Kuwait", 180 },
            { "Asia/Macau", 480 },
            { "Asia/Magadan", 660 },
            { "Asia/Makassar", 480 },
            { "Asia/Manila", 480 },
            { "Asia/Muscat", 240 },
            { "Asia/Nicosia", 120 },
            { "Asia/Novokuznetsk", 420 },
            { "Asia/Novosibirsk", 420 },
            { "Asia/Omsk", 360 },
            { "Asia/Oral", 300 },
            { "Asia/Phnom_Penh", 420 },
            { "Asia/Pontianak", 420 },
            { "Asia/Pyongyang", 540 },
            { "Asia/Qatar", 180 },
            { "Asia/Qostanay", 360 },
            { "Asia/Qyzylorda", 300 },
            { "Asia/Riyadh", 180 },
            { "Asia/Sakhalin", 660 },
            { "Asia/Samarkand", 300 },
            { "Asia/Seoul", 540 },
            { "Asia/Shanghai", 480 },
            { "Asia/Singapore", 480 },
            { "Asia/Srednekolymsk", 660 },
            { "Asia/Taipei", 480 },
            { "Asia/Tashkent", 300 },
            { "Asia/Tbilisi", 240 },
            { "Asia/Tehran", 210 },
            { "Asia/Thimphu", 360 },
            { "Asia/Tokyo", 540 },
            { "Asia/Tomsk", 420 },
            { "Asia/Ulaanbaatar", 480 },
            { "Asia/Urumqi", 360 },
            { "Asia/Ust-Nera", 600 },
            { "Asia/Vientiane", 420 },
            { "Asia/Vladivostok", 600 },
            { "Asia/Yakutsk", 540 },
            { "Asia/Yangon", 390 },
            { "Asia/Yekaterinburg", 300 },
            { "Asia/Yerevan", 240 },
            { "Atlantic/Azores", -60 },
            { "Atlantic/Bermuda", -180 },
            { "Atlantic/Canary", 0 },
            { "Atlantic/Cape_Verde", -60 },
            { "Atlantic/Faroe", 0 },
            { "Atlantic/Madeira", 0 },
            { "Atlantic/Reykjavik", 0 },
            { "Atlantic/South_Georgia", -120 },
            { "Atlantic/St_Helena", 0 },
            { "Atlantic/Stanley", -180 },
            { "Australia/Adelaide", 630 },
            { "Australia/Brisbane", 600 },
            { "Australia/Broken_Hill", 630 },
            { "Australia/Darwin", 570 },
            { "Australia/Eucla", 525 },
            { "Australia/Hobart", 660 },
            { "Australia/Lindeman", 600 },
            { "Australia/Lord_Howe", 660 },
            { "Australia/Melbourne", 660 },
            { "Australia/Perth", 480 },
            { "Australia/Sydney", 660 },
            { "Etc/GMT+12", -720 },
            { "Europe/Amsterdam", 60 },
            { "Europe/Andorra", 60 },
            { "Europe/Astrakhan", 240 },
            { "Europe/Athens", 120 },
            { "Europe/Belgrade", 60 },
            { "Europe/Berlin", 60 },
            { "Europe/Bratislava", 60 },
            { "Europe/Brussels", 60 },
            { "Europe/Bucharest", 120 },
            { "Europe/Budapest", 60 },
            { "Europe/Busingen", 60 },
            { "Europe/Chisinau", 120 },
            { "Europe/Copenhagen", 60 },
            { "Europe/Dublin", 0 },
            { "Europe/Gibraltar", 60 },
            { "Europe/Guernsey", 0 },
            { "Europe/Helsinki", 120 },
            { "Europe/Isle_of_Man", 0 },
            { "Europe/Istanbul", 180 },
            { "Europe/Jersey", 0 },
            { "Europe/Kaliningrad", 120 },
            { "Europe/Kirov", 180 },
            { "Europe/Kyiv", 120 },
            { "Europe/Lisbon", 0 },
            { "Europe/Ljubljana", 60 },
            { "Europe/London", 0 },
            { "Europe/Luxembourg", 60 },
            { "Europe/Madrid", 60 },
            { "Europe/Malta", 60 },
            { "Europe/Mariehamn", 120 },
            { "Europe/Minsk", 180 },
            { "Europe/Monaco", 60 },
            { "Europe/Moscow", 180 },
            { "Europe/Oslo", 60 },
            { "Europe/Paris", 60 },
            { "Europe/Podgorica", 60 },
            { "Europe/Prague", 60 },
            { "Europe/Riga", 120 },
            { "Europe/Rome", 60 },
            { "Europe/Samara", 240 },
            { "Europe/San_Marino", 60 },
            { "Europe/Sarajevo", 60 },
            { "Europe/Saratov", 240 },
            { "Europe/Simferopol", 180 },
            { "Europe/Skopje", 60 },
            { "Europe/Sofia", 120 },
            { "Europe/Stockholm", 60 },
            { "Europe/Tallinn", 120 },
            { "Europe/Tirane", 60 },
            { "Europe/Ulyanovsk", 240 },
            { "Europe/Vaduz", 60 },
            { "Europe/Vatican", 60 },
            { "Europe/Vienna", 60 },
            { "Europe/Vilnius", 120 },
            { "Europe/Volgograd", 180 },
            { "Europe/Warsaw", 60 },
            { "Europe/Zagreb", 60 },
            { "Europe/Zurich", 60 },
            { "Indian/Antananarivo", 180 },
            { "Indian/Chagos", 360 },
            { "Indian/Christmas", 420 },
            { "Indian/Cocos", 390 },
            { "Indian/Comoro", 180 },
            { "Indian/Kerguelen", 300 },
            { "Indian/Mahe", 240 },
            { "Indian/Maldives", 300 },
            { "Indian/Mauritius", 240 },
            { "Indian/Mayotte", 180 },
            { "Indian/Reunion", 240 },
            { "Pacific/Apia", 780 },
            { "Pacific/Auckland", 780 },
            { "Pacific/Bougainville", 660 },
            { "Pacific/Chatham", 825 },
            { "Pacific/Chuuk", 600 },
            { "Pacific/Easter", -300 },
            { "Pacific/Efate", 660 },
            { "Pacific/Fakaofo", 780 },
            { "Pacific/Fiji", 720 },
            { "Pacific/Funafuti", 720 },
            { "Pacific/Galapagos", -360 },
            { "Pacific/Gambier", -540 },
            { "Pacific/Guadalcanal", 660 },
            { "Pacific/Guam", 600 },
            { "Pacific/Honolulu", -600 },
            { "Pacific/Kanton", 780 },
            { "Pacific/Kiritimati", 840 },
            { "Pacific/Kosrae", 660 },
            { "Pacific/Kwajalein", 720 },
            { "Pacific/Majuro", 720 },
            { "Pacific/Marquesas", -570 },
            { "Pacific/Midway", -660 },
            { "Pacific/Nauru", 720 },
            { "Pacific/Niue", -660 },
            { "Pacific/Norfolk", 720 },
            { "Pacific/Noumea", 660 },
            { "Pacific/Pago_Pago", -660 },
            { "Pacific/Palau", 540 },
            { "Pacific/Pitcairn", -480 },
            { "Pacific/Pohnpei", 660 },
            { "Pacific/Port_Moresby", 600 },
            { "Pacific/Rarotonga", -600 },
            { "Pacific/Saipan", 600 },
            { "Pacific/Tahiti", -600 },
            { "Pacific/Tarawa", 720 },
            { "Pacific/Tongatapu", 780 },
            { "Pacific/Wake", 720 },
            { "Pacific/Wallis", 720 },
        };

        /// <summary>
        /// Null, empty or unlisted IDs give 0, which means no shift. Example: "Europe/Berlin" gives
        /// 60, and given the wall time 2024-07-15 09:00 gives 120, its summer offset.
        /// </summary>
        public static long ConvertToTimeZone(this string tzid, DateTime? local = null)
        {
            if (string.IsNullOrEmpty(tzid))
                return 0;

            // Only listed IDs are looked up in the system zone data, and only when a time is
            // given. SpecifyKind makes a Utc-kind input be read as wall time in that zone, and if
            // the system does not know the ID, the fixed table value is returned.
            if (TimeZones.TryGetValue(tzid, out int tz))
                return local.HasValue && TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var zone) ? (long)zone.GetUtcOffset(DateTime.SpecifyKind(local.Value, DateTimeKind.Unspecified)).TotalMinutes : tz;

            return 0;
        }

        public static List<string> GetTzidByOffset(int offset)
        {
            // Reverse lookup by exact minute value; 330 gives Asia/Colombo and Asia/Kolkata, and
            // an unlisted offset gives an empty list. The order follows dictionary enumeration,
            // which Dictionary does not define.
            return TimeZones.Where(pair => pair.Value == offset).Select(pair => pair.Key).ToList();
        }

        /// <summary>
        /// Adds a zone name with its offset in minutes; a name already listed keeps its offset.
        /// </summary>
        public static void AddTimeZone(string tzid, int offset)
        {
            // A name added here then counts as listed in ConvertToTimeZone, so a system zone with
            // the same ID supplies its date-specific offset; a null name makes TryAdd throw.
            TimeZones.TryAdd(tzid, offset);
        }
    }
}
