/*
 * Debugger view for SubComponent that shows only its text, location code and description, and
 * keeps the wrapped object itself hidden.
 */
using System.Diagnostics;
namespace DravaZo;
public class SubComponentDebuggingProxy
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public SubComponent BaseType { get; set; }

    public SubComponentDebuggingProxy(SubComponent basetype)
    {
        BaseType = basetype;
    }

    public string Text { get => BaseType.Text; }

    public string LocationCode { get => BaseType.LocationCode; }

    /// <summary>
    /// Falls back to "Unavailable" when the sub-component has no XPart describing it.
    /// </summary>
    public string DebugHelperDescription
    {
        get
        {
            if (BaseType.XPart != null)
            {
                return BaseType.XPart.Description;
            }
            else
            {
                return "Unavailable";
            }
        }
    }
}
