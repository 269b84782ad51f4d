/*
 * A SOAP client for SharePoint's Copy service that exposes CopyIntoItems, plus the XML-serialized
 * types it exchanges. One call sends a source name, destination URLs, field values and the file's
 * bytes, and gets back a uint and one CopyResult per destination, each with an error code and
 * message.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace CB_SharePoint.SP_Copy
{
    /// <summary>Client proxy of Copy.asmx, only CopyIntoItems.</summary>
    [WebServiceBinding(Name = "CopySoap", Namespace = Copy.NS)]
    public class Copy : SoapHttpClientProtocol
    {
        internal const string NS = "http://schemas.microsoft.com/sharepoint/soap/";

        public Copy()
        {
            // This default comes from application settings; SharePointConnector replaces it with
            // the site's own _vti_bin address right after construction.
            this.Url = global::CB_SharePoint.Properties.Settings.Default.CB_SharePoint_SP_Copy_Copy;
        }

        [SoapDocumentMethod(NS + "CopyIntoItems", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("CopyIntoItemsResult")]
        public uint CopyIntoItems(string SourceUrl, [XmlArrayItem(IsNullable = false)] string[] DestinationUrls, [XmlArrayItem(IsNullable = false)] FieldInformation[] Fields, [XmlElement(DataType = "base64Binary")] byte[] Stream, out CopyResult[] Results)
        {
            // Invoke returns the wrapped response's parts in order: the return value at index 0,
            // then the out parameter Results at index 1.
            var results = this.Invoke("CopyIntoItems", new object[] { SourceUrl, DestinationUrls, Fields, Stream });
            Results = (CopyResult[])results[1];
            return (uint)results[0];
        }
    }

    [XmlType(Namespace = Copy.NS)]
    public class FieldInformation
    {
        [XmlAttribute] public FieldType Type;
        [XmlAttribute] public string DisplayName;
        [XmlAttribute] public string InternalName;
        [XmlAttribute] public Guid Id;
        [XmlAttribute] public string Value;
    }

    [XmlType(Namespace = Copy.NS)]
    public enum FieldType
    {
        /// <summary>
        /// XmlSerializer writes and reads enum members by name, so the names, not their order, must
        /// match the service's values; the connector also maps a column's Type text onto these
        /// names with Enum.TryParse.
        /// </summary>
        Invalid, Integer, Text, Note, DateTime, Counter, Choice, Lookup, Boolean, Number, Currency, URL, Computed, MultiChoice, User
    }

    [XmlType(Namespace = Copy.NS)]
    public class CopyResult
    {
        [XmlAttribute] public CopyErrorCode ErrorCode;
        [XmlAttribute] public string ErrorMessage;
        [XmlAttribute] public string DestinationUrl;
    }

    [XmlType(Namespace = Copy.NS)]
    public enum CopyErrorCode
    {
        /// <summary>
        /// The connector treats any code other than Success as a failure and throws that result's
        /// ErrorMessage.
        /// </summary>
        Success, DestinationInvalid, DestinationMWS, SourceInvalid, DestinationCheckedOut, InvalidUrl, Unknown
    }
}
