/*
 * A log entry for one activity, whose display name is looked up from the function settings by its
 * Id.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageLog
{
    [JsonObject]
    [Serializable]
    public class ActivityLogItem : LogItem
    {
        public string Name
        {
            get
            {
                // Without loaded settings, or with no setting matching the Id, the name falls back
                // to the Guid text.
                if (SystemSettings.Instance.FunctionSettings == null)
                {
                    return Id.ToString();
                }
                var setting = FunctionHelpers.GetSettingById(Id);
                if (setting != null)
                {
                    return setting.Name;
                }
                return Id.ToString();
            }
        }
    }
}
