/*
 * Serializable HL7 settings: header text and a message date format that defaults to
 * yyyyMMddHHmmss.
 */
using System;

namespace DravaZo.Integrations.MessageTypeOptions
{
	[Serializable()]
	public class HL7MessageTypeOptions : IMessageTypeOptions
	{
		public string Header { get; set; }
		public string MessageDateFormat { get; set; } = "yyyyMMddHHmmss";
	}
}
