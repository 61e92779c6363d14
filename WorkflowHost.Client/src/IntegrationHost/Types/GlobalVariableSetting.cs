using DravaZo.GlobalVariables;

namespace IntegrationHost.Types
{
    /// <summary>
    /// A global variable as the host lists it: its definition and its current value.
    /// </summary>
    public class GlobalVariableSetting
    {
        public GlobalVariableSetting()
        {
        }

        public GlobalVariableSetting(string name, StorageLocations storageLocation, bool cache, string value)
        {
            Name = name;
            StorageLocation = storageLocation;
            Cache = cache;
            Value = value;
        }

        public string Name { get; set; }

        public StorageLocations StorageLocation { get; set; }

        public bool Cache { get; set; }

        public string Value { get; set; }
    }
}
