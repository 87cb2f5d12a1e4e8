namespace QuasaRo.Core.DataExchangePlugin.AdminService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/", ConfigurationName="AdminService.AdminServiceSoap")]
    public interface AdminServiceSoap
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetAccessTicket", ReplyAction="*")]
        GetAccessTicketResponse GetAccessTicket(GetAccessTicketRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetAccessTicket", ReplyAction="*")]
        System.Threading.Tasks.Task<GetAccessTicketResponse> GetAccessTicketAsync(GetAccessTicketRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetConfigurationJson", ReplyAction="*")]
        GetConfigurationJsonResponse GetConfigurationJson(GetConfigurationJsonRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetConfigurationJson", ReplyAction="*")]
        System.Threading.Tasks.Task<GetConfigurationJsonResponse> GetConfigurationJsonAsync(GetConfigurationJsonRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/UpdateInstance", ReplyAction="*")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(QuasaRo.DataExchange.Common.Messages.UpdateTypes))]
        UpdateInstanceResponse UpdateInstance(UpdateInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/UpdateInstance", ReplyAction="*")]
        System.Threading.Tasks.Task<UpdateInstanceResponse> UpdateInstanceAsync(UpdateInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/CreateNewInstance", ReplyAction="*")]
        CreateNewInstanceResponse CreateNewInstance(CreateNewInstanceRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/CreateNewInstance", ReplyAction="*")]
        System.Threading.Tasks.Task<CreateNewInstanceResponse> CreateNewInstanceAsync(CreateNewInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/DeleteInstance", ReplyAction="*")]
        DeleteInstanceResponse DeleteInstance(DeleteInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/DeleteInstance", ReplyAction="*")]
        System.Threading.Tasks.Task<DeleteInstanceResponse> DeleteInstanceAsync(DeleteInstanceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetInstancesJson", ReplyAction="*")]
        GetInstancesJsonResponse GetInstancesJson(GetInstancesJsonRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetInstancesJson", ReplyAction="*")]
        System.Threading.Tasks.Task<GetInstancesJsonResponse> GetInstancesJsonAsync(GetInstancesJsonRequest request);
    }
}
