/*
 * Abstract base for custom activities that leaves only Process to subclasses. Prepare,
 * AllFunctionsSucceded, RollBack, Cancel and Close have empty bodies, so a subclass overrides just
 * the hooks it needs.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public abstract class CustomActivity : ICustomActivity
    {
        public abstract void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters);

        public virtual void Prepare(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
        {
        }
        public virtual void AllFunctionsSucceded(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
        {
        }
        public virtual void RollBack(IWorkflowInstance workflowInstance, IActivityInstance activityInstance)
        {
        }

        /// <summary>
        /// Cancel and Close receive no workflow or activity, so an override that needs them must
        /// keep its own references.
        /// </summary>
        public virtual void Cancel()
    {
    }
        public virtual void Close()
    {
        }
    }
}
