namespace QuasaRo.Core.DataExchangePlugin.AdminService {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetAccessTicketRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetAccessTicket", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequestBody Body;
        
        public GetAccessTicketRequest() {
        }
        
        public GetAccessTicketRequest(QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetAccessTicketRequestBody {
        
        public GetAccessTicketRequestBody() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetAccessTicketResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetAccessTicketResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponseBody Body;
        
        public GetAccessTicketResponse() {
        }
        
        public GetAccessTicketResponse(QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponseBody Body) {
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
    public class GetConfigurationJsonRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfigurationJson", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequestBody Body;
        
        public GetConfigurationJsonRequest() {
        }
        
        public GetConfigurationJsonRequest(QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetConfigurationJsonRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string identifier;
        
        public GetConfigurationJsonRequestBody() {
        }
        
        public GetConfigurationJsonRequestBody(string accessTicket, string identifier) {
            this.accessTicket = accessTicket;
            this.identifier = identifier;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetConfigurationJsonResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetConfigurationJsonResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponseBody Body;
        
        public GetConfigurationJsonResponse() {
        }
        
        public GetConfigurationJsonResponse(QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetConfigurationJsonResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string GetConfigurationJsonResult;
        
        public GetConfigurationJsonResponseBody() {
        }
        
        public GetConfigurationJsonResponseBody(string GetConfigurationJsonResult) {
            this.GetConfigurationJsonResult = GetConfigurationJsonResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class UpdateInstanceRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateInstance", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequestBody Body;
        
        public UpdateInstanceRequest() {
        }
        
        public UpdateInstanceRequest(QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class UpdateInstanceRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string identifier;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public object data;        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3)]
        public QuasaRo.DataExchange.Common.Messages.UpdateTypes dataType;
        
        public UpdateInstanceRequestBody() {
        }
        
        public UpdateInstanceRequestBody(string accessTicket, string identifier, object data, QuasaRo.DataExchange.Common.Messages.UpdateTypes dataType) {
            this.accessTicket = accessTicket;
            this.identifier = identifier;
            this.data = data;
            this.dataType = dataType;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class UpdateInstanceResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateInstanceResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponseBody Body;
        
        public UpdateInstanceResponse() {
        }
        
        public UpdateInstanceResponse(QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class UpdateInstanceResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string UpdateInstanceResult;
        
        public UpdateInstanceResponseBody() {
        }
        
        public UpdateInstanceResponseBody(string UpdateInstanceResult) {
            this.UpdateInstanceResult = UpdateInstanceResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class CreateNewInstanceRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="CreateNewInstance", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequestBody Body;
        
        public CreateNewInstanceRequest() {
        }
        
        public CreateNewInstanceRequest(QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class CreateNewInstanceRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string description;
        
        public CreateNewInstanceRequestBody() {
        }
        
        public CreateNewInstanceRequestBody(string accessTicket, string description) {
            this.accessTicket = accessTicket;
            this.description = description;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class CreateNewInstanceResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="CreateNewInstanceResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponseBody Body;
        
        public CreateNewInstanceResponse() {
        }
        
        public CreateNewInstanceResponse(QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class CreateNewInstanceResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string CreateNewInstanceResult;
        
        public CreateNewInstanceResponseBody() {
        }
        
        public CreateNewInstanceResponseBody(string CreateNewInstanceResult) {
            this.CreateNewInstanceResult = CreateNewInstanceResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class DeleteInstanceRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="DeleteInstance", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequestBody Body;
        
        public DeleteInstanceRequest() {
        }
        
        public DeleteInstanceRequest(QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class DeleteInstanceRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string identifier;        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public bool force;
        
        public DeleteInstanceRequestBody() {
        }
        
        public DeleteInstanceRequestBody(string accessTicket, string identifier, bool force) {
            this.accessTicket = accessTicket;
            this.identifier = identifier;
            this.force = force;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class DeleteInstanceResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="DeleteInstanceResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponseBody Body;
        
        public DeleteInstanceResponse() {
        }
        
        public DeleteInstanceResponse(QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class DeleteInstanceResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string DeleteInstanceResult;
        
        public DeleteInstanceResponseBody() {
        }
        
        public DeleteInstanceResponseBody(string DeleteInstanceResult) {
            this.DeleteInstanceResult = DeleteInstanceResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetInstancesJsonRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetInstancesJson", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequestBody Body;
        
        public GetInstancesJsonRequest() {
        }
        
        public GetInstancesJsonRequest(QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetInstancesJsonRequestBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string accessTicket;
        
        public GetInstancesJsonRequestBody() {
        }
        
        public GetInstancesJsonRequestBody(string accessTicket) {
            this.accessTicket = accessTicket;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetInstancesJsonResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetInstancesJsonResponse", Namespace="http://www.valnomex.se/dataexchange/v1/", Order=0)]
        public QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponseBody Body;
        
        public GetInstancesJsonResponse() {
        }
        
        public GetInstancesJsonResponse(QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/")]
    public partial class GetInstancesJsonResponseBody {        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string GetInstancesJsonResult;
        
        public GetInstancesJsonResponseBody() {
        }
        
        public GetInstancesJsonResponseBody(string GetInstancesJsonResult) {
            this.GetInstancesJsonResult = GetInstancesJsonResult;
        }
    }
}
