/*
 * String filter comparisons, each with a Description holding its readable phrase. They cover
 * equality, substrings, length, emptiness and case. They also cover membership in the message, a
 * data table or a list.
 */
using System.ComponentModel;

namespace DravaZo.MessageFilters
{
    public enum StringMessageFilterComparers
    {
        [Description("equal to")]
        Equals,
        [Description("containing")]
        Contains,
        [Description("starting with")]
        StartsWith,
        [Description("ending with")]
        EndsWith,
        [Description("longer than")]
        LengthGreaterThan,
        [Description("shorter than")]
        LengthLessThan,
        [Description("empty")]
        Empty,
        [Description("in message")]
        InMessage,
        [Description("in data table")]
        InDataTable,
        [Description("in Title Case")]
        IsTitleCase,
        [Description("in UPPER case")]
        IsUpperCase,
        [Description("in lower case")]
        IsLowerCase,
        /// <summary>
        /// InList's label marks its operand as comma-separated values.
        /// </summary>
        [Description("in list (csv)")]
        InList,
    }
}
