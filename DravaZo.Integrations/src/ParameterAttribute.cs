using System;

namespace DravaZo.Integrations
{
	/// <summary>
	/// Declares a parameter of a custom activity or transformer; the engine reads these from the class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ParameterAttribute : Attribute
	{
		public ParameterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsRequired { get; set; }
	}
}
