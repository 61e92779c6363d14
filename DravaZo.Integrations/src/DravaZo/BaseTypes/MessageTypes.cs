/*
 * Enumerates message formats, used as keys for per-field option sets; Unknown, being first, is the
 * default value.
 */
using System.ComponentModel;

namespace DravaZo.BaseTypes
{
    public enum MessageTypes
    {
        //no message type
        Unknown,
        /// <summary>
        /// HL7V2 carries the Description text HL7, readable through System.ComponentModel.
        /// </summary>
        [Description("HL7")] HL7V2,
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
        Binary,
        MessageStructure
    }
}
