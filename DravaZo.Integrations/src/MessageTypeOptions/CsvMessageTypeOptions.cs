/*
 * Serializable CSV settings: optional header and footer text, a delimiter that defaults to a
 * comma, and a flag, on by default, to build the header from field names.
 */
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
	[Serializable()]
	public class CsvMessageTypeOptions : IMessageTypeOptions
	{
		public bool HasHeader { get; set; }

		public string Header { get; set; }

		public bool HasFooter { get; set; }

		public string Footer { get; set; }
		public string Delimiter { get; set; } = ",";
		public bool CreateHeaderFromFieldNames { get; set; } = true;

	}
}
