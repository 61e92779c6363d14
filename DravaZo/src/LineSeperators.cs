/*
 * Line separator choices, including cr or lf and two variants that exclude separators inside
 * quotes; Unspecified is the default.
 */
namespace DravaZo
{
    public enum LineSeperators
    {
        Unspecified,
        cr,
        lf,
        crlf,
        crOrLf,
        lfExceptWithinQuotes,
        crExceptWithinQuotes
    }
}
