/*
 * Fills the place of an ISetting when none has been chosen. It reports fixed values, ignores
 * writes and takes part in activity listing like any other setting.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public class NotSetSetting : ISetting
    {
        /// <summary>
        /// JsonIgnore keeps Json.NET from reading these throwing getters when the object is
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public string ConnectionTypeName => throw new NotImplementedException();

        public string Details => "Setting not set";

        public bool Disabled { get => false; set { } }

        [JsonIgnore]
        public string FunctionProviderType => throw new NotImplementedException();

        /// <summary>
        /// Id, Name and Disabled return fixed values and discard anything assigned, so neither
        /// deserializing nor editing can change them.
        /// </summary>
        public Guid Id { get => Guid.Empty; set { } }
        public string Name { get => ""; set { } }

        [JsonIgnore]
        public string SettingDialogType => throw new NotImplementedException();

        [JsonIgnore]
        public int Version { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            throw new NotImplementedException();
        }

        public void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            
        }

        public string Upgrade()
        {
            return "";
        }

        public List<Guid> GetAllActivitiesAtRootLevel()
        {
            // This type has no activities, so either overload returns a one-item list holding its
            // own Id.
            return Setting.GetAllActivitiesAtRootLevel(this);
        }

        public List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId)
        {
            return Setting.GetAllActivitiesAtRootLevel(this, lastSettingId);
        }
    }
}
