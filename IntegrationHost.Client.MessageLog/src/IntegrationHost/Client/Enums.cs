/*
 * Holds enumerations for message formats, for the kinds of element in a message path, for a few
 * HL7 segment names, and for whether a search runs at once or after a delay.
 */
using System.ComponentModel;
using IntegrationHost.Types;

namespace IntegrationHost.Client
{
    public enum MessageTypes
    {
        Unknown,

        /// <summary>
        /// The Description attribute gives this member the label HL7 for any code that reads
        /// DescriptionAttribute in place of the member name.
        /// </summary>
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

    public enum PathTypes
    {
        None,

        Segment,

        SegmentIndex,

        Field,

        FieldRepeatIndex,

        Component,

        SubComponent,

        Hyphen,

        Dot
    }

    public enum SegmentsEnum
    {
        MSH,

        PID,

        MSA
    }

    public enum SearchMode
    {
        Instant,

        Delayed
    }

}
