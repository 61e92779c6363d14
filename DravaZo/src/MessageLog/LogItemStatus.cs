/*
 * States a log item can hold, with Processing as value 0.
 */
namespace DravaZo.MessageLog
{
    public enum LogItemStatus
    {
        Processing, Completed, Errored, Cancelled, Filtered
    }
}
