/*
 * Holds one activity's run inside a workflow: the message it worked on, its response and the id of
 * the function setting that ran.
 */
using System;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;

namespace DravaZo;
public class ActivityInstance : IActivityInstance
{
    private ISetting setting;

    public ActivityInstance(IMessage message, Guid functionId)
    {
        this.Id = functionId;
        this.Message = message;
    }

    public IMessage Message { get; internal set; }
    public IMessage ResponseMessage { get; internal set; }
    public Guid Id { get; internal set; }

    public bool Filtered { get; set; }

    /// <summary>
    /// Looks the setting up by Id on the first call and caches it, so later Name reads skip the
    /// search.
    /// </summary>
    private ISetting GetSetting()
    {
        if (setting == null)
        {
            setting = FunctionHelpers.GetSettingById(Id);
        }
        return setting;
    }

    public string Name => GetSetting().Name;
}
