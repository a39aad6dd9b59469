using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

// SOAP clients of the providers' services that are called directly rather than through
// Util.Invoke; Url is set by the caller.
namespace EvleRia.hsm
{
    [WebServiceBinding(Name = "PublishServiceSoap12", Namespace = "http://tempuri.org/")]
    public class PublishService : SoapHttpClientProtocol
    {
        public PublishService() { SoapVersion = SoapProtocolVersion.Soap12; }

        [SoapDocumentMethod("http://tempuri.org/UpdateCus", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int UpdateCus(string XMLCusData, string username, string pass, int convert)
        {
            return (int)Invoke("UpdateCus", new object[] { XMLCusData, username, pass, convert })[0];
        }
    }
}

namespace EvleRia.hsmp
{
    [WebServiceBinding(Name = "PortalServiceSoap12", Namespace = "http://tempuri.org/")]
    public class PortalService : SoapHttpClientProtocol
    {
        public PortalService() { SoapVersion = SoapProtocolVersion.Soap12; }

        [SoapDocumentMethod("http://tempuri.org/downloadInvPDFFkeyNoPay", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string downloadInvPDFFkeyNoPay(string fkey, string userName, string userPass)
        {
            return (string)Invoke("downloadInvPDFFkeyNoPay", new object[] { fkey, userName, userPass })[0];
        }
    }
}

namespace EvleRia.mv
{
    [WebServiceBinding(Name = "PublishServiceSoap12", Namespace = "http://tempuri.org/")]
    public class PublishService : SoapHttpClientProtocol
    {
        public PublishService() { SoapVersion = SoapProtocolVersion.Soap12; }

        [SoapDocumentMethod("http://tempuri.org/UpdateCustomer", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string UpdateCustomer(string xmlCusData, string username, string pass, string plugin)
        {
            return (string)Invoke("UpdateCustomer", new object[] { xmlCusData, username, pass, plugin })[0];
        }
    }
}
