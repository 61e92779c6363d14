using System;

namespace DravaZo.Integrations
{
	/// <summary>
	/// Marks a custom activity class as using the inbound message.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class InMessageAttribute : Attribute
	{
	}
}
