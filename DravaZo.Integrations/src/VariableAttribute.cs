using System;

namespace DravaZo.Integrations
{
	/// <summary>
	/// Declares a variable that a custom activity or transformer creates; the engine reads these from the class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class VariableAttribute : Attribute
	{
		public VariableAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public string SampleValue { get; set; }
	}
}
