/*
 * HTTP sender: target server, method, content type, and authentication by user name and password
 * or by certificate. It also sets a proxy mode, timeout in seconds, default credentials, headers
 * and an encoding name.
 */
using DravaZo.GlobalVariables;
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;
using System.Collections.Generic;
using DravaZo.Functions.Settings;
using DravaZo.Functions;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IHttpSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        bool WaitForResponse { get; set; }
        string Server { get; set; }
        HttpMethods Method { get; set; }
        string ContentType { get; set; }
        bool Authentication { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        /// <summary>
        /// Gives the Server value for one workflow instance, beside the stored Server text.
        /// </summary>
        string ServerRuntimeValue(WorkflowInstance workflowInstance);
        bool UseAuthenticationCertificate { get; set; }
        string AuthenticationCertificateThumbprint { get; set; }
        bool PreAuthenticate { get; set; }
        /// <summary>
        /// UseProxy takes one of three ProxySettings values rather than a boolean.
        /// </summary>
        ProxySettings UseProxy { get; set; }
        string ProxyAddress { get; set; }
        string ProxyUserName { get; set; }
        string ProxyPassword { get; set; }
        int TimeoutSeconds { get; set; }
        bool UseDefaultCredentials { get; set; }
        /// <summary>
        /// Headers reuse DatabaseSettingParameter as their element type.
        /// </summary>
        List<DatabaseSettingParameter> Headers { get; set; }
        string Encoding { get; set; }
    }

    /// <summary>
    /// Four HTTP methods with implicit values 0 to 3, so POST is the value of an unset field.
    /// </summary>
    public enum HttpMethods
    {
        POST,
        GET,
        PUT,
        DELETE,
    }
}
