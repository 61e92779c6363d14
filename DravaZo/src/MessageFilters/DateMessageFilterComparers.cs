/*
 * Date filter comparisons, each with a Description label for display, including empty, in-message
 * and invalid-date checks.
 */
using System.ComponentModel;

namespace DravaZo.MessageFilters
{
    public enum DateMessageFilterComparers
    {
        [Description("=")] Equals,
        [Description(">")] GreaterThan,
        [Description("<")] LessThan,
        [Description(">=")] GreaterThanOrEqualTo,
        [Description("<=")] LessThanOrEqualTo,
        [Description("empty")] Empty,
        [Description("in message")] InMessage,
        [Description("invalid date")] InvalidDate
    }
}
