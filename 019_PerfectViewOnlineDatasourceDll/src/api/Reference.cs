/*
 * Defines a SOAP client for an HTTP web service and the classes that its requests and responses
 * are serialized to and from with XmlSerializer. Callers create PerfectView and pass an
 * ApiCredentials with every call. Each operation hands its arguments to the base class Invoke,
 * which builds the SOAP envelope, posts it to Url and deserializes the reply. Both response types
 * inherit a Result status block from PvApiResultOfObject. The telephone book arrives one page at a
 * time as entries that each pair a Relation with its numbers.
 */
namespace PerfectViewOnlineDatasourceDll.api {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    // Web service proxy of the PerfectView Online API V1: only the two operations and the types
    // that PerfectViewOnlineInstance reads.

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PerfectViewSoap", Namespace="http://api.perfectview.nl/V1/")]
    public class PerfectView : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <remarks/>
        public PerfectView() {
            // Invoke reads Url at call time, so a caller can point the client elsewhere by setting
            // Url before any call.
            this.Url = "https://api.perfectview.nl/V1/perfectview.asmx";
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://api.perfectview.nl/V1/ApiGetVersion", RequestNamespace="http://api.perfectview.nl/V1/", ResponseNamespace="http://api.perfectview.nl/V1/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ApiGetVersionResult ApiGetVersion(ApiCredentials credentials) {
            // Invoke finds the SOAP action and namespaces from the attribute of the method with
            // this name, so the string must stay equal to the method name; the array order must
            // match the declared parameter order.
            object[] results = this.Invoke("ApiGetVersion", new object[] {
                        credentials});
            // Invoke returns the deserialized return value as the first element; the cast matches
            // the method's declared return type.
            return ((ApiGetVersionResult)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://api.perfectview.nl/V1/RelationGetTelephoneBook_V2", RequestNamespace="http://api.perfectview.nl/V1/", ResponseNamespace="http://api.perfectview.nl/V1/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RelationGetTelephoneBookResult RelationGetTelephoneBook_V2(ApiCredentials credentials, int page, int pageSize) {
            // page and pageSize go to the service unchecked; paging rules are left to the server.
            object[] results = this.Invoke("RelationGetTelephoneBook_V2", new object[] {
                        credentials,
                        page,
                        pageSize});
            return ((RelationGetTelephoneBookResult)(results[0]));
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class ApiCredentials {
        public System.Guid ApiKey { get; set; }
        public System.Guid DatabaseId { get; set; }
        public System.Guid UserId { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class ApiResult {
        /// <summary>
        /// Status block that every response carries through PvApiResultOfObject.Result.
        /// </summary>
        public bool Succeeded { get; set; }
        public int Number { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class PvApiResultOfObject {
        public ApiResult Result { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class ApiGetVersionResult : PvApiResultOfObject {
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class RelationGetTelephoneBookResult : PvApiResultOfObject {
        /// <summary>
        /// XmlSerializer leaves this null when the reply has no entries element, so readers must
        /// handle null as well as an empty array.
        /// </summary>
        public TelephoneBookEntry[] TelephoneBookEntries { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class TelephoneBookEntry {
        /// <summary>
        /// XmlSerializer takes element names from property names, so renaming this lower-case
        /// property changes the element it expects.
        /// </summary>
        public Relation relation { get; set; }
        public TelephoneNumber[] TelephoneNumbers { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class Relation {
        public System.Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Info { get; set; }
        public bool IsInactive { get; set; }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/V1/")]
    public class TelephoneNumber {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
