namespace IntegrationHost.Types
{
    /// <summary>
    /// What an alert e-mail reports; the name, split into words, is part of its subject.
    /// </summary>
    public enum AlertReason
    {
        Started,
        Stopped,
        Error,
        ResponseError,
        HostServiceStarted,
        HostServiceStopped
    }
}
