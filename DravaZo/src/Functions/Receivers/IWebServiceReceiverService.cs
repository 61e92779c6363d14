/*
 * WCF service contract with a single operation, SendMessage, taking and returning a string under
 * the stated namespace.
 */
using System.ServiceModel;

namespace DravaZo.Functions.Receivers
{
    [ServiceContract(Namespace = "http://DravaZo/WebServiceReceiver")]
    public interface IWebServiceReceiverService
    {
        [OperationContract]
        string SendMessage(string message);
    }
}
