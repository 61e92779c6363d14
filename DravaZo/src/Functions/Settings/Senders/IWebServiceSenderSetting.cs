/*
 * Web service sender: server, WSDL, service name, action and operation, and SOAP version. It
 * supports user name and password authentication, optionally in the SOAP header, or a certificate.
 * It also has a proxy mode, a timeout and a manual configuration flag.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Functions.WCF;
using DravaZo.Workflow;
using System;
using DravaZo.Functions.Settings;
using DravaZo.Functions;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IWebServiceSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        bool WaitForResponse { get; set; }
        string Server { get; set; }
        string Wsdl { get; set; }
        string ServiceName { get; set; }
        string Action { get; set; }
        bool UseSoap12 { get; set; }
        bool PassAuthenticationInSoapHeader { get; set; }
        WebServiceOperation Operation { get; set; }
        bool ManualConfiguration { get; set; }
        bool Authentication { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        bool UseAuthenticationCertificate { get; set; }
        string AuthenticationCertificateThumbprint { get; set; }
        bool PreAuthenticate { get; set; }
        ProxySettings UseProxy { get; set; }
        string ProxyAddress { get; set; }
        string ProxyUserName { get; set; }
        string ProxyPassword { get; set; }
        /// <summary>
        /// TimeoutSeconds is an int count of seconds, and no range is set here.
        /// </summary>
        int TimeoutSeconds { get; set; }
        bool UseDefaultCredentials { get; set; }
    }


    /// <summary>
    /// Proxy modes. UseDefaultProxy has value 0, so it is what an unset ProxySettings field holds.
    /// </summary>
    public enum ProxySettings
    {
        UseDefaultProxy,
        ManualProxy,
        None
    }
}
