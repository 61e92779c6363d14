/*
 * Kinds of message content, including path kinds for HL7 v2, XML, CSV and JSON. Unknown is the
 * zero value and default, and Description gives HL7V2 the display text "HL7".
 */
using System.ComponentModel;

namespace DravaZo.Functions
{
    public enum MessageTypes
    {
        Unknown,
        [Description("HL7")]
        HL7V2,
        HL7V3,
        FHIR,
        XML,
        CSV,
        SQL,
        TextWithVariables,
        HL7V2Path,
        XPath,
        CSVPath,
        JSON,
        JSONPath,
        Text,
        Binary
    }
}
