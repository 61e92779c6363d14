namespace DravaZo
{
	/// <summary>
	/// The options of one message type, such as CSV delimiters or an XML declaration.
	/// </summary>
	public interface IMessageTypeOptions
	{
	}
}
