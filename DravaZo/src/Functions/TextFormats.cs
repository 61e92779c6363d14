/*
 * Case and truncation choices, read through TextFormat and Truncation on IValueCanBeFormatted.
 */
namespace DravaZo.Functions
{
    public enum TextFormats
    {
        None,
        LowerCase,
        UpperCase,
        TitleCase,
        McNameCase
    }

    public enum Truncation
    {
        None,
        Truncate,
        TruncateWithDotDotDot,
        Trim
    }
}
