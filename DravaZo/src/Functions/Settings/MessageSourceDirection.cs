/*
 * Says where a transformer reads from: inbound, outbound or variable.
 */
namespace DravaZo.Functions.Settings
{
    public enum MessageSourceDirection
    {
        inbound, outbound, variable
    }
}
