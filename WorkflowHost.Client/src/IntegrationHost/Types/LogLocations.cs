namespace IntegrationHost.Types
{
    /// <summary>
    /// Where the message log is kept: the host's memory (saved to its file) or a SQL Server
    /// database.
    /// </summary>
    public enum LogLocations
    {
        Memory,
        SqlServer
    }
}
