using System;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions
{
    /// <summary>
    /// Helpers for manipulating messages that use a framing protocol ala MLLP http://www.hl7standards.com/blog/2007/02/01/ack-message-original-mode-acknowledgement-vs-enhanced-mode-acknowledgement/
    /// </summary>
    public static class MLLPHelpers
    {
        /// <summary>
        /// Wraps the data in the frame. The message is placed between the framestart and frameend.
        /// </summary>
        public static byte[] WrapInFrame(byte[] data, IMLLPConnectionSetting connection)
        {
            int length = data.Length + connection.FrameStart.Length + connection.FrameEnd.Length;
            byte[] framedMessage = new byte[length];
            connection.MessageEncoding.GetBytes(connection.FrameStart).CopyTo(framedMessage, 0);
            data.CopyTo(framedMessage, connection.FrameStart.Length);
            connection.MessageEncoding.GetBytes(connection.FrameEnd).CopyTo(framedMessage, length - connection.FrameEnd.Length);
            return framedMessage;
        }

        /// <summary>
        /// Finds the index of an MLLP frame
        /// Do not just use IndexOf for stringbuilders as this method checks to make sure you don't get a false positive if the message happened to contain one or more characters of the frame.
        /// </summary>
        public static int GetFrameIndex(string data, int startPoint, char[] frame)
        {
            // Returns the index of the first position where every frame character appears in
            // sequence, starting the search at startPoint.
            int index = -1;
            bool fail = true;
            int start = startPoint;
            while (fail)
            {
                fail = false;
                index = data.IndexOf(frame[0], start);
                // A match at index 0 is not checked, and a miss (-1) ends the loop with -1
                // returned.
                if (index > 0)
                {
                    for (int i = 1; i < frame.Length; i++)
                    {
                        // Compares the next occurrence of each later frame character with its
                        // expected offset; e.g. frame of two chars found at 10 needs the second
                        // char first seen at 11, otherwise the search restarts at 11.
                        if(data.IndexOf(frame[i], index) != index + i)
                        {
                            fail = true;
                            start = index + 1;
                        }
                    }
                }
            }
            return index;
        }
    }
}
