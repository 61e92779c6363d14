/*
 * A serializable data model describing a web service. Services hold named endpoints with
 * addresses. Endpoints hold operations, each with its SOAP action, its request and response SOAP
 * text, and its options. Each operation's input and output objects split their message parts into
 * header and body lists. The lists start empty rather than null, so callers can add to them
 * straight away.
 */
using System;
using System.Collections.Generic;
namespace DravaZo.Functions.WCF
{
    [Serializable]
    public class WebServiceProperties
    {
        public List<WebServiceServices> WebServiceServices { get; set; } = new List<WebServiceServices>();
    }
    [Serializable]
    public class WebServiceServices
    {
        public string Name { get; set; }
        public List<WebServiceEndPoint> EndPoint { get; set; } = new List<WebServiceEndPoint>();
    }
    [Serializable]
    public class WebServiceEndPoint
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public List<WebServiceOperation> Operations { get; set; } = new List<WebServiceOperation>();
    }
    [Serializable]
    public class WebServiceOperation : IComparable
    {
        public string Name { get; set; }
        public string Action { get; set; }
        public string RequestSoap { get; set; }
        public string ResponseSoap { get; set; }
        /// <summary>
        /// Input, Output, IsOneWay and WebServiceMessage.Message can be set only from within this
        /// assembly.
        /// </summary>
        public WebServiceObject Input { get; internal set; }
        public WebServiceObject Output { get; internal set; }
        public bool IsOneWay { get; internal set; }
        /// <summary>
        /// Operations sort by Name. The cast throws InvalidCastException for a non-operation, and a
        /// null Name throws NullReferenceException.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Name.CompareTo(((WebServiceOperation)obj).Name);
        }
        /// <summary>
        /// Returns Name so that lists and pickers show the operation's name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
        public bool UseSoap12 { get; set; }
        public bool PassAuthenticationInSoapHeader { get; set; }

        public bool UseCertificateForAuthentication { get; set; }

        public bool AuthenticationCertificate { get; set; }
    }
    [Serializable]
    public class WebServiceObject
    {
        public string Name { get; set; }
        public List<WebServiceMessage> Header { get; set; } = new List<WebServiceMessage>();
        public List<WebServiceMessage> Body { get; set; } = new List<WebServiceMessage>();
    }
    [Serializable]
    public class WebServiceMessage
    {
        public string Name { get; set; }
        public string Element { get; set; }
        public string Message { get; internal set; }
    }
}
