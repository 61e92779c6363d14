/*
 * Adds one flag for receivers that can run a post-processing step.
 */
namespace DravaZo.Functions.Settings
{
    public interface IReceiverExecutesPostProcessSetting
    {
        bool ExecutePostProcess { get; set; }
    }
}
