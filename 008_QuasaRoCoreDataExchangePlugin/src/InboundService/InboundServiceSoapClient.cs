namespace QuasaRo.Core.DataExchangePlugin.InboundService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class InboundServiceSoapClient : System.ServiceModel.ClientBase<QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap>, QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap {
        
        public InboundServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketResponse QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.GetAccessTicket(QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequest request) {
            return base.Channel.GetAccessTicket(request);
        }
        
        public string GetAccessTicket() {
            QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequest inValue = new QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequest();
            inValue.Body = new QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequestBody();
            QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketResponse retVal = ((QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap)(this)).GetAccessTicket(inValue);
            return retVal.Body.GetAccessTicketResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketResponse> QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.GetAccessTicketAsync(QuasaRo.Core.DataExchangePlugin.InboundService.GetAccessTicketRequest request) {
            return base.Channel.GetAccessTicketAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationResponse QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.GetConfiguration(QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationRequest request) {
            return base.Channel.GetConfiguration(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationResponse> QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.GetConfigurationAsync(QuasaRo.Core.DataExchangePlugin.InboundService.GetConfigurationRequest request) {
            return base.Channel.GetConfigurationAsync(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataResponse QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.SetMediaMetadata(QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataRequest request) {
            return base.Channel.SetMediaMetadata(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataResponse> QuasaRo.Core.DataExchangePlugin.InboundService.InboundServiceSoap.SetMediaMetadataAsync(QuasaRo.Core.DataExchangePlugin.InboundService.SetMediaMetadataRequest request) {
            return base.Channel.SetMediaMetadataAsync(request);
        }
    }
}
