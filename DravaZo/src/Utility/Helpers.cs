/*
 * Static helpers shared by the rest of the program: binary and JSON file serialisation, directory
 * copy and delete, text casing and replacement, ISO 8601 (HL7 style) date parsing and formatting,
 * relative-time words, and HL7, CSV and Base64 encoding. Most members stand alone. The date
 * helpers all build on ParseISO8601String, which returns DateTime.MinValue to mean "not a date",
 * and the casing checks build on TitleCase. The two JSON methods share one settings definition, so
 * a file written by SerializeNewtonSoftJSON carries the type names DeserializeNewtonSoftJSON
 * needs; MessageLogger uses them for its saved logs.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using JsonSerializer_NewtonSoft = Newtonsoft.Json.JsonSerializer;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace DravaZo
{
    public static partial class Helpers
    {
        /// <summary>
        /// The basic form of an ISO 8601 date as HL7 writes it: of any precision, with an optional
        /// fraction and offset.
        /// </summary>
        private static readonly Regex iso8601Basic = new Regex(@"^(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\.\d{1,4})?([+-]\d{4})?$");

        /// <summary>
        /// A null binder leaves BinaryFormatter's default type resolution in place.
        /// </summary>
        public static object Deserialize(Stream stream, SerializationBinder binder = null)
        {
            return new BinaryFormatter { Binder = binder }.Deserialize(stream);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file of that name.
        /// </summary>
        public static void Serialize(string filename, object objectToSerialize)
        {
            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                new BinaryFormatter().Serialize(stream, objectToSerialize);
            }
        }

        /// <summary>
        /// Files in the destination with the same names are overwritten. Once copySubDirectories is
        /// true, the recursion passes true, so the whole tree below is copied.
        /// </summary>
        public static void DirectoryCopy(string sourceDirectory, string destinationDirectory, bool copySubDirectories)
        {
            Directory.CreateDirectory(destinationDirectory);
            foreach (var file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
            }
            if (copySubDirectories)
            {
                foreach (var directory in Directory.GetDirectories(sourceDirectory))
                {
                    DirectoryCopy(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)), true);
                }
            }
        }

        /// <summary>
        /// Deletes the folder with everything inside it.
        /// </summary>
        public static void DirectoryDelete(string directory)
        {
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Returns the value unchanged when not is false, and its opposite when it is true.
        /// </summary>
        public static bool Invert(bool value, bool not)
        {
            return not ? !value : value;
        }

        /// <summary>
        /// Cuts a longer text to maxLength characters and marks the cut with "...".
        /// </summary>
        public static string TruncateString(this string value, int maxLength)
        {
            // A value of exactly maxLength is returned unchanged. A longer one ends up maxLength +
            // 3 characters long, so "abcdef" with 3 gives "abc...".
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// "ApplicationStarted" becomes "Application Started".
        /// </summary>
        public static string CamelCaseToText(string text)
        {
            if (text == null)
            {
                return null;
            }
            // Inserts a space before a capital that follows a lower-case letter or digit, and
            // before the last capital of a run when a lower-case letter follows. So "XMLParser"
            // gives "XML Parser" and "HL7Message" gives "HL7 Message".
            return Regex.Replace(text, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        public static string TitleCase(string text)
        {
            // Lower-casing first matters because ToTitleCase leaves words written entirely in
            // capitals unchanged, so "HELLO WORLD" would not become "Hello World" without it. A
            // null text throws.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower());
        }

        /// <summary>
        /// Title case that also capitalises the letter after Mc, Mac and an apostrophe, e.g. "mcdonald" gives "McDonald".
        /// </summary>
        public static string McNameCase(string text)
        {
            // The regex applies to every word starting with those prefixes, so "mackenzie" gives
            // "MacKenzie".
            return Regex.Replace(TitleCase(text), @"\b(Mc|Mac|O')([a-z])", m => m.Groups[1].Value + m.Groups[2].Value.ToUpper());
        }

        public static bool IsUpperCase(string text)
        {
            // Text with no letters, such as "123", counts as both upper case here and lower case
            // below.
            return text == text.ToUpper();
        }

        public static bool IsLowerCase(string text)
        {
            return text == text.ToLower();
        }

        public static bool IsTitleCase(string text)
        {
            // True when the text already equals its TitleCase form.
            return text == TitleCase(text);
        }

        /// <summary>
        /// Applies a numeric or date pattern to a text that holds a number or an ISO 8601 date; any other text is returned as it is.
        /// </summary>
        public static string FormatString(string value, string format)
        {
            // A date of a day or more, such as the HL7 19800229, is formatted as a date, not as a number.
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number) && (value.Length < 8 || ParseISO8601String(value) == DateTime.MinValue))
            {
                // Numbers take this branch. A text of 8 or more characters takes it only when it
                // is not a valid date: "12345678" would need month 56, so it is formatted as a
                // number.
                return number.ToString(format);
            }
            // Reached by non-numeric texts and by digit strings of 8 or more characters that form
            // a valid date.
            var date = ParseISO8601String(value);
            if (date != DateTime.MinValue)
            {
                return date.ToString(format);
            }
            return value;
        }

        /// <summary>
        /// Replaces every occurrence using the given comparison. For example, "aXbx" with "x" and
        /// OrdinalIgnoreCase gives "a-b-" when newValue is "-". The search resumes after each
        /// match, so replacement text is never searched again.
        /// </summary>
        public static string Replace(string text, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            var previous = 0;
            var index = text.IndexOf(oldValue, comparison);
            while (index >= 0)
            {
                result.Append(text, previous, index - previous).Append(newValue);
                previous = index + oldValue.Length;
                index = text.IndexOf(oldValue, previous, comparison);
            }
            return result.Append(text, previous, text.Length - previous).ToString();
        }

        public static string ReplaceInvalidFileNameChars(string fileName, string replacement)
        {
            // Each invalid character becomes one replacement, so two in a row give two
            // replacements.
            return string.Join(replacement, fileName.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// The text of the value's Description attribute, else its name.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            // A combined flags value prints as a list of names, which matches no field, so
            // GetField returns null and the name text is returned.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : value.ToString();
        }

        /// <summary>
        /// Reads an ISO 8601 date such as "20240131", "202401311230" or "20240131123000.123+0100" (the HL7 form),
        /// or "2024-01-31T12:30:00". Returns DateTime.MinValue when the text is not such a date.
        /// </summary>
        public static DateTime ParseISO8601String(string text)
        {
            // Null is treated as an empty string, which matches neither form and gives
            // DateTime.MinValue.
            text = text?.Trim() ?? "";
            var match = iso8601Basic.Match(text);
            if (match.Success)
            {
                try
                {
                    // Parts that are missing take their defaults: month and day 1, and hour,
                    // minute and second 0. A four-digit year alone therefore gives midnight on the
                    // first of January.
                    int Part(int group, int empty) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value) : empty;
                    // Out-of-range parts, such as month 13, make the DateTime constructor throw,
                    // and the catch turns that into DateTime.MinValue.
                    var date = new DateTime(Part(1, 1), Part(2, 1), Part(3, 1), Part(4, 0), Part(5, 0), Part(6, 0));
                    if (match.Groups[7].Success)
                    {
                        // The fraction is read as a decimal of a second: ".5" becomes 0.5 ×
                        // TicksPerSecond = 5,000,000 ticks.
                        date = date.AddTicks((long)(double.Parse("0" + match.Groups[7].Value, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
                    }
                    return date;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return DateTime.MinValue;
                }
            }
            // The extended form is tried only for texts containing a dash, so plain words and
            // numbers are not accepted by DateTime.TryParse.
            if (text.Contains("-") && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime extended))
            {
                return extended;
            }
            return DateTime.MinValue;
        }

        public static string ParseISO8601StringToString(string text)
        {
            // Invalid text comes back as itself.
            return ParseISO8601StringToString(text, text);
        }

        /// <summary>
        /// The date in the current culture's general format, or valueIfInvalid when the text is not a date.
        /// </summary>
        public static string ParseISO8601StringToString(string text, string valueIfInvalid)
        {
            var date = ParseISO8601String(text);
            // "G" uses the current culture's short date and long time.
            return date == DateTime.MinValue ? valueIfInvalid : date.ToString("G");
        }

        public static string GetIso8601String(DateTime date)
        {
            // Fourteen digits with the invariant culture; fractions of a second are dropped.
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static string GetTimeAgo(string iso8601)
        {
            var date = ParseISO8601String(iso8601);
            return date == DateTime.MinValue ? iso8601 : GetTimeAgo(date);
        }

        public static string GetTimeAgo(DateTime date)
        {
            // Uses local time. A date in the future gives "in …" instead of "… ago".
            var span = DateTime.Now - date;
            return span < TimeSpan.Zero ? "in " + GetTimeSpanWords(span.Negate()) : GetTimeSpanWords(span) + " ago";
        }

        /// <summary>
        /// The largest whole unit of the span, e.g. "1 day" or "5 minutes".
        /// </summary>
        public static string GetTimeSpanWords(TimeSpan span)
        {
            // Only the largest whole unit is shown: 90 minutes has TotalHours 1.5, giving "1
            // hour", and 0.4 seconds gives "0 seconds".
            string Words(int count, string unit) => count + " " + unit + (count == 1 ? "" : "s");
            if (span.TotalDays >= 1)
            {
                return Words((int)span.TotalDays, "day");
            }
            if (span.TotalHours >= 1)
            {
                return Words((int)span.TotalHours, "hour");
            }
            if (span.TotalMinutes >= 1)
            {
                return Words((int)span.TotalMinutes, "minute");
            }
            return Words((int)span.TotalSeconds, "second");
        }

        /// <summary>
        /// UTF-8 is the engine's encoding; useByteOrderMarker makes a writer start with its preamble.
        /// Its decoder reads text with or without a byte order marker, so detectEncodingFromByteOrderMarks
        /// needs nothing more.
        /// </summary>
        public static Encoding GetEncoding(bool useByteOrderMarker = false, bool detectEncodingFromByteOrderMarks = false)
        {
            return new UTF8Encoding(useByteOrderMarker);
        }

        /// <summary>
        /// Escapes the HL7 v2 delimiters with the default encoding characters: \ as \E\, | as \F\, ^ as \S\, &amp; as \T\, ~ as \R\,
        /// and line breaks as \X0D\ and \X0A\.
        /// </summary>
        public static string HL7Encode(string text)
        {
            if (text == null)
            {
                return null;
            }
            // The backslash is escaped first; otherwise the backslashes of the escapes added later
            // would be escaped again. For example, "a|b" gives "a\F\b".
            return text.Replace("\\", "\\E\\").Replace("|", "\\F\\").Replace("^", "\\S\\").Replace("&", "\\T\\").Replace("~", "\\R\\")
                .Replace("\r", "\\X0D\\").Replace("\n", "\\X0A\\");
        }

        public static string HL7Decode(string text)
        {
            if (text == null)
            {
                return null;
            }
            // One regex pass decodes each escape once, so a decoded backslash is never read as the
            // start of another escape: "\E\F\E\" gives "\F\", reversing HL7Encode.
            return Regex.Replace(text, @"\\(E|F|S|T|R|X0D|X0A)\\", m =>
            {
                switch (m.Groups[1].Value)
                {
                    case "E": return "\\";
                    case "F": return "|";
                    case "S": return "^";
                    case "T": return "&";
                    case "R": return "~";
                    case "X0A": return "\n";
                    // The only remaining group is X0D, the carriage return.
                    default: return "\r";
                }
            });
        }

        /// <summary>
        /// An empty value becomes the HL7 explicit null "" and other values are HL7-encoded.
        /// </summary>
        public static string HL7QuotesEncode(string text)
        {
            // Null and empty both become the two-quote HL7 null.
            return string.IsNullOrEmpty(text) ? "\"\"" : HL7Encode(text);
        }

        public static string HL7QuotesDecode(string text)
        {
            // The two-quote HL7 null decodes to an empty string, and anything else is HL7-decoded.
            return text == "\"\"" ? "" : HL7Decode(text);
        }

        /// <summary>
        /// Quotes a CSV field that holds a delimiter, a quote or a line break, doubling its quotes.
        /// </summary>
        public static string CSVEncode(string text)
        {
            // Text without a comma, quote or line break is returned as it is. He said "hi" becomes
            // "He said ""hi""" wrapped in quotes.
            if (text == null || text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        public static string Base64Encode(string text)
        {
            // Encodes the text as UTF-8 bytes, without a byte order mark, before converting to
            // Base64.
            return Convert.ToBase64String(GetEncoding().GetBytes(text));
        }

        public static string Base64Decode(string text)
        {
            return GetEncoding().GetString(Convert.FromBase64String(text));
        }

        public static object Deserialize(string filename, SerializationBinder binder = null)
        {
            // FileMode.Open throws when the file does not exist.
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                BinaryFormatter bFormatter = new BinaryFormatter { Binder = binder };
                return bFormatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Settings files hold collections typed by interface, so objects whose type differs from the
        /// declared one carry their type name, written and read as WorkflowFile does.
        /// </summary>
        private static JsonSerializerSettings NewtonSoftJSONSettings => new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new DravaZo.Workflow.NetCoreSerializationBinder()
        };

        public static void SerializeNewtonSoftJSON(string filename, object objectToSerialize)
        {
            // Serialising into memory first means the target file is opened, and so truncated,
            // only after serialisation has succeeded. A serializer exception leaves an existing
            // file intact.
            MemoryStream memoryStream = new MemoryStream();
            using (StreamWriter streamwriter = new StreamWriter(memoryStream))
            {
                using (Newtonsoft.Json.JsonWriter jsonwriter = new Newtonsoft.Json.JsonTextWriter(streamwriter))
                {
                    JsonSerializer_NewtonSoft.Create(NewtonSoftJSONSettings).Serialize(jsonwriter, objectToSerialize);
                }
            }

            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                // ToArray still works after disposing the StreamWriter has closed the
                // MemoryStream, and the dispose has flushed all the JSON into it.
                var bytes = memoryStream.ToArray();

                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public static T DeserializeNewtonSoftJSON<T>(string filename)
        {
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(streamReader))
                    {
                        // Uses the same type-name settings as SerializeNewtonSoftJSON, so
                        // interface-typed values come back as their stored types.
                        return JsonSerializer_NewtonSoft.Create(NewtonSoftJSONSettings).Deserialize<T>(jsonReader);
                    }
                }
            }
        }
    }
}
