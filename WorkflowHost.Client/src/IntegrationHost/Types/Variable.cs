namespace IntegrationHost.Types
{
    /// <summary>
    /// A variable's name and value as logged.
    /// </summary>
    public class Variable
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
