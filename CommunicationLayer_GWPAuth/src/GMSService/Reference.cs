namespace CommunicationLayer_GWPAuth.GMSService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GMServiceSoap", Namespace="https://gms.service.example")]
    public class GMService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://gms.service.example/fnExecuteCommand", RequestNamespace="https://gms.service.example", ResponseNamespace="https://gms.service.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters) {
            object[] results = this.Invoke("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters});
            return ((string)(results[0]));
        }
    }
}
