namespace QuasaRo.Core.DataExchangePlugin.AdminService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class AdminServiceSoapClient : System.ServiceModel.ClientBase<QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap>, QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap {
        
        public AdminServiceSoapClient() {
        }
        
        public AdminServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AdminServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AdminServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AdminServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetAccessTicket(QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest request) {
            return base.Channel.GetAccessTicket(request);
        }
        
        public string GetAccessTicket() {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequestBody();
            QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetAccessTicket(inValue);
            return retVal.Body.GetAccessTicketResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetAccessTicketAsync(QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest request) {
            return base.Channel.GetAccessTicketAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketResponse> GetAccessTicketAsync() {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetAccessTicketRequestBody();
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetAccessTicketAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetConfigurationJson(QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest request) {
            return base.Channel.GetConfigurationJson(request);
        }
        
        public string GetConfigurationJson(string accessTicket, string identifier) {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetConfigurationJson(inValue);
            return retVal.Body.GetConfigurationJsonResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetConfigurationJsonAsync(QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest request) {
            return base.Channel.GetConfigurationJsonAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonResponse> GetConfigurationJsonAsync(string accessTicket, string identifier) {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetConfigurationJsonRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetConfigurationJsonAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.UpdateInstance(QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest request) {
            return base.Channel.UpdateInstance(request);
        }
        
        public string UpdateInstance(string accessTicket, string identifier, object data, QuasaRo.DataExchange.Common.Messages.UpdateTypes dataType) {
            QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            inValue.Body.data = data;
            inValue.Body.dataType = dataType;
            QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).UpdateInstance(inValue);
            return retVal.Body.UpdateInstanceResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.UpdateInstanceAsync(QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest request) {
            return base.Channel.UpdateInstanceAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceResponse> UpdateInstanceAsync(string accessTicket, string identifier, object data, QuasaRo.DataExchange.Common.Messages.UpdateTypes dataType) {
            QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.UpdateInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            inValue.Body.data = data;
            inValue.Body.dataType = dataType;
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).UpdateInstanceAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.CreateNewInstance(QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest request) {
            return base.Channel.CreateNewInstance(request);
        }
        
        public string CreateNewInstance(string accessTicket, string description) {
            QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.description = description;
            QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).CreateNewInstance(inValue);
            return retVal.Body.CreateNewInstanceResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.CreateNewInstanceAsync(QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest request) {
            return base.Channel.CreateNewInstanceAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceResponse> CreateNewInstanceAsync(string accessTicket, string description) {
            QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.CreateNewInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.description = description;
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).CreateNewInstanceAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.DeleteInstance(QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest request) {
            return base.Channel.DeleteInstance(request);
        }
        
        public string DeleteInstance(string accessTicket, string identifier, bool force) {
            QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            inValue.Body.force = force;
            QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).DeleteInstance(inValue);
            return retVal.Body.DeleteInstanceResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.DeleteInstanceAsync(QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest request) {
            return base.Channel.DeleteInstanceAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceResponse> DeleteInstanceAsync(string accessTicket, string identifier, bool force) {
            QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.DeleteInstanceRequestBody();
            inValue.Body.accessTicket = accessTicket;
            inValue.Body.identifier = identifier;
            inValue.Body.force = force;
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).DeleteInstanceAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponse QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetInstancesJson(QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest request) {
            return base.Channel.GetInstancesJson(request);
        }
        
        public string GetInstancesJson(string accessTicket) {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequestBody();
            inValue.Body.accessTicket = accessTicket;
            QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponse retVal = ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetInstancesJson(inValue);
            return retVal.Body.GetInstancesJsonResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponse> QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap.GetInstancesJsonAsync(QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest request) {
            return base.Channel.GetInstancesJsonAsync(request);
        }
        
        public System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonResponse> GetInstancesJsonAsync(string accessTicket) {
            QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest inValue = new QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.AdminService.GetInstancesJsonRequestBody();
            inValue.Body.accessTicket = accessTicket;
            return ((QuasaRo.Core.DataExchangePlugin.AdminService.AdminServiceSoap)(this)).GetInstancesJsonAsync(inValue);
        }
    }
}
