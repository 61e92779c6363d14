/*
 * Read-only view of one activity run: its id, name, filter flag, message and response message.
 */
using System;

namespace DravaZo.Integrations
{
    public interface IActivityInstance
	{
		Boolean Filtered { get; }
		Guid Id { get; }

		IMessage Message { get; }
		IMessage ResponseMessage { get; }

        String Name { get; }
    }
}
