namespace QuasaRo.Core.DataExchangePlugin.InboundService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.valnomex.se/dataexchange/v1/", ConfigurationName="InboundService.InboundServiceSoap")]
    public interface InboundServiceSoap
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetAccessTicket", ReplyAction="*")]
        GetAccessTicketResponse GetAccessTicket(GetAccessTicketRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetAccessTicket", ReplyAction="*")]
        System.Threading.Tasks.Task<GetAccessTicketResponse> GetAccessTicketAsync(GetAccessTicketRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetConfiguration", ReplyAction="*")]
        GetConfigurationResponse GetConfiguration(GetConfigurationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/GetConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<GetConfigurationResponse> GetConfigurationAsync(GetConfigurationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/SetMediaMetadata", ReplyAction="*")]
        SetMediaMetadataResponse SetMediaMetadata(SetMediaMetadataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.valnomex.se/dataexchange/v1/SetMediaMetadata", ReplyAction="*")]
        System.Threading.Tasks.Task<SetMediaMetadataResponse> SetMediaMetadataAsync(SetMediaMetadataRequest request);
    }
}
