/*
 * Serializable JSON settings: optional header and footer text, and a FormatJson flag that defaults
 * to true.
 */
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
	[Serializable()]
	public class JsonMessageTypeOptions : IMessageTypeOptions
	{
		public bool HasHeader { get; set; }

		public string Header { get; set; }

		public bool HasFooter { get; set; }

		public string Footer { get; set; }
		public bool FormatJson { get; set; } = true;
	}
}
