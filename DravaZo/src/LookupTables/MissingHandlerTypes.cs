/*
 * Choices for a lookup miss: the original value, an empty string, null, or an error.
 */
namespace DravaZo.LookupTables
{
    public enum MissingHandlerTypes
    {
        ReturnOriginalValue, ReturnEmptyString, ReturnNull, ThrowError
    }
}
