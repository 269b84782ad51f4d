/*
 * A SOAP client for SharePoint's Dws service exposing CreateFolder, which takes a site-relative
 * folder URL and hands back the service's XML answer as an unparsed string.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace CB_SharePoint.SP_Dws
{
    /// <summary>Client proxy of Dws.asmx, only CreateFolder.</summary>
    [WebServiceBinding(Name = "DwsSoap", Namespace = Dws.NS)]
    public class Dws : SoapHttpClientProtocol
    {
        internal const string NS = "http://schemas.microsoft.com/sharepoint/soap/dws/";

        public Dws()
        {
            this.Url = global::CB_SharePoint.Properties.Settings.Default.CB_SharePoint_SP_Dws_Dws;
        }

        /// <summary>Returns "&lt;Result/&gt;" or an "&lt;Error ID=..."&gt;...&lt;/Error&gt;" string.</summary>
        [SoapDocumentMethod(NS + "CreateFolder", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CreateFolder(string url)
        {
            // The answer is plain text; the caller must load it as XML and look for an Error
            // element, since an outcome such as an existing folder is reported there.
            return (string)this.Invoke("CreateFolder", new object[] { url })[0];
        }
    }
}
