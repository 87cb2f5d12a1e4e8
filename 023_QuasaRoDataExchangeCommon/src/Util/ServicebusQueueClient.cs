using System;
using System.Configuration;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.DataExchange.Common.Messages;
using Newtonsoft.Json;

namespace QuasaRo.DataExchange.Common.Util
{
    /// <summary>
    /// Queue client over one Service Bus queue; the queue is the EntityPath of the connection string.
    /// </summary>
    public class ServicebusQueueClient : IDisposable
    {
        /// <summary>
        /// Application property holding the full type name of the event sent.
        /// </summary>
        public const string EventTypeProperty = "IvEventType";

        private static readonly ILog Log = LogManager.GetLogger(typeof(ServicebusQueueClient));

        /// <summary>
        /// Assembly-qualified name of the ServiceBusClient type made for a connection string (through its constructor
        /// taking the connection string), from the appSetting "quasaro:serviceBusClientType"; unset, the served
        /// Azure.Messaging.ServiceBus client talks to the namespace the connection string names.
        /// </summary>
        public static string ClientType = ConfigurationManager.AppSettings["quasaro:serviceBusClientType"];

        private readonly ServiceBusClient _client;

        private readonly string _queueName;

        public ServicebusQueueClient(string connectionString)
        {
            _queueName = ServiceBusConnectionStringProperties.Parse(connectionString).EntityPath;
            _client = string.IsNullOrEmpty(ClientType)
                ? new ServiceBusClient(connectionString)
                : (ServiceBusClient)Activator.CreateInstance(Type.GetType(ClientType, true), connectionString);
        }

        public QueueWriter CreateQueueWriter()
        {
            return new QueueWriter(_client.CreateSender(_queueName));
        }

        /// <summary>
        /// Starts receiving; the handler completes the message itself and returns whether it was handled.
        /// </summary>
        public QueueProcessor CreateQueueProcessor(Func<ProcessMessageEventArgs, bool> handler)
        {
            var processor = _client.CreateProcessor(_queueName, new ServiceBusProcessorOptions { AutoCompleteMessages = false });
            return new QueueProcessor(processor, handler);
        }

        public void Dispose()
        {
            _client.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public class QueueWriter : IDisposable
        {
            private readonly ServiceBusSender _sender;

            internal QueueWriter(ServiceBusSender sender)
            {
                _sender = sender;
            }

            public void SendMessage(object evt)
            {
                var message = new ServiceBusMessage(JsonConvert.SerializeObject(evt)) { ContentType = "application/json" };
                message.ApplicationProperties[EventTypeProperty] = evt.GetType().FullName;
                _sender.SendMessageAsync(message).GetAwaiter().GetResult();
            }

            public void Dispose()
            {
                _sender.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        public class QueueProcessor : IDisposable
        {
            private readonly ServiceBusProcessor _processor;

            private readonly Func<ProcessMessageEventArgs, bool> _handler;

            internal QueueProcessor(ServiceBusProcessor processor, Func<ProcessMessageEventArgs, bool> handler)
            {
                _processor = processor;
                _handler = handler;
                _processor.ProcessMessageAsync += OnMessage;
                _processor.ProcessErrorAsync += OnError;
                _processor.StartProcessingAsync().GetAwaiter().GetResult();
            }

            private Task OnMessage(ProcessMessageEventArgs args)
            {
                if (!_handler(args))
                {
                    Log.Warn($"Message {args.Message.MessageId} from '{_processor.EntityPath}' was not handled.");
                }

                return Task.CompletedTask;
            }

            private Task OnError(ProcessErrorEventArgs args)
            {
                Log.Error($"Receiving from '{args.EntityPath}' failed ({args.ErrorSource}).", args.Exception);
                return Task.CompletedTask;
            }

            public void Dispose()
            {
                _processor.StopProcessingAsync().GetAwaiter().GetResult();
                _processor.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }

    public static class ServiceBusMessageExtensions
    {
        /// <summary>
        /// Reads an inbound message: a ClientMessage event carries members, every other event is a hub status reply.
        /// Returns null when the body is no inbound event.
        /// </summary>
        public static IQuasaroEvent ToQuasaroEvent(this ServiceBusReceivedMessage message)
        {
            var json = message.Body.ToString();
            var inbound = InboundEvent.Parse<InboundEvent>(json);
            if (inbound == null)
            {
                return null;
            }

            if (inbound.EventType == InboundEventType.ClientMessage)
            {
                return InboundEvent.Parse<ClientMessageEvent>(json);
            }

            return InboundEvent.Parse<HubMessageEvent>(json);
        }
    }
}
