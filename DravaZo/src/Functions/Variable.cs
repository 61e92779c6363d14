/*
 * Parses a colon-separated variable spec (a name followed by modifiers) into a Variable and
 * applies those modifiers to values of several types. GetVariable splits the text and fills
 * properties for encoding, letter case, truncation or trimming, padding, remove, replace, lookup
 * and a format string. The internal ProcessValue overloads pass this object to the static
 * ProcessFormat overloads. Those apply Format first, then FormatTextValue (bool and string only),
 * then EncodeValue. The DateTime path writes its default format into Format, so that call changes
 * the object's state. ToString renders the settings back into a ${...} spec.
 */
using System;
using Newtonsoft.Json;
using System.Net;
using System.Security;

namespace DravaZo.Functions
{
    public class Variable : IValueCanBeFormatted
    {
        /// <summary>
        /// Used only when Truncation is Truncate or TruncateWithDotDotDot; GetVariable replaces it
        /// only when a truncate modifier parses to a positive number, so 50 stays otherwise.
        /// </summary>
        public int TruncationLength { get; set; } = 50;



        /// <summary>
        /// Returns Variable object
        /// </summary>
        /// <param name="text">Variable string to parse</param>
        /// <returns></returns>
        public static Variable GetVariable(string text)
        {
            // A fresh instance means every property not named in the text keeps its default,
            // unlike the recycling overload.
            return GetVariable(new Variable(), text);
        }


        /// <summary>
        /// Returns Variable object.  It will recycle the current one if possible.
        /// </summary>
        /// <param name="text">Variable string to parse</param>
        /// <returns></returns>
        public static Variable GetVariable(Variable variable, string text)
        {
            // Every colon separates parts, so a part matching no modifier falls to the switch
            // default and is rejoined into Format. Example: "Date:dd/MM/yyyy HH:mm" gives Name
            // "Date" and Format "dd/MM/yyyy HH" + ":mm" = "dd/MM/yyyy HH:mm".
            string[] parts = text.Split(':');

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];

                // The first part is always the name, even if it spells a modifier keyword.
                if (i == 0)
                {
                    //Name
                    variable.Name = part;
                    // TryParse leaves Guid.Empty on failure, so the flag is set only when the
                    // first 36 characters parse as a GUID. Nothing here clears it, so a recycled
                    // variable keeps an earlier true.
                    if (part.Length >= 36)
                    {
                        // Check if it's an activity output binding
                        // The activity output bindings are prefixed by the activity GUId which is 36 characters long including hyphens.
                        Guid activityGuid = Guid.Empty;
                        Guid.TryParse(part.Substring(0, 36), out activityGuid);
                        if (activityGuid != Guid.Empty)
                            variable.IsActivityBinding = true;
                    }
                }
                else if (part.StartsWith("Truncate", StringComparison.InvariantCultureIgnoreCase) && part.EndsWith(")", StringComparison.Ordinal))
                {
                    //Truncate
                    if (part.StartsWith("TruncateWithDotDotDot(", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A part that starts with "Truncate" and ends with ")" but matches neither
                        // prefix is dropped here rather than added to Format.
                        int truncationLength = 0;
                        // 22 is the length of "TruncateWithDotDotDot(", and Length - 23 also drops
                        // the closing ")". For example, "TruncateWithDotDotDot(10)" (25 chars)
                        // gives Substring(22, 2) = "10". Zero, a negative or unparsable text
                        // leaves the previous truncation settings untouched.
                        int.TryParse(part.Substring(22, part.Length - 23), out truncationLength);
                        if (truncationLength > 0)
                        {
                            variable.TruncationLength = truncationLength;
                            variable.Truncation = Truncation.TruncateWithDotDotDot;
                        }
                    }
                    else if (part.StartsWith("Truncate(", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int truncationLength = 0;
                        // 9 is the length of "Truncate(", so "Truncate(5)" (11 chars) gives
                        // Substring(9, 1) = "5".
                        int.TryParse(part.Substring(9, part.Length - 10), out truncationLength);
                        if (truncationLength > 0)
                        {
                            variable.TruncationLength = truncationLength;
                            variable.Truncation = Truncation.Truncate;
                        }
                    }
                }
                else if (part.StartsWith("Padding(", StringComparison.InvariantCultureIgnoreCase) && part.EndsWith(")", StringComparison.Ordinal))
                {
                    //Padding
                    int padding = 0;
                    // 8 is the length of "Padding(", so "Padding(6)" yields "6".
                    int.TryParse(part.Substring(8, part.Length - 9), out padding);
                    if (padding > 0)
                    {
                        variable.PaddingLength = padding;
                    }
                    else
                    {
                        // Unlike truncation, an invalid or non-positive padding actively resets
                        // any earlier value to 0, which turns padding off.
                        variable.PaddingLength = 0;
                    }
                }
                else if (part.StartsWith("Remove(", StringComparison.InvariantCultureIgnoreCase) && part.EndsWith(")", StringComparison.Ordinal))
                {
                    //Remove
                    variable.Remove = part.Substring(7, part.Length - 8);
                }
                else if (part.StartsWith("Lookup(", StringComparison.InvariantCultureIgnoreCase) && part.EndsWith(")", StringComparison.Ordinal))
                {
                    //Lookup
                    variable.Lookup = part.Substring(7, part.Length - 8);
                }
                else if (part.StartsWith("Replace(", StringComparison.InvariantCultureIgnoreCase) && part.EndsWith(")", StringComparison.Ordinal))
                {
                    //Replace
                    string itemsToReplace = part.Substring(8, part.Length - 9);
                    // The argument splits at its first comma only, so "Replace(a,b,c)" replaces
                    // "a" with "b,c".
                    string replaceWith = "";
                    int commaLocation = 0;
                    // A leading ",," means "replace a comma". For example, "Replace(,,;)" has
                    // inner text ",,;", which gives Replace "," and ReplaceWith ";". Plain ",,"
                    // gives an empty ReplaceWith.
                    if (itemsToReplace.StartsWith(",,", StringComparison.Ordinal))
                    {
                        if (itemsToReplace.Length > 2)
                        {
                            replaceWith = itemsToReplace.Substring(2);
                        }
                        else
                        {
                            replaceWith = "";
                        }
                        itemsToReplace = ",";
                    }
                    else
                    {
                        commaLocation = itemsToReplace.IndexOf(",", StringComparison.Ordinal);
                        // A comma at index 0, or no comma at all, leaves Replace empty, so
                        // FormatTextValue skips the replace step.
                        if (commaLocation > 0)
                        {
                            if (itemsToReplace.Length > commaLocation)
                            {
                                replaceWith = itemsToReplace.Substring(commaLocation + 1);
                                itemsToReplace = itemsToReplace.Substring(0, commaLocation);
                            }
                        }
                        else
                        {
                            itemsToReplace = "";
                        }
                    }
                    // Both fields are overwritten on each Replace part, so only the last Replace
                    // modifier in the spec takes effect.
                    variable.Replace = itemsToReplace;
                    variable.ReplaceWith = replaceWith;
                }
                else
                {
                    // These keywords match exactly and case-sensitively, unlike the prefixed
                    // modifiers above. Encoding and TextFormat each hold one value, so a later
                    // keyword overwrites an earlier one.
                    switch (part)
                    {
                        // Empty parts, from "::" or a trailing colon, are ignored.
                        case "":
                            break;
                        case "HL7Encode":
                            variable.Encoding = Encodings.HL7Encode;
                            break;
                        case "HL7QuotesEncode":
                            variable.Encoding = Encodings.HL7QuotesEncode;
                            break;
                        case "XMLEncode":
                            variable.Encoding = Encodings.XMLEncode;
                            break;
                        case "CSVEncode":
                            variable.Encoding = Encodings.CSVEncode;
                            break;
                        case "JSONEncode":
                            variable.Encoding = Encodings.JSONEncode;
                            break;
                        case "HL7Decode":
                            variable.Encoding = Encodings.HL7Decode;
                            break;
                        case "HL7QuotesDecode":
                            variable.Encoding = Encodings.HL7QuotesDecode;
                            break;
                        case "XMLDecode":
                            variable.Encoding = Encodings.XMLDecode;
                            break;
                        case "Base64Encode":
                            variable.Encoding = Encodings.Base64Encode;
                            break;
                        case "Base64Decode":
                            variable.Encoding = Encodings.Base64Decode;
                            break;
                        case "URLEncode":
                            variable.Encoding = Encodings.URLEncode;
                            break;
                        case "URLDecode":
                            variable.Encoding = Encodings.URLDecode;
                            break;
                        case "LowerCase":
                            variable.TextFormat = TextFormats.LowerCase;
                            break;
                        case "UpperCase":
                            variable.TextFormat = TextFormats.UpperCase;
                            break;
                        case "TitleCase":
                            variable.TextFormat = TextFormats.TitleCase;
                            break;
                        case "McNameCase":
                            variable.TextFormat = TextFormats.McNameCase;
                            break;
                        case "Trim":
                            // Trim shares the Truncation slot with the truncate modifiers, so
                            // whichever comes last in the spec wins.
                            variable.Truncation = Truncation.Trim;
                            break;
                        default:
                            // On a recycled variable that already has a Format, the new part is
                            // appended to it instead of replacing it.
                            if (string.IsNullOrEmpty(variable.Format))
                            {
                                variable.Format = part;
                            }
                            else
                            {
                                //add it back in, as sometimes colon is used in the d.MM:m
                                variable.Format += ":" + part;
                            }
                            break;
                    }
                }
            }

            // The same instance that was passed in is returned.
            return variable;
        }

        //I'd make this private if not for the fact Binding need to use it, nut i needed double
        internal string ProcessValue(bool value)
        {

            // Each ProcessValue overload uses this instance as the settings for the matching
            // static ProcessFormat.
            return ProcessFormat(value, this);
        }

        //I'd make this private if not for the fact Binding need to use it, nut i needed double
        internal string ProcessValue(DateTime value, string defaultFormat)
        {
            return ProcessFormat(value, defaultFormat, this);
        }

        //I'd make this private if not for the fact Binding need to use it, nut i needed double
        internal string ProcessValue(int value)
        {
            return ProcessFormat(value, this);
        }


        //I'd make this private if not for the fact Binding need to use it, nut i needed double
        internal string ProcessValue(decimal value)
        {

            return ProcessFormat(value, this);
        }

        //I'd make this private if not for the fact Binding need to use it, nut i needed double
        internal string ProcessValue(string value)
        {
            return ProcessFormat(value, this);
        }
        public static string ProcessFormat(bool value, IValueCanBeFormatted valueCanBeFormatted)
        {
            // Without a format this yields "True" or "False", which FormatTextValue can then
            // change, e.g. LowerCase gives "true".
            String newValue = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                // Format is spliced into a composite format string. For example, Format "X" builds
                // "{0:X}".
                newValue = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            newValue = FormatTextValue(newValue, valueCanBeFormatted);
            newValue = EncodeValue(newValue, valueCanBeFormatted);

            return newValue;
        }

        public static string ProcessFormat(DateTime value, string defaultFormat, IValueCanBeFormatted valueCanBeFormatted)
        {
            // The default is stored in Format, not in a local, so the variable keeps it and later
            // calls see hasFormat as true.
            if (!valueCanBeFormatted.hasFormat)
            {
                valueCanBeFormatted.Format = defaultFormat;
            }

            // Dates skip FormatTextValue, so case, truncation, remove, replace, lookup and padding
            // are not applied to them.
            return EncodeValue(string.Format("{0:" + valueCanBeFormatted.Format + "}", value), valueCanBeFormatted);
        }


        public static string ProcessFormat(int value, IValueCanBeFormatted valueCanBeFormatted)
        {
            // ToString and string.Format use the current culture here. Integers then go straight
            // to encoding, so padding and the other text steps do not apply.
            String newValue = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                newValue = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            newValue = EncodeValue(newValue, valueCanBeFormatted);

            return newValue;
        }
        public static string ProcessFormat(decimal value, IValueCanBeFormatted valueCanBeFormatted)
        {

            String newValue = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                // Example: Format "N2" builds "{0:N2}", and 1234.5 becomes "1,234.50" under a
                // culture that uses those separators.
                newValue = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            newValue = EncodeValue(newValue, valueCanBeFormatted);

            return newValue;
        }


        public static string ProcessFormat(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            string newValue = value;
            if (valueCanBeFormatted.hasFormat)
            {
                // Strings are formatted through Helpers.FormatString rather than string.Format.
                newValue = Helpers.FormatString(value, valueCanBeFormatted.Format);
            }

            newValue = FormatTextValue(newValue, valueCanBeFormatted);

            newValue = EncodeValue(newValue, valueCanBeFormatted);

            return newValue;
        }

        /// <summary>
        /// The steps run in a fixed order: case, then truncation or trim, then remove, replace,
        /// lookup and finally zero padding. So a lookup sees the already truncated and replaced
        /// text. A null value skips every step and is returned as null.
        /// </summary>
        public static string FormatTextValue(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            if (value != null)
            {
                if (valueCanBeFormatted.TextFormat != TextFormats.None)
                {
                    switch (valueCanBeFormatted.TextFormat)
                    {
                        case TextFormats.LowerCase:
                            value = value.ToLower();
                            break;
                        case TextFormats.UpperCase:
                            value = value.ToUpper();
                            break;
                        case TextFormats.TitleCase:
                            value = Helpers.TitleCase(value);
                            break;
                        case TextFormats.McNameCase:
                            value = Helpers.McNameCase(value);
                            break;
                        default:
                            break;
                    }
                }

                if (valueCanBeFormatted.Truncation != Truncation.None)
                {
                    switch (valueCanBeFormatted.Truncation)
                    {
                        case Truncation.Truncate:
                            // Cuts to the first TruncationLength characters, e.g. a 50-character
                            // value with length 10 keeps characters 0 to 9, while shorter values
                            // pass through unchanged.
                            value = value.Length > valueCanBeFormatted.TruncationLength ? value.Substring(0, valueCanBeFormatted.TruncationLength) : value;
                            break;
                        case Truncation.TruncateWithDotDotDot:
                            // Three characters are taken off the limit before calling
                            // TruncateString, floored at 0, e.g. 10 becomes 7 and 2 becomes 0.
                            value = Helpers.TruncateString(value, Math.Max(0, valueCanBeFormatted.TruncationLength - 3));
                            break;
                        case Truncation.Trim:
                            value = value.Trim();
                            break;
                        default:
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Remove))
                {
                    // Removal is a case-insensitive replace with an empty string, after escape
                    // sequences in the pattern are turned into control characters.
                    value = Helpers.Replace(value, ReplaceTabAndEnter(valueCanBeFormatted.Remove), "", StringComparison.InvariantCultureIgnoreCase);
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Replace))
                {
                    // A null ReplaceWith is treated as empty, which turns the replace into a
                    // removal.
                    var replaceWith = valueCanBeFormatted.ReplaceWith ?? "";
                    value = Helpers.Replace(value, ReplaceTabAndEnter(valueCanBeFormatted.Replace), ReplaceTabAndEnter(replaceWith), StringComparison.InvariantCultureIgnoreCase);
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Lookup))
                {
                    // Lookup names the table and the current value is the key; the returned value
                    // replaces the text.
                    value = LookupTables.LookupTables.Instance.GetValue(valueCanBeFormatted.Lookup, value);
                }
            }

            // A null or empty string or a lone quote is never padded.
            if (valueCanBeFormatted.PaddingLength > 0 && !string.IsNullOrEmpty(value) && value != "\"")
            {
                // PadLeft only lengthens, so "42" with padding 5 becomes "00042", while a value
                // already 5 or more characters long is unchanged.
                value = value.PadLeft(valueCanBeFormatted.PaddingLength, '0');
            }


            return value;
        }

        /// <summary>
        /// Turns the two-character sequences \r, \n and \t written in a spec into real carriage
        /// return, newline and tab characters, so patterns can match line breaks. Callers pass only
        /// non-empty or coalesced strings.
        /// </summary>
        private static string ReplaceTabAndEnter(string text)
        {
            if (text.Contains("\\r"))
            {
                text = text.Replace("\\r", "\r");
            }
            if (text.Contains("\\n"))
            {
                text = text.Replace("\\n", "\n");
            }
            if (text.Contains("\\t"))
            {
                text = text.Replace("\\t", "\t");
            }
            return text;
        }

        public static string EncodeValue(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            // At most one encoding is applied, and each case returns at once.
            if (valueCanBeFormatted.Encoding != Encodings.None)
            {
                switch (valueCanBeFormatted.Encoding)
                {
                    case Encodings.None:
                        break;
                    case Encodings.HL7Encode:
                        return Helpers.HL7Encode(value);
                    case Encodings.HL7QuotesEncode:
                        return Helpers.HL7QuotesEncode(value);
                    case Encodings.XMLEncode:
                        // Escapes the five XML special characters <, >, &, " and '.
                        return SecurityElement.Escape(value);
                    case Encodings.CSVEncode:
                        return Helpers.CSVEncode(value);
                    case Encodings.JSONEncode:
                        // JsonConvert.ToString returns a quoted JSON string literal, so the
                        // surrounding double quotes are part of the result.
                        return JsonConvert.ToString(value);
                    case Encodings.Base64Encode:
                        return Helpers.Base64Encode(value);
                    case Encodings.HL7Decode:
                        return Helpers.HL7Decode(value);
                    case Encodings.HL7QuotesDecode:
                        return Helpers.HL7QuotesDecode(value);
                    case Encodings.XMLDecode:
                        // HtmlDecode also decodes HTML named and numeric entities, so it accepts
                        // more than the escapes XMLEncode produces.
                        return WebUtility.HtmlDecode(value);
                    case Encodings.Base64Decode:
                        return Helpers.Base64Decode(value);
                    case Encodings.URLEncode:
                        // Escapes reserved characters such as "&", "=" and "/" too, the inverse of
                        // URLDecode's UnescapeDataString.
                        return Uri.EscapeDataString(value);
                    case Encodings.URLDecode:
                        return Uri.UnescapeDataString(value);
                    default:
                        break;
                }
            }

            return value;
        }

        public override string ToString()
        {
            // Modifiers are emitted in a fixed order (encoding, case, truncation, padding, remove,
            // replace, lookup, format), whatever order the parsed spec used. Trim is written
            // without a length.
            return "${"
                            + Name
                            + (Encoding != Encodings.None ? ":" + Helpers.GetEnumDescription(Encoding) : "")
                            + (TextFormat != TextFormats.None ? ":" + Helpers.GetEnumDescription(TextFormat) : "")
                            + (Truncation != Truncation.None ? ":" + Helpers.GetEnumDescription(Truncation) + (Truncation == Truncation.Trim ? "" : "(" + TruncationLength.ToString() + ")") : "")
                            + (PaddingLength > 0 ? ":Padding(" + PaddingLength.ToString() + ")" : "")
                            + (!string.IsNullOrEmpty(Remove) ? ":Remove(" + Remove + ")" : "")
                            + (!string.IsNullOrEmpty(Replace) ? ":Replace(" + Replace + "," + ReplaceWith + ")" : "")
                            + (!string.IsNullOrEmpty(Lookup) ? ":Lookup(" + Lookup + ")" : "")
                            + (!string.IsNullOrEmpty(Format) ? ":" + Format : "")
                            + "}";
        }

        /// <summary>
        /// Neither Start nor End is set or read by this class.
        /// </summary>
        public int Start { get; set; }

        public int End { get; set; }

        public string Name { get; set; }

        public Encodings Encoding { get; set; }

        public string Format { get; set; }

        /// <summary>
        /// Derived from Format, so ProcessFormat for DateTime can turn it true by storing a default
        /// format.
        /// </summary>
        public bool hasFormat { get { return !string.IsNullOrEmpty(Format); } }

        /// <summary>
        /// Only GetVariable sets this, and only ever to true.
        /// </summary>
        public bool IsActivityBinding { get; set; }

        public TextFormats TextFormat { get; set; }

        public Truncation Truncation { get; set; }

        public int PaddingLength { get; set; }

        public string Replace { get; set; }

        public string ReplaceWith { get; set; }

        public string Remove { get; set; }

        public string Lookup { get; set; }
    }
}
