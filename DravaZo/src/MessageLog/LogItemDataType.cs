/*
 * Kinds of logged data: sent, received, response, error or none.
 */
namespace DravaZo.MessageLog
{
    public enum LogItemDataType
    {
        Sent, Received, Response,Error,None
    }    
}
