/*
 * Holds the process-wide IEnvironmentFunctions implementation, which a host must register through
 * SetInstance before anything reads Instance. Also supplies EnvironmentFunctionsWithoutUI, a
 * default implementation for hosts with no user interface. The default runs callbacks inline,
 * reports that it is not running in WPF, finds certificates by thumbprint, returns a fixed status
 * page and points its data paths at the standard special folders. GlobalVariables reads Instance
 * in its static field initializers, so registration must happen before that class is first used.
 */
namespace DravaZo.Functions
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Permissions;

    /// <summary>
    /// Static class to get the Instance of the shared functions
    /// </summary>
    public static class EnvironmentFunctions
    {
        /// <summary>
        /// volatile, so an instance registered on one thread is seen by readers on others; a later
        /// SetInstance replaces it.
        /// </summary>
        private static volatile IEnvironmentFunctions instance;

        public static void SetInstance(IEnvironmentFunctions environmentFunctions)
        {
            instance = environmentFunctions;
        }

        public static IEnvironmentFunctions Instance
        {
            get
            {
                // No default is created, so reading before SetInstance has been called throws.
                if (instance == null)
                {
                    throw new Exception("The EnvironmentFunctions class has not been set. This is required for using the DravaZoWorkflow.dll in an application. You can use ." +
                        "  A WPF client use WorkflowFunctionsWithUI for basic functionality, but use EnvironmentFunctionsForWPF if this is a WPF app, or EnviromentFunctionsAzure for Azure.  Contact DravaZo support if you see this message, it is a bug");
                }

                return instance;
            }
        }
    }

    /// <summary>
    /// This is the base class for functions and which supplies the defaults with the exception ot MessageBoxShow
    /// </summary>
    public class EnvironmentFunctionsWithoutUI : IEnvironmentFunctions
    {
        public virtual void Invoke(Action callback)
        {
            // Runs the callback at once on the calling thread.
            callback.Invoke();
        }

        public virtual MyMessageBoxResult MessageBoxShow(string messageBoxText, string caption, MyMessageBoxButton button, MyMessageBoxImage image)
        {
            // Throws, so a host that shows message boxes needs a derived class that overrides
            // this.
            throw new NotImplementedException();
        }

        public virtual bool IsRunningInWPF()
        {
            return false;
        }

        public virtual X509Certificate2 GetCertificateFromCertificateStore(string certificateThumbPrint)
        {
            X509Store store = null;
            // These two names only feed the not-found error message.
            var storeLocationName = "Local Machine";
            var storeName = "Computers Certificate";
            // Asks the registered instance, not this object, so the store is CurrentUser My when
            // that instance reports WPF and LocalMachine My otherwise.
            if (EnvironmentFunctions.Instance.IsRunningInWPF())
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                storeLocationName = "Current User";
            }
            else
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            }
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so expired or untrusted certificates still match. When several
            // match, the first is returned.
            var certs = store.Certificates.Find(
                X509FindType.FindByThumbprint,
                certificateThumbPrint,
                false);

            if (certs.Count == 0)
            {
                throw new Exception($"The certificate with thumbprint '{certificateThumbPrint}' was not found.  Certificate must be installed in the {storeName} Store under {storeLocationName} -> Personal");
            }

            return certs[0];
        }

        public virtual string GetIndexHtml()
        {
            return @"<html><body>Integration Host Server is running. . .<br><a href=""workflowhost\ping\"">Click here to ping!</a></body></html>";
        }
        
        /// <summary>
        /// These default to the machine's special folders and can be reassigned. GlobalVariables
        /// builds its storage paths from ProgramDataPath when that type is first used, so a change
        /// must come before then.
        /// </summary>
        public virtual string ProgramDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public virtual string LocalApplicationDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public virtual string ApplicationDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public virtual bool IsStandAlone { get; set; } = true;

        
    }
}
