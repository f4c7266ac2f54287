/*
 * Migrates RabbitMQ queues whose names start with "Agent." from a "location" routing argument to
 * the "rt_location" key, working only through the management HTTP API. MigrateQueuesAsync first
 * collects the queues and aborts if any of them has consumers. It then rewrites the bindings of
 * global queues (no ':' in the name) and cycles their messages through a temporary queue so
 * message headers are renamed. Next it recreates each qualifying local queue under a
 * routing-tags-aware name, with a renamed dead-letter exchange and copied bindings, and
 * republishes its messages. Only after every local queue has been handled are the old local queues
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using EasyNetQ.Management.Client;
using EasyNetQ.Management.Client.Model;
using Valtenia.Utility.Composition.Contracts.Communication.Messaging;
using Valtenia.Utility.Logging.Contract;
using Microsoft.Extensions.Logging;

namespace ResourceTagMigration
{
    [ExcludeFromCodeCoverage]
    internal class ResourceTagMigrator
    {
        private readonly ILogger<ResourceTagMigrator> _logger;
        private readonly ManagementClient _managementClient;
        /// <summary>
        /// Replacement key for the old "location" header and binding argument, used in
        /// MigrateProperties, MigrateLocalQueueAsync and MigrateGlobalQueueAsync.
        /// </summary>
        private const string newLocationKey = "rt_location";

        public ResourceTagMigrator(ILogger<ResourceTagMigrator> logger, ManagementClient managementClient)
        {
            _logger = logger;
            _managementClient = managementClient;
        }

        /// <summary>
        /// Old local queues are deleted in a separate final loop, so an exception while moving any
        /// local queue leaves every old local queue in place.
        /// </summary>
        public async Task MigrateQueuesAsync()
        {
            (var localQueues, var globalQueues) = await GetAgentQueuesToMigrateAsync();

            foreach (var queue in globalQueues)
            {
                await MigrateGlobalQueueAsync(queue);
            }
            foreach (var queue in localQueues)
            {
                await MigrateLocalQueueAsync(queue);
            }
            foreach (var queue in localQueues)
            {
                await _managementClient.DeleteQueueAsync(queue);
            }
        }

        /// <summary>
        /// Returns the local queues that pass the location check and every global agent queue.
        /// agentQueues is a deferred query, so each use below filters the single fetched queue list
        /// again.
        /// </summary>
        private async Task<(IReadOnlyList<Queue> localQueues, IReadOnlyList<Queue> globalQueues)> GetAgentQueuesToMigrateAsync()
        {
            var allQueues = await _managementClient.GetQueuesAsync();

            // Get the queues that start with "Agent."
            var agentQueues = allQueues.Where(q => q.Name.StartsWith("Agent."));

            // Check that there are no consumers for those queues.
            var allConsumers = await _managementClient.GetConsumersAsync();
            // Throwing here, before anything is created or deleted, leaves the broker unchanged
            // when any agent queue is still being consumed.
            var agentQueuesWithConsumers = agentQueues.Where(aq => allConsumers.Any(ac => ac.Queue.Name.Equals(aq.Name)));
            if (agentQueuesWithConsumers.Any())
            {
                foreach (var queue in agentQueuesWithConsumers)
                {
                    _logger.Error("Queue " + queue.Name + " still has consumers. Cannot migrate.");
                }
                throw new InvalidOperationException("Some queues still have consumers. Migration aborted.");
            }

            // Get the local queues, being those named with the substring ':'.
            var allLocalQueues = agentQueues.Where(q => q.Name.Contains(':'));
            // Check that each queue has a binding with argument "location".
            // If not, skip the queue.
            // If yes, check that the queue name ends with ':' followed by the binding argument.
            var localQueuesToMigrate = new List<Queue>();
            foreach (var queue in allLocalQueues)
            {
                var bindings = await _managementClient.GetBindingsForQueueAsync(queue);
                // SingleOrDefault throws if a queue has more than one binding carrying "location",
                // which aborts the whole run.
                var locationBinding = bindings.SingleOrDefault(b => b.Arguments?.ContainsKey("location") ?? false);
                if (locationBinding is null)
                {
                    _logger.Debug("Local queue " + queue.Name + " skipped since it has no location binding.");
                    continue;
                }
                // Example: "Agent.Orders:north" bound with location=north is kept; bound with
                // location=south it is left out without a log entry.
                if (queue.Name.EndsWith(":" + locationBinding.Arguments?["location"]?.ToString()))
                {
                    localQueuesToMigrate.Add(queue);
                }
            }

            // Get the global queues, being those not named with the substring ':'.
            var globalQueues = agentQueues.Where(q => !q.Name.Contains(':')).ToList();

            return (localQueuesToMigrate, globalQueues);
        }

        /// <summary>
        /// Rewrites the headers of every message in a queue in place. Messages are drained into a
        /// durable direct exchange and queue named after the queue plus "_temp" (e.g.
        /// "Agent.Orders_temp"), then published back through the default exchange, which routes by
        /// queue name. Publishing with routing key "#" matches the temporary binding's key "#"
        /// exactly, as a direct exchange requires.
        /// </summary>
        private async Task MigrateMessagesAsync(Queue queue)
        {
            var temporaryName = queue.Name + "_temp";

            await _managementClient.CreateExchangeAsync(queue.Vhost, temporaryName, new ExchangeInfo("direct", false, true, false));
            await _managementClient.CreateQueueAsync(queue.Vhost, temporaryName, new QueueInfo(false, true));
            await _managementClient.CreateQueueBindingAsync(queue.Vhost, temporaryName, temporaryName, new BindingInfo("#"));

            var migratedMessages = await MigrateMessagesAsync(queue, temporaryName);
            // When the count is zero, the copy-back loop is skipped and only the temporary queue
            // and exchange are removed.
            if (migratedMessages > 0)
            {
                _logger.Debug($"Moving messages from temporary queue {temporaryName} to original queue {queue.Name}.");
                var totalCount = 0;
                // The temporary queue is drained the same way as the source queue in the overload
                // below, but each message keeps its properties and goes back to the original queue
                // by name.
                var messagesInTemp = await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, temporaryName, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueFalse, "auto"));
                while (messagesInTemp.Count > 0)
                {
                    foreach (var message in messagesInTemp)
                    {
                        await _managementClient.PublishAsync(queue.Vhost, "amq.default", new PublishInfo(queue.Name, message.Payload, Enum.Parse<PayloadEncoding>(message.PayloadEncoding, true), message.Properties));
                        totalCount++;
                    }
                    await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, temporaryName, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueTrue, "auto"));
                    messagesInTemp = await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, temporaryName, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueFalse, "auto"));
                }
                _logger.Debug($"Moved {totalCount} messages from temporary queue {temporaryName} to original queue {queue.Name}.");
            }

            // The temporary queue is deleted before its exchange. An exception earlier in this
            // method leaves both behind.
            await _managementClient.DeleteQueueAsync(queue.Vhost, temporaryName);
            await _managementClient.DeleteExchangeAsync(queue.Vhost, temporaryName);
        }

        /// <summary>
        /// Drains the source queue one message per fetch (count 1, encoding "auto"), republishing
        /// each to targetExchangeName with routing key "#" and headers rewritten by
        /// MigrateProperties. The returned count decides, in the overload above, whether a
        /// copy-back is done.
        /// </summary>
        private async Task<int> MigrateMessagesAsync(Queue queue, string targetExchangeName)
        {
            _logger.Debug($"Migrating messages from queue {queue.Name} to exchange {targetExchangeName}.");
            var totalCount = 0;

            var messages = await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, queue.Name, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueFalse, "auto"));
            while (messages.Count > 0)
            {
                foreach (var message in messages)
                {
                    var newProperties = MigrateProperties(message);
                    // The payload is sent in the encoding it was fetched in (base64 for a body that is
                    // not UTF-8), and only the properties are rewritten.
                    await _managementClient.PublishAsync(queue.Vhost, targetExchangeName, new PublishInfo("#", message.Payload, Enum.Parse<PayloadEncoding>(message.PayloadEncoding, true), newProperties));
                }
                await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, queue.Name, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueTrue, "auto"));
                totalCount++;
                messages = await _managementClient.GetMessagesFromQueueAsync(queue.Vhost, queue.Name, new GetMessagesFromQueueInfo(1, AckMode.AckRequeueFalse, "auto"));
            }

            _logger.Debug($"Migrated {totalCount} messages from queue {queue.Name} to exchange {targetExchangeName}.");
            return totalCount;
        }

        /// <summary>
        /// Returns a copy of the message properties in which the "headers" entry is replaced by a
        /// new dictionary with "location" renamed to "rt_location"; other properties and headers
        /// are copied unchanged. A null headers value becomes an empty dictionary, and a headers
        /// value that is not IDictionary&lt;string, object&gt; makes the cast throw. Example:
        /// headers location=north and id=7 become rt_location=north and id=7.
        /// </summary>
        private static Dictionary<string, object> MigrateProperties(Message message)
        {
            var newProperties = new Dictionary<string, object>(message.Properties);
            foreach (var property in message.Properties)
            {
                if (property.Key != "headers")
                {
                    newProperties[property.Key] = property.Value;
                }
                else
                {
                    var oldHeaders = (IDictionary<string, object>)property.Value ?? new Dictionary<string, object>();
                    var newHeaders = new Dictionary<string, object>();
                    foreach (var headerKeyValue in oldHeaders)
                    {
                        if (headerKeyValue.Key != "location")
                        {
                            newHeaders[headerKeyValue.Key] = headerKeyValue.Value;
                        }
                        else
                        {
                            newHeaders[newLocationKey] = headerKeyValue.Value;
                        }
                    }
                    newProperties["headers"] = newHeaders;
                }
            }

            return newProperties;
        }

        /// <summary>
        /// Moves the queue's dead-letter exchange to newExchangeName by creating a copy and
        /// deleting the old one, and returns at once if the exchange already has that name. The
        /// queue must have an "x-dead-letter-exchange" argument, or the lookup fails.
        /// </summary>
        private async Task MoveDeadLetterExchangeForQueue(Queue queue, string newExchangeName)
        {
            var exchange = await _managementClient.GetExchangeAsync(queue.Vhost, queue.Arguments["x-dead-letter-exchange"].ToString());
            if (exchange.Name == newExchangeName)
                return;
            // The type, auto-delete, durable, internal and argument settings, and the bindings to
            // the dead-letter queues, are carried over so the renamed exchange behaves like the old one.
            await _managementClient.CreateExchangeAsync(queue.Vhost, newExchangeName, new ExchangeInfo(exchange.Type, exchange.AutoDelete, exchange.Durable, exchange.Internal, exchange.Arguments));
            foreach (var binding in await _managementClient.GetBindingsWithSourceAsync(queue.Vhost, exchange.Name))
            {
                var bindingInfo = new BindingInfo(binding.RoutingKey, binding.Arguments);
                // Bindings to other exchanges are recreated as exchange-to-exchange bindings with
                // the same routing key and arguments.
                if (binding.DestinationType == "queue")
                    await _managementClient.CreateQueueBindingAsync(binding.Vhost, newExchangeName, binding.Destination, bindingInfo);
                else
                    await _managementClient.CreateExchangeBindingAsync(binding.Vhost, newExchangeName, binding.Destination, bindingInfo);
            }
            // The old exchange is deleted only after every binding has been copied to the new one.
            await _managementClient.DeleteExchangeAsync(exchange);
        }

        /// <summary>
        /// Recreates a local queue under a name built from its base name and its location tag, then
        /// copies its messages across. The base name is everything before the last ':', so
        /// "Agent.Orders:north" gives "Agent.Orders". The new name comes from
        /// GetRoutingTagsAwareQueueName, and the dead-letter exchange becomes that name plus
        /// "_dead". The old queue is left in place here and is deleted later by MigrateQueuesAsync.
        /// </summary>
        private async Task MigrateLocalQueueAsync(Queue queue)
        {
            var baseQueueName = queue.Name[..queue.Name.LastIndexOf(':')];
            var routingTags = new RoutingTagsList();
            var bindings = await _managementClient.GetBindingsForQueueAsync(queue);
            var oldLocationBinding = bindings.SingleOrDefault(b => b.Arguments?.ContainsKey("location") ?? false);
            if (oldLocationBinding is null)
            {
                _logger.Error("Cannot move local queue " + queue.Name + " that does not have a single location binding.");
                throw new NotSupportedException("Cannot move local queue without single location binding.");
            }
            routingTags.Add(new RoutingTags { { "location", oldLocationBinding.Arguments?["location"]?.ToString() } });
            var routingTagsAwareQueueName = baseQueueName.GetRoutingTagsAwareQueueName(routingTags);
            _logger.Debug("Moving local queue " + queue.Name + ".");

            var newDeadLetterExchangeName = routingTagsAwareQueueName + "_dead";
            var newQueueArguments = new Dictionary<string, object>(queue.Arguments)
            {
                ["x-dead-letter-exchange"] = newDeadLetterExchangeName
            };

            // Renaming comes first so the exchange named in newQueueArguments already exists when
            // the new queue is declared.
            await MoveDeadLetterExchangeForQueue(queue, newDeadLetterExchangeName);
            var queueInfo = new QueueInfo(queue.AutoDelete, queue.Durable, newQueueArguments);
            await _managementClient.CreateQueueAsync(queue.Vhost, routingTagsAwareQueueName, queueInfo);
            _logger.Debug("New local queue " + routingTagsAwareQueueName + " has been created.");

            foreach (var binding in bindings)
            {
                // An empty source is the implicit binding to the default exchange, which RabbitMQ
                // gives every queue on its own and which cannot be declared.
                if (string.IsNullOrEmpty(binding.Source))
                { continue; }
                BindingInfo newBindingInfo;
                // Reference comparison works here because oldLocationBinding was picked from this
                // same list.
                if (binding == oldLocationBinding)
                {
                    // Replace the "location" binding argument with the new "rt_location" key.
                    var newBindingArguments = new Dictionary<string, object>(binding.Arguments)
                        {
                            [newLocationKey] = binding.Arguments["location"]
                        };
                    newBindingArguments.Remove("location");
                    newBindingInfo = new BindingInfo(binding.RoutingKey, newBindingArguments);
                }
                else
                {
                    newBindingInfo = new BindingInfo(binding.RoutingKey, binding.Arguments);
                }
                await _managementClient.CreateQueueBindingAsync(binding.Vhost, binding.Source, routingTagsAwareQueueName, newBindingInfo);
            }

            // Messages are republished, with renamed headers, to the exchange that held the
            // location binding. Which queues receive them then depends on that exchange's
            // bindings.
            await MigrateMessagesAsync(queue, oldLocationBinding.Source);
            _logger.Debug($"Local queue {queue.Name} has been moved to {routingTagsAwareQueueName}.");
        }

        /// <summary>
        /// Re-binds every binding that carries "location" with the argument renamed, then rewrites
        /// the queue's message headers in place through MigrateMessagesAsync.
        /// </summary>
        private async Task MigrateGlobalQueueAsync(Queue queue)
        {
            _logger.Debug("Migrating global queue " + queue.Name + ".");
            var bindings = await _managementClient.GetBindingsForQueueAsync(queue);

            // If any binding has "location" key in its arguments, create a new binding to replace it with "rt_location".
            foreach (var binding in bindings.Where(b => b.Arguments?.ContainsKey("location") ?? false))
            {
                var newArguments = new Dictionary<string, object>();
                var argumentsChanged = false;
                foreach (var argument in binding.Arguments)
                {
                    if (argument.Key == "location")
                    {
                        // Add throws if the binding also already has an "rt_location" argument.
                        newArguments.Add(newLocationKey, argument.Value);
                        argumentsChanged = true;
                    }
                    else
                    {
                        newArguments.Add(argument.Key, argument.Value);
                    }
                }

                if (argumentsChanged)
                {
                    _logger.Info($"Rebinding queue {queue.Name} with new '{newLocationKey}' argument.");
                    var newBindingInfo = new BindingInfo(binding.RoutingKey, newArguments);
                    // The new binding is created before the old one is deleted, so the queue is
                    // never left without a binding to that source.
                    await _managementClient.CreateQueueBindingAsync(binding.Vhost, binding.Source, binding.Destination, newBindingInfo);
                    await _managementClient.DeleteBindingAsync(binding);
                }
            }

            await MigrateMessagesAsync(queue);
            _logger.Debug("Global queue " + queue.Name + " has been migrated.");
        }
    }
}
