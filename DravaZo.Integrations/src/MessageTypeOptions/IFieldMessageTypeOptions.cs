/*
 * Holds per-message-type field settings: the CSV and JSON classes store a name that may contain
 * spaces, and JSON also a nullable ShowNullValue flag. Their Get helpers fall back to the field's
 * Name or to false when nothing is stored, while the Set helpers create the options entry on
 * demand. NameSpaceDefinition pairs a prefix with a URI.
 */
using System;
using DravaZo.BaseTypes;
using DravaZo.MessageParsers;

namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// The options of one field for one message type.
    /// </summary>
    public interface IFieldMessageTypeOptions
    {
    }

    [Serializable]
    public class CsvFieldMessageTypeOptions : IFieldMessageTypeOptions
    {
        public string NameWithSpaces
        {
            get;set;
        }
        /// <summary>
        /// Falls back to Name when no CSV options exist or NameWithSpaces is null; the cast expects
        /// whatever is stored under CSV to be a CsvFieldMessageTypeOptions.
        /// </summary>
        public static string NameWithSpacesGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField.MessageTypeOption(MessageTypes.CSV) != null)
            {
                CsvFieldMessageTypeOptions csvOptions = (CsvFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.CSV);
                if (csvOptions.NameWithSpaces != null)
                {
                    return csvOptions.NameWithSpaces;
                }
            }
            return structuredField.Name;
        }
        /// <summary>
        /// Only a name containing a space changes anything; a name without one leaves the field and
        /// its options untouched, and a null name throws at Contains.
        /// </summary>
        public static void NameWithSpacesSet(IFieldMessageTypeOptionsSupport structuredField, string name)
        {
            if (name.Contains(" "))
            {
                CsvFieldMessageTypeOptions csvOptions = (CsvFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.CSV);
                
                    csvOptions.NameWithSpaces = name;
                // An existing DisplayName is kept; only an unset one takes the spaced form.
                if (structuredField.DisplayName == null)
                {
                    structuredField.DisplayName = name;
                }
                // Only space characters are removed, so "First Name" becomes Name "FirstName"
                // while NameWithSpaces and a new DisplayName keep "First Name".
                name = name.Replace(" ", "");
                structuredField.Name = name;
            }
        }

    }

    [Serializable]
    public class JsonFieldMessageTypeOptions : IFieldMessageTypeOptions
    {
        public string NameWithSpaces
        {
            get; set;
        }
        public static string NameWithSpacesGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField.MessageTypeOption(MessageTypes.JSON) != null)
            {
                JsonFieldMessageTypeOptions jsonOptions = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON);
                if (jsonOptions.NameWithSpaces != null)
                {
                    return jsonOptions.NameWithSpaces;
                }
            }
            return structuredField.Name;
        }
        /// <summary>
        /// Same steps as the CSV version, but the options live under the JSON key.
        /// </summary>
        public static void NameWithSpacesSet(IFieldMessageTypeOptionsSupport structuredField, string name)
        {
            if (name.Contains(" "))
            {
                JsonFieldMessageTypeOptions jsonOptions = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.JSON);
                
                    jsonOptions.NameWithSpaces = name;
                if (structuredField.DisplayName == null)
                {
                    structuredField.DisplayName = name;
                }
                name = name.Replace(" ", "");
                structuredField.Name = name;
            }
        }
        

        public bool? ShowNullValue
        {
            get; set;
        }
        /// <summary>
        /// Returns false both when no JSON options exist and when ShowNullValue was never set, so
        /// unset and explicit false read the same here.
        /// </summary>
        public static bool ShowNullValueGet(IFieldMessageTypeOptionsSupport structuredField)
        {
            if (structuredField.MessageTypeOption(MessageTypes.JSON) != null) {
                if (((JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON)).ShowNullValue != null)
                {
                    return ((JsonFieldMessageTypeOptions)structuredField.MessageTypeOption(MessageTypes.JSON)).ShowNullValue.Value;                    
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike the name setter this always writes, creating the JSON options first if needed.
        /// </summary>
        public static void ShowNullValueSet(IFieldMessageTypeOptionsSupport structuredField, bool showNullValue)
        {
            JsonFieldMessageTypeOptions jsonOptions = (JsonFieldMessageTypeOptions)structuredField.MessageTypeOptionsCreateIfNotExist(MessageTypes.JSON);
            jsonOptions.ShowNullValue = showNullValue;
        }
    }
    /// <summary>
    /// Holder for a namespace prefix and its URI; the constructor takes prefix before uri.
    /// </summary>
    public class NameSpaceDefinition
    {
        public NameSpaceDefinition(string prefix, string uri)
        {
            Uri = uri;
            Prefix = prefix;
        }
        public string Uri { get; set; }
        public string Prefix { get; set; }
    }
}
