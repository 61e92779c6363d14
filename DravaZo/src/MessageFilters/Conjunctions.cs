/*
 * Shows how filter conditions join, with lowercase Description labels "and" and "or".
 */
using DravaZo.LookupTables;
using System.ComponentModel;

namespace DravaZo.MessageFilters
{
    public enum Conjunctions
    {
        [Description("and")]
        And,
        [Description("or")]
        Or
    }
}
