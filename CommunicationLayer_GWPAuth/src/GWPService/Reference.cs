namespace CommunicationLayer_GWPAuth.GWPService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GWPServiceSoap", Namespace="https://gwp.service.example")]
    public class GWPService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback fnExecuteCommandOperationCompleted;
        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public GWPService() {
            this.Url = global::CommunicationLayer_GWPAuth.Properties.Settings.Default.CommunicationLayer_GWPAuth_GWPService_GWPService;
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
        public event fnExecuteCommandCompletedEventHandler fnExecuteCommandCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://gwp.service.example/fnExecuteCommand", RequestNamespace="https://gwp.service.example", ResponseNamespace="https://gwp.service.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters) {
            object[] results = this.Invoke("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void fnExecuteCommandAsync(string strObjectName, string strCommand, string strXMLParameters) {
            this.fnExecuteCommandAsync(strObjectName, strCommand, strXMLParameters, null);
        }
        
        /// <remarks/>
        public void fnExecuteCommandAsync(string strObjectName, string strCommand, string strXMLParameters, object userState) {
            if ((this.fnExecuteCommandOperationCompleted == null)) {
                this.fnExecuteCommandOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnExecuteCommandOperationCompleted);
            }
            this.InvokeAsync("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters}, this.fnExecuteCommandOperationCompleted, userState);
        }
        
        private void OnfnExecuteCommandOperationCompleted(object arg) {
            if ((this.fnExecuteCommandCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnExecuteCommandCompleted(this, new fnExecuteCommandCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void fnExecuteCommandCompletedEventHandler(object sender, fnExecuteCommandCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class fnExecuteCommandCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnExecuteCommandCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}
