/*
 * Process-wide notification point. The host sets CreateNotificationMethod, and every
 * CreateNotification overload forwards to it. Where the caller gives no value, the overloads fill
 * in Guid.Empty for the workflow, false for critical and an empty uniqueness code. Without a host
 * delegate the text is only written to the info log.
 */
using System;

namespace DravaZo.Notifications;
public sealed class NotificationsManager
{
    /// <summary>
    /// volatile together with the lock below gives double-checked creation, so only one instance is
    /// ever built even when first reads race.
    /// </summary>
    static volatile NotificationsManager instance;
    static readonly object syncRoot = new();

    /// <summary>
    /// The arguments are text, workflow id, critical flag and uniqueness code, in that order. It
    /// stays null until a host assigns it.
    /// </summary>
    public Action<string, Guid, bool, string> CreateNotificationMethod;

    private NotificationsManager() { }

    public static NotificationsManager Instance
    {
        get
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new NotificationsManager();
                    }
                }
            }
            return instance;
        }
    }

    public void CreateNotification(string text)
    {
        CreateNotification(text, "");
    }

    public void CreateNotification(string text, string uniquenessCode)
    {
        if (CreateNotificationMethod == null)
        {
            Log.Instance.Info("Notifications are Integration Host only. " + text);
        }
        else
        {
            CreateNotificationMethod.Invoke(text, Guid.Empty, false, uniquenessCode);
        }
    }

    public void CreateNotification(string text, Guid workflowId, string uniquenessCode)
    {
        if (CreateNotificationMethod == null)
        {
            Log.Instance.Info("Notifications are Integration Host only. " + text);
        }
        else
        {
            CreateNotificationMethod.Invoke(text, workflowId, false, uniquenessCode);
        }
    }

    public void CreateNotification(string text, Guid workflowId, bool critical, string uniquenessCode)
    {
        if (CreateNotificationMethod == null)
        {
            Log.Instance.Info("Notifications are Integration Host only. " + text);
        }
        else
        {
            CreateNotificationMethod.Invoke(text, workflowId, critical, uniquenessCode);
        }
    }
}
