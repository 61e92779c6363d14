/*
 * Abstract base that leaves Transform, which changes a message using string parameters, to
 * subclasses.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
	public abstract class CustomTransformer : ICustomTransformer
	{
		public abstract void Transform(IWorkflowInstance workflowInstance, IMessage message, Dictionary<string, string> parameters);

	}
}
