/*
 * Values held in IFunctionProvider.Status, running from Constructed to Closed or Errored.
 */
namespace DravaZo.Functions
{
    public enum FunctionProviderStatuses
    {
        Constructed,
        Ready,
        Processing,
        Finalizing,
        RollingBack,
        Canceled,
        Closed,
        Errored
    }
}
