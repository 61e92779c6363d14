/*
 * Message validity filter, valid or invalid, with readable Description labels.
 */
using System.ComponentModel;

namespace DravaZo.MessageFilters
{
    public enum ValidMessageFilterComparers
    {
        [Description("message is valid")]
        Valid,
        [Description("message is invalid")]
        Invalid
    }
}
