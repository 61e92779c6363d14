/*
 * Base for workflow settings. It gives each setting a Guid id, a format version checked by
 * Upgrade, and a name. It also supplies the shared walk that lists a setting's own id plus its
 * activity ids, optionally stopping at a given setting id. GetAllSettingInstances turns that id
 * list into setting objects, together with each one's filter and transformer settings. The static
 * overloads let types outside this hierarchy, such as NotSetSetting, use the same walk.
 */
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class Setting : ISetting
    {
        /// <summary>
        /// A new id is made per instance, and the Id getter also replaces an empty one, so Id is
        /// never Guid.Empty when read.
        /// </summary>
        private Guid id = Guid.NewGuid();
        public int Version { get; set; } = systemVersion;
        /// <summary>
        /// The current format version: new settings start at it, and Upgrade raises older ones to
        /// it.
        /// </summary>
        private const int systemVersion = 2;
        protected Setting()
        {
        }

        public Guid Id
        {
            get
            {
                if(id == Guid.Empty)
                {
                    id = Guid.NewGuid();
                }
                return id;
            }

            set
            {
                id = value;
            }
        }

        [JsonIgnore]
        public abstract string Details { get; }
        [JsonIgnore]
        public abstract string SettingDialogType { get; }
        [JsonIgnore]
        public abstract string FunctionProviderType { get; }
        [JsonIgnore]
        public abstract string ConnectionTypeName { get; }
        public virtual string Name { get; set; }

        public virtual List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            return new List<ISetting>();
        }

        public virtual string Upgrade()
        {
            // A setting from a newer format is refused: Version 3 throws, while Version 1 is
            // raised to 2 and null is returned.
            if (Version > systemVersion)
                throw new Exception("Cannot import this workflow as it was created on a newer version.  Please upgrade to import.");
            Version = systemVersion;
            return null;
        }

        public virtual void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {

        }

        public List<Guid> GetAllActivitiesAtRootLevel()
        {
            return GetAllActivitiesAtRootLevel(this);
        }

        public List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId)
        {
            return GetAllActivitiesAtRootLevel(this, lastSettingId);
        }

        public static List<Guid> GetAllActivitiesAtRootLevel(ISetting setting)
        {
            return GetAllActivitiesAtRootLevel(setting, Guid.Empty);
        }

        public static List<Guid> GetAllActivitiesAtRootLevel(ISetting setting, Guid lastSettingId)
        {
            var all = new List<Guid>();
            all.Add(setting.Id); //the setting id must be there for highlighting and break points to work

            // Reaching the stop id at the root returns just the root. The exception is a receiver
            // with a custom response, whose activities are still listed.
            if(setting.Id == lastSettingId)
            {
                if (!(setting is IReceiverWithResponseSetting)
                    || !((IReceiverWithResponseSetting)setting).ReturnCustomResponse)
                    return all;
            }

            if (setting is ISettingWithActivities)
            {
                var activitySetting = (ISettingWithActivities)setting;
                // With a stop id, activities are added up to and including it: Activities [A, B,
                // C] with stop B give [root, A, B]. A stop id that is not in the list adds all of
                // them.
                if(lastSettingId != Guid.Empty)
                {
                    foreach (Guid id in activitySetting.Activities)
                    {
                        all.Add(id);
                        if (id == lastSettingId)
                            break;
                    }
                } else
                {
                    all.AddRange(activitySetting.Activities);
                }
            }

            //  Many of the activities in all.Add(setting.Id), all.Add(item) have filters and transformers, but we do NOT add the filters
            //  and transformers to the list of all. The function GetAllSettingInstances has the option to pull them in, we just don't want
            //  them here.
            return all;
        }

        public static List<ISetting> GetAllSettingInstances(ISetting rootSetting)
        {
            List<ISetting> all = new List<ISetting>();
            // Each id is resolved through the stored settings and unknown ids are skipped. Each
            // found setting is followed by its filter setting and then its transformer setting,
            // when they exist.
            foreach (Guid id in rootSetting.GetAllActivitiesAtRootLevel())
            {
                var setting = Functions.FunctionHelpers.GetSettingById(id);
                if (setting != null)
                {
                    all.Add(setting);
                    if(setting is ISettingWithFilters)
                    {
                        var settingWithFilters = (ISettingWithFilters)setting;
                        var filter = Functions.FunctionHelpers.GetSettingById(settingWithFilters.Filters);
                        if (filter != null)
                            all.Add(filter);
                    }
                    if (setting is ISettingWithTransformers)
                    {
                        var settingWithTransformers = (ISettingWithTransformers)setting;
                        var transformer = Functions.FunctionHelpers.GetSettingById(settingWithTransformers.Transformers);
                        if (transformer != null)
                            all.Add(transformer);
                    }
                }
            }
            return all;
        }
    }
}
