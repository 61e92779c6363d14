namespace DravaZo
{
    /// <summary>
    /// The HL7 v2 acknowledgement that came back for a message sent from the editor.
    /// </summary>
    public class AckMessage : Message
    {
        public AckMessage(string text, bool isShown) : base(text, isShown)
        {
        }
    }
}
