namespace AfasOnlineDatasourceDll.nl.afasonline.profitweb
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.18408")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GetConnectorSoap", Namespace="urn:Afas.Profit.Services")]
    public class GetConnector : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetDataOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDataCollectionOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDataWithOptionsOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public GetConnector() {
            this.Url = global::AfasOnlineDatasourceDll.Properties.Settings.Default.AfasOnlineDatasourceDll_nl_afasonline_profitweb_GetConnector;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event GetDataCompletedEventHandler GetDataCompleted;
        
        /// <remarks/>
        public event GetDataCollectionCompletedEventHandler GetDataCollectionCompleted;
        
        /// <remarks/>
        public event GetDataWithOptionsCompletedEventHandler GetDataWithOptionsCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Afas.Profit.Services/GetData", RequestNamespace="urn:Afas.Profit.Services", ResponseNamespace="urn:Afas.Profit.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetData(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml) {
            object[] results = this.Invoke("GetData", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        connectorId,
                        filtersXml});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetDataAsync(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml) {
            this.GetDataAsync(environmentId, userId, password, logonAs, connectorId, filtersXml, null);
        }
        
        /// <remarks/>
        public void GetDataAsync(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml, object userState) {
            if ((this.GetDataOperationCompleted == null)) {
                this.GetDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDataOperationCompleted);
            }
            this.InvokeAsync("GetData", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        connectorId,
                        filtersXml}, this.GetDataOperationCompleted, userState);
        }
        
        private void OnGetDataOperationCompleted(object arg) {
            if ((this.GetDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDataCompleted(this, new GetDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Afas.Profit.Services/GetDataCollection", RequestNamespace="urn:Afas.Profit.Services", ResponseNamespace="urn:Afas.Profit.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDataCollection(string environmentId, string userId, string password, string logonAs, string getConnectorsXml) {
            object[] results = this.Invoke("GetDataCollection", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        getConnectorsXml});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetDataCollectionAsync(string environmentId, string userId, string password, string logonAs, string getConnectorsXml) {
            this.GetDataCollectionAsync(environmentId, userId, password, logonAs, getConnectorsXml, null);
        }
        
        /// <remarks/>
        public void GetDataCollectionAsync(string environmentId, string userId, string password, string logonAs, string getConnectorsXml, object userState) {
            if ((this.GetDataCollectionOperationCompleted == null)) {
                this.GetDataCollectionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDataCollectionOperationCompleted);
            }
            this.InvokeAsync("GetDataCollection", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        getConnectorsXml}, this.GetDataCollectionOperationCompleted, userState);
        }
        
        private void OnGetDataCollectionOperationCompleted(object arg) {
            if ((this.GetDataCollectionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDataCollectionCompleted(this, new GetDataCollectionCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Afas.Profit.Services/GetDataWithOptions", RequestNamespace="urn:Afas.Profit.Services", ResponseNamespace="urn:Afas.Profit.Services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDataWithOptions(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml, string options) {
            object[] results = this.Invoke("GetDataWithOptions", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        connectorId,
                        filtersXml,
                        options});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetDataWithOptionsAsync(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml, string options) {
            this.GetDataWithOptionsAsync(environmentId, userId, password, logonAs, connectorId, filtersXml, options, null);
        }
        
        /// <remarks/>
        public void GetDataWithOptionsAsync(string environmentId, string userId, string password, string logonAs, string connectorId, string filtersXml, string options, object userState) {
            if ((this.GetDataWithOptionsOperationCompleted == null)) {
                this.GetDataWithOptionsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDataWithOptionsOperationCompleted);
            }
            this.InvokeAsync("GetDataWithOptions", new object[] {
                        environmentId,
                        userId,
                        password,
                        logonAs,
                        connectorId,
                        filtersXml,
                        options}, this.GetDataWithOptionsOperationCompleted, userState);
        }
        
        private void OnGetDataWithOptionsOperationCompleted(object arg) {
            if ((this.GetDataWithOptionsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDataWithOptionsCompleted(this, new GetDataWithOptionsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
