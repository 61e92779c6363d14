/*
 * A disposable JSON message that also reads the structure at a path.
 */
using System;

namespace DravaZo.Integrations
{
	public interface IJsonMessage : IMessage, IDisposable
	{
		string GetStructureAtPath(string path);
	}
}
