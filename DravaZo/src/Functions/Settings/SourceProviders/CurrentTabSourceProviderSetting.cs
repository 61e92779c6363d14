using System;
using System.Linq;

namespace DravaZo.Functions.Settings.SourceProviders
{
    [Serializable]
    public class CurrentTabSourceProviderSetting : SourceProviderSetting, ICurrentTabSourceProviderSetting
    {
        public StartLocation StartLocation { get; set; }

        public override string Details
        {
            // With CurrentItem, ReverseOrder reads "down" and its absence reads "up". From the
            // ends, ReverseOrder means top down and otherwise bottom up.
            get { return "Current Tab " + (StartLocation == StartLocation.CurrentItem ? 
                    "from selected" + (ReverseOrder ? " down":" up"): ReverseOrder?"from top down":"from bottom up"); }
        }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditCurrentTabSourceProviderSetting"; }
        }

        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.SourceProviders.CurrentTab"; }
        }

        
        public bool ReverseOrder { get; set; }
    }
}
