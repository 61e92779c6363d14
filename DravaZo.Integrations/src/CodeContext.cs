/*
 * Pairs a workflow instance with one of its activity instances, each held as a settable property.
 */
namespace DravaZo.Integrations
{
	public class CodeContext
	{
		public IWorkflowInstance workflowInstance { get; set; }
		public IActivityInstance activityInstance { get; set; }
	}
}
