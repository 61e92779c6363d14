using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// An e-mail sent when a workflow, or the host, does one of the things switched on here.
    /// </summary>
    [Serializable]
    public class Alert
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Guid.Empty applies the alert to every workflow and to the host service.
        /// </summary>
        public Guid WorkflowId { get; set; }

        public bool AlertWhenIntegrationStarted { get; set; }

        public bool AlertWhenIntegrationStopped { get; set; }

        public bool AlertOnIntegrationError { get; set; }

        public bool AlertOnResponseError { get; set; }

        public bool AlertWhenHostServiceStarted { get; set; }

        public bool AlertWhenHostServiceStopped { get; set; }

        public string SmtpServer { get; set; }

        public int Port { get; set; }

        public bool EnableSSL { get; set; }

        /// <summary>
        /// When true, UserName and Password are sent to the SMTP server.
        /// </summary>
        public bool PassCredentials { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public List<string> ToEmailAddress { get; set; } = new List<string>();

        public string FromEmailAddress { get; set; }

        /// <summary>
        /// Global variable placeholders in the body are replaced with their values when sent.
        /// </summary>
        public string EmailBody { get; set; }

        public bool IsEmailBodyHTML { get; set; }
    }
}
