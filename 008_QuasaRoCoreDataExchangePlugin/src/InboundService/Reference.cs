namespace QuasaRo.Core.DataExchangePlugin.InboundService {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetAccessTicketRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetAccessTicket", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequestBody Body;
        
        public GetAccessTicketRequest() {
        }
        
        public GetAccessTicketRequest(QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class GetAccessTicketRequestBody {
        
        public GetAccessTicketRequestBody() {
        }
    }
}
