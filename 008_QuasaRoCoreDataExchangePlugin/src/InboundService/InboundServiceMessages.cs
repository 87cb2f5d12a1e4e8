namespace QuasaRo.Core.DataExchangePlugin.InboundService {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetAccessTicketResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetAccessTicketResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketResponseBody Body;
        
        public GetAccessTicketResponse() {
        }
        
        public GetAccessTicketResponse(QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetAccessTicketResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string GetAccessTicketResult;
        
        public GetAccessTicketResponseBody() {
        }
        
        public GetAccessTicketResponseBody(string GetAccessTicketResult) {
            this.GetAccessTicketResult = GetAccessTicketResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetConfigurationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfiguration", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationRequestBody Body;
        
        public GetConfigurationRequest() {
        }
        
        public GetConfigurationRequest(QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetConfigurationRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;
        
        public GetConfigurationRequestBody() {
        }
        
        public GetConfigurationRequestBody(string accessTicket) {
            this.accessTicket = accessTicket;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetConfigurationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfigurationResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationResponseBody Body;
        
        public GetConfigurationResponse() {
        }
        
        public GetConfigurationResponse(QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetConfigurationResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string GetConfigurationResult;
        
        public GetConfigurationResponseBody() {
        }
        
        public GetConfigurationResponseBody(string GetConfigurationResult) {
            this.GetConfigurationResult = GetConfigurationResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class SetMediaMetadataRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="SetMediaMetadata", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataRequestBody Body;
        
        public SetMediaMetadataRequest() {
        }
        
        public SetMediaMetadataRequest(QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class SetMediaMetadataRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string json;
        
        public SetMediaMetadataRequestBody() {
        }
        
        public SetMediaMetadataRequestBody(string accessTicket, string json) {
            this.accessTicket = accessTicket;
            this.json = json;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class SetMediaMetadataResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="SetMediaMetadataResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataResponseBody Body;
        
        public SetMediaMetadataResponse() {
        }
        
        public SetMediaMetadataResponse(QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class SetMediaMetadataResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string SetMediaMetadataResult;
        
        public SetMediaMetadataResponseBody() {
        }
        
        public SetMediaMetadataResponseBody(string SetMediaMetadataResult) {
            this.SetMediaMetadataResult = SetMediaMetadataResult;
        }
    }
}
