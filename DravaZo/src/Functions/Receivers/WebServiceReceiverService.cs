/*
 * Service object behind the web service receiver. Each SendMessage call publishes its message,
 * blocks for up to two minutes until the receiver sets Status to responded, and then returns the
 * response text.
 */
using System.ServiceModel;
using System.Threading;

namespace DravaZo.Functions.Receivers
{
	public class WebServiceReceiverService : IWebServiceReceiverService
	{
        public enum WebServiceReceiverServiceStatus
		{
			waiting,
			receivedMessage,
			responded
		}

		public string InboundMessage { get; set; }
		public string OutboundMessage { get; set; }
		public WebServiceReceiverServiceStatus Status { get; set; }

		public string SendMessage(string message)
		{
			// Cleared first so that a call which times out returns an empty string.
			OutboundMessage = "";
			InboundMessage = message; 
			Status = WebServiceReceiverServiceStatus.receivedMessage;

            // wait two mins
            SpinWait.SpinUntil(() => Status == WebServiceReceiverServiceStatus.responded, 120000);
			Status = WebServiceReceiverServiceStatus.waiting;
			return OutboundMessage; 
		}


    }
}
