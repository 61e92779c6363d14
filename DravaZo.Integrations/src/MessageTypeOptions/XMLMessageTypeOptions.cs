/*
 * Serializable XML settings: a public CreateXmlDeclaration field, which starts false, optional
 * header and footer text, and FormatXml, which defaults to true. Per-field options add a nullable
 * IsAttribute that is left null when unset.
 */
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
	[Serializable()]
	public class XMLMessageTypeOptions : IMessageTypeOptions
	{
		public bool CreateXmlDeclaration;
		public bool HasHeader { get; set; }

		public string Header { get; set; }

		public bool HasFooter { get; set; }

		public string Footer { get; set; }
		public bool FormatXml { get; set; } = true;
	}
	[Serializable()]
	public class XMLFieldMessageTypeOptions : IFieldMessageTypeOptions
	{
		public bool? IsAttribute { get; set; }
	}
}
