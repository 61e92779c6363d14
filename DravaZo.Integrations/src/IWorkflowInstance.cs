/*
 * A running workflow with its list of activities, a numeric instance id and a Guid. It finds an
 * activity instance by setting id, exposes the current and receiving activities, and reads and
 * writes string variables by name.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface IWorkflowInstance
	{
		List<IActivityInstance> Activities { get; set; }
		int InstanceId { get; set; }
		Guid Id { get; }
		IActivityInstance GetActivityInstance(Guid settingId);
		IActivityInstance CurrentActivityInstance { get; }
		IActivityInstance ReceivingActivityInstance { get; }

		string GetVariable(string variableName);
		void SetVariable(string variableName, string value);

	}
}
