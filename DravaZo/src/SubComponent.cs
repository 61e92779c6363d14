/*
 * Leaf node of the HL7 part tree. A sub-component has no children, so every lookup below it
 * returns null, while its path, description name and text changes go through its parent.
 */
using System;
using System.Diagnostics;
using DravaZo.Functions;
using DravaZo.HL7Descriptions;
using DravaZo.Integrations;
namespace DravaZo;
[DebuggerDisplay("{DebuggerDisplay,nq}")]
[DebuggerTypeProxy(typeof(SubComponentDebuggingProxy))]
public class SubComponent : BasePart, IHL7SubComponent, IHL7Part
{
    public SubComponent(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart) : base(text, parent, locationCode, index, documentLocation, xPart)
    {
        LocationOfFirstCharacter = documentLocation;
    }

    string DebuggerDisplay
    {
        get
        {
            var path = GetPath();
            var description = "";
            var template = "                                                            ";

            if (XPart != null)
            {
                // Shorter paths leave more room for the description: a 9-character path gives a
                // limit of 18, and any path of 15 characters or more gets 12.
                description = Helpers.TruncateString(XPart.Description, Math.Max(27 - GetPath().Length, 12));
            }
            // Pads so that values line up. For path "PID.5.1" (7) and description "Name" (4), 60 -
            // (int)(11 * 0.85) = 51 characters of description, bracket and spaces come before "
            // =" and the text.
            return path + "(" + (description + ") " + template).Substring(0, 60 - (int)((path.Length + description.Length) * 0.85)) + "  =" + Text;
        }
    }

    protected override void LoadChildParts()
    {
        //Nothing to do here
    }

    public override BasePart SetCurrentLocation(int location)
    {
        return null;
    }

    public override string GetDescriptionName()
    {
        if (Parent == null)
        {
            return "";
        }
        else
        {
            return Parent.GetDescriptionName();
        }
    }

    public override string GetCurrentPath()
    {
        return LocationCode;
    }

    public override string GetPath()
    {
        var result = "";
        if (Parent != null)
        {
            result = Parent.GetPath();
        }
        // Builds the full path from the root down, so a parent path "PID.5.1" and code "2" give
        // "PID.5.1.2".
        return result + "." + LocationCode;
    }

    public override BasePart GetPart(PathSplitter path)
    {
        return null;
    }

    public override PositionInTheDocument SetCurrentPath(PathSplitter path)
    {
        return null;
    }

    public void SetTextEncoded(string text)
    {
        ((IHL7Part)this).SetText(Helpers.HL7Encode(text));
    }

    /// <summary>
    /// Sets this part's text before rebuilding the parent's text, so the parent is rebuilt from the
    /// new value.
    /// </summary>
    void IHL7Part.SetText(string value)
    {
        SetTextQuietly(value);
        RebuildParentTextQuietly();
    }
}
