/*
 * Replaces the text of the message part found at Path with ToValue.
 */
namespace DravaZo.MessageUpdaters;
public class StringMessageUpdater : MessageUpdater
{
    public override Message Update(Message message)
    {
        var part = message.GetPart(Path);
        if (part != null)
        {
            // Splices by character offset: with text "ABC|DEF|GHI", the part "DEF" at 4 and
            // ToValue "X", the result is "ABC|X|GHI". A missing part leaves the message unchanged.
            message.Text = message.Text.Substring(0, part.PositionInTheDocument.Start) + ToValue + message.Text.Substring(part.PositionInTheDocument.Start + part.Text.Length);
            part.Message.Reload();
        }

        return message;
    }

    public PathSplitter Path { get; set; }
    public string ToValue { get; set; }

    public override string ToString()
    {
        return "set " + Path + " to \"" + Helpers.TruncateString(ToValue, 20) + "\"";
    }
}
