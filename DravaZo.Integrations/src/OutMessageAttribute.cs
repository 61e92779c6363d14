using System;

namespace DravaZo.Integrations
{
	/// <summary>
	/// Marks a custom activity class as using the outbound message.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class OutMessageAttribute : Attribute
	{
	}
}
