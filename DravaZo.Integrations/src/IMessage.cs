/*
 * Common message contract: the full text, plus reading values and writing values or structures by
 * path.
 */
using System;

namespace DravaZo.Integrations
{
	public interface IMessage : IDisposable
	{
		string Text { get; }
		string GetValueAtPath(string path);
		void SetValueAtPath(string toPath, string fromValue);
		void SetStructureAtPath(string toPath, string fromValue);
	}
}
