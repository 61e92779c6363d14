/*
 * MLLP sender that can get a reply, with flags to wait for and use the response, keep-open, a
 * timeout and an encoding name.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using System.Text;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IMLLPSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IMLLPConnectionSetting
    {
        bool WaitForResponse { get; set; }
        bool UseResponse { get; set; }
        bool KeepConnectionOpen { get; set; }
        int TimeoutSeconds { get; set; }
        /// <summary>
        /// This Encoding is a string, separate from the MessageEncoding object inherited from the
        /// connection contract.
        /// </summary>
        string Encoding { get; set; }
    }
}
