/*
 * A SOAP client for SharePoint's Lists service, limited to four reads: the site's lists, one
 * list's properties, a list's content types and one content type's definition. Each returns the
 * response's raw XmlNode, which callers query with XPath by local name, so namespace prefixes in
 * the answer do not matter.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace CB_SharePoint.SP_Lists
{
    /// <summary>Client proxy of Lists.asmx, only the operations the connector calls.</summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = Lists.NS)]
    public class Lists : SoapHttpClientProtocol
    {
        internal const string NS = "http://schemas.microsoft.com/sharepoint/soap/";

        public Lists()
        {
            this.Url = global::CB_SharePoint.Properties.Settings.Default.CB_SharePoint_SP_Lists_Lists;
        }

        [SoapDocumentMethod(NS + "GetListCollection", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListCollection()
        {
            // GetListCollection takes no parameters, hence the empty argument array.
            return (XmlNode)this.Invoke("GetListCollection", new object[0])[0];
        }

        [SoapDocumentMethod(NS + "GetList", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetList(string listName)
        {
            // The connector passes the list's ID here, not its title.
            return (XmlNode)this.Invoke("GetList", new object[] { listName })[0];
        }

        [SoapDocumentMethod(NS + "GetListContentTypes", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentTypes(string listName, string contentTypeId)
        {
            // The connector passes an empty contentTypeId and keeps every ContentType element of
            // the answer.
            return (XmlNode)this.Invoke("GetListContentTypes", new object[] { listName, contentTypeId })[0];
        }

        [SoapDocumentMethod(NS + "GetListContentType", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentType(string listName, string contentTypeId)
        {
            // The answer holds the content type's Fields, from which the connector builds the
            // index field choices.
            return (XmlNode)this.Invoke("GetListContentType", new object[] { listName, contentTypeId })[0];
        }
    }
}
