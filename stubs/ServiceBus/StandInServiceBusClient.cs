// Stand-in for the Azure Service Bus server, at the outside edge of the exchange plug-ins' queue client: the served
// Azure.Messaging.ServiceBus client types (made for mocking) over queues kept in this process, one per endpoint and
// queue name of the connection string. A message leaves its queue when a processor receives it, so completing it
// settles nothing more; what a handler throws goes to the processor's error handler.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;

namespace QuasaRo.Stubs.ServiceBus
{
    public class StandInServiceBusClient : ServiceBusClient
    {
        static readonly ConcurrentDictionary<string, BlockingCollection<ServiceBusReceivedMessage>> Queues =
            new ConcurrentDictionary<string, BlockingCollection<ServiceBusReceivedMessage>>(StringComparer.OrdinalIgnoreCase);

        readonly string _endpoint;

        public StandInServiceBusClient(string connectionString)
        {
            _endpoint = ServiceBusConnectionStringProperties.Parse(connectionString).Endpoint.Authority;
        }

        BlockingCollection<ServiceBusReceivedMessage> Queue(string queueName)
        {
            return Queues.GetOrAdd(_endpoint + "/" + queueName, _ => new BlockingCollection<ServiceBusReceivedMessage>());
        }

        public override ServiceBusSender CreateSender(string queueOrTopicName)
        {
            return new Sender(Queue(queueOrTopicName));
        }

        public override ServiceBusProcessor CreateProcessor(string queueName, ServiceBusProcessorOptions options)
        {
            return new Processor(Queue(queueName), _endpoint, queueName);
        }

        public override ValueTask DisposeAsync()
        {
            return default;
        }

        class Sender : ServiceBusSender
        {
            readonly BlockingCollection<ServiceBusReceivedMessage> _queue;

            public Sender(BlockingCollection<ServiceBusReceivedMessage> queue)
            {
                _queue = queue;
            }

            public override Task SendMessageAsync(ServiceBusMessage message, CancellationToken cancellationToken = default)
            {
                _queue.Add(ServiceBusModelFactory.ServiceBusReceivedMessage(
                    body: message.Body,
                    messageId: message.MessageId ?? Guid.NewGuid().ToString("N"),
                    contentType: message.ContentType,
                    properties: message.ApplicationProperties,
                    enqueuedTime: DateTimeOffset.UtcNow), cancellationToken);
                return Task.CompletedTask;
            }

            public override ValueTask DisposeAsync()
            {
                return default;
            }
        }

        class Receiver : ServiceBusReceiver
        {
            public override Task CompleteMessageAsync(ServiceBusReceivedMessage message, CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }
        }

        class Processor : ServiceBusProcessor
        {
            readonly BlockingCollection<ServiceBusReceivedMessage> _queue;
            readonly string _endpoint, _queueName;
            readonly Receiver _receiver = new Receiver();
            CancellationTokenSource _stop;
            Task _loop;

            public Processor(BlockingCollection<ServiceBusReceivedMessage> queue, string endpoint, string queueName)
            {
                _queue = queue;
                _endpoint = endpoint;
                _queueName = queueName;
            }

            public override Task StartProcessingAsync(CancellationToken cancellationToken = default)
            {
                _stop = new CancellationTokenSource();
                _loop = Task.Run(() => Receive(_stop.Token));
                return Task.CompletedTask;
            }

            async Task Receive(CancellationToken token)
            {
                while (true)
                {
                    ServiceBusReceivedMessage message;
                    try
                    {
                        message = _queue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    try
                    {
                        await OnProcessMessageAsync(new ProcessMessageEventArgs(message, _receiver, token)).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        await OnProcessErrorAsync(new ProcessErrorEventArgs(e, ServiceBusErrorSource.ProcessMessageCallback, _endpoint, _queueName, token)).ConfigureAwait(false);
                    }
                }
            }

            public override async Task StopProcessingAsync(CancellationToken cancellationToken = default)
            {
                if (_stop == null)
                {
                    return;
                }

                _stop.Cancel();
                await _loop.ConfigureAwait(false);
                _stop = null;
            }

            public override Task CloseAsync(CancellationToken cancellationToken = default)
            {
                return StopProcessingAsync(cancellationToken);
            }
        }
    }
}
