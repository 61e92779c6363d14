/*
 * Root contract shared by every setting. It covers identity, display and type names, and a version
 * with an upgrade step. It also has helpers that walk child settings and activity ids.
 */
using DravaZo.GlobalVariables;
using DravaZo.Workflow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISetting
    {
        string Name { get; set; }
        string Details { get; }
        Guid Id { get; set; }
        string SettingDialogType { get; }
        string FunctionProviderType { get; }
        string ConnectionTypeName { get; }
        List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited);
        int Version { get; set; }

        string Upgrade();
        /// <summary>
        /// Receives a map from each old activity Guid to its replacement.
        /// </summary>
        void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary);

        List<Guid> GetAllActivitiesAtRootLevel();
        List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId);
    }
}
