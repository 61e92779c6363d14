namespace IntegrationHost.Types
{
    /// <summary>
    /// The host's answer to a ping.
    /// </summary>
    public class PingResult
    {
        public string InstanceName { get; set; }

        public bool IsLicenseValid { get; set; }

        public bool IsDevelopmentLicense { get; set; }

        public bool IsStandAlone { get; set; }
    }
}
