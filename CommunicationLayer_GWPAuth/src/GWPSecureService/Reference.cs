namespace CommunicationLayer_GWPAuth.GWPSecureService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GWPSecureServiceSoap", Namespace="https://secure.service.example")]
    public class GWPSecureService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://secure.service.example/fnExecuteCommand", RequestNamespace="https://secure.service.example", ResponseNamespace="https://secure.service.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters) {
            object[] results = this.Invoke("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters});
            return ((string)(results[0]));
        }
    }
}
