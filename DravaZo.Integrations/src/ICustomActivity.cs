/*
 * Contract for pluggable activities, with hooks to prepare, process with string parameters, report
 * success, roll back, cancel and close. Only Cancel and Close take no workflow or activity
 * instance.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface ICustomActivity
    {
		void Prepare(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
		void AllFunctionsSucceded(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
		void RollBack(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);

		void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters);
		void Cancel();
		void Close();
	}
}
