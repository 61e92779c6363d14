/*
 * Eight states a function provider can report, with Constructed as value 0.
 */
using DravaZo.HL7Descriptions;

namespace DravaZo.Integrations
{
    public enum FunctionProviderStatuses
    {
        Constructed, Ready, Processing,Finalizing, RollingBack, Canceled, Closed, Errored
    }
}
