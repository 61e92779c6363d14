/*
 * Hides platform services from the functions: message boxes, invoking a callback, data paths,
 * whether it runs standalone or in WPF, certificate lookup by thumbprint and an index page. The
 * three enums carry the same numbers as the WPF message box enums.
 */
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions
{
    public interface IEnvironmentFunctions
    {
        MyMessageBoxResult MessageBoxShow(string messageBoxText, string caption, MyMessageBoxButton button, MyMessageBoxImage image);
        void Invoke(System.Action callback);
        bool IsRunningInWPF();
        string ProgramDataPath { get; set; }
        string LocalApplicationDataPath { get; set; }
        string ApplicationDataPath { get; set; }
        bool IsStandAlone { get; set; }
        X509Certificate2 GetCertificateFromCertificateStore(string certificateThumbPrint);
        string GetIndexHtml();
    }

    /// <summary>
    /// The numbers equal WPF's MessageBoxButton values, so the two enums can be cast to each other;
    /// 2 is unused.
    /// </summary>
    public enum MyMessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    /// <summary>
    /// Several names share one number, for example Hand, Stop and Error are all 16, so turning 16
    /// back into a name may give any of them; compare by value.
    /// </summary>
    public enum MyMessageBoxImage
    {
        None = 0,
        Hand = 16,
        Stop = 16,
        Error = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }

    /// <summary>
    /// The numbers equal WPF's MessageBoxResult values, which is why Yes is 6 and No is 7.
    /// </summary>
    public enum MyMessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }
}
