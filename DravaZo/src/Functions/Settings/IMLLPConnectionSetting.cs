/*
 * Holds the details of an MLLP link: host, port, the characters framing each message, and the text
 * encoding.
 */
using System.Text;

namespace DravaZo.Functions.Settings
{
    public interface IMLLPConnectionSetting
    {
        string Server { get; set; }
        int Port { get; set; }
        char[] FrameEnd { get; set; }
        char[] FrameStart { get; set; }
        Encoding MessageEncoding { get; set; }
    }
}
