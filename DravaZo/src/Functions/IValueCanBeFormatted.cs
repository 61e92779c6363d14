/*
 * Formatting options a bound value can carry: an encoding, start and end positions, a format
 * string, text case, truncation, truncation and padding lengths, replace, remove and lookup text.
 * hasFormat can only be read, while the other members can also be set.
 */
using System.Linq;
using System.Text;

namespace DravaZo.Functions
{
    public interface IValueCanBeFormatted
    {
        Encodings Encoding { get; set; }
        int End { get; set; }
        string Format { get; set; }
        bool hasFormat { get; }
        bool IsActivityBinding { get; set; }
        int Start { get; set; }
        TextFormats TextFormat { get; set; }
        Truncation Truncation { get; set; }
        int TruncationLength { get; set; }
        int PaddingLength { get; set; }
        string Replace { get; set; }
        string ReplaceWith { get; set; }
        string Remove { get; set; }
        string Lookup { get; set; }

    }
}
