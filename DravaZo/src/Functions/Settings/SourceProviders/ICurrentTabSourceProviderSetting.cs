/*
 * Current-tab source provider: start at the current or first item, and whether to read items in
 * reverse order.
 */
using DravaZo.Workflow;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.SourceProviders
{
    public interface ICurrentTabSourceProviderSetting : ISourceProviderSetting, ISetting
    {
        StartLocation StartLocation { get; set; }
        bool ReverseOrder { get; set; }
    }

    public enum StartLocation
    {
        CurrentItem, FirstItem
    }
}
