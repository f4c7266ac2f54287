/*
 * Administers exchanges and subscriptions keyed by SubscriptionIdentity, and attaches message
 * callbacks. RemoveSubscription takes the same optional Filter as EnsureSubscriptionExists.
 * RemoveSubscriptionId takes the identity alone. Name helpers derive dead-letter, retry and
 * redelivery names from a queue name. AddSubscription returns an ITopicSubscription that controls
 * the callback's processing.
 */
using System;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IMessageBusManager
    {
        void EnsureExchangeExists(string exchangeName);

        /// <summary>
        /// Optional parameters default to no filter, no requeue delay, a non-temporary
        /// subscription, no message cap and zero queue priorities, mirroring fields of
        /// SubscriptionSettings.
        /// </summary>
        void EnsureSubscriptionExists(SubscriptionIdentity subscriptionId, Filter filter = null, TimeSpan? requeueDelay = null, bool isTemporary = false, int? maxMessageCount = null, byte queuePriorities = 0);

        void RemoveExchange(string exchangeName);

        void RemoveSubscription(SubscriptionIdentity subscriptionId, Filter filter = null);

        void RemoveSubscriptionId(SubscriptionIdentity subscriptionId);

        string GetDeadLetterQueueName(string queueName);

        string GetRetryQueueName(string queueName);
        
        string GetRedeliveryExchangeName(string queueName);

        ITopicSubscription AddSubscription<TRequestMessage>(SubscriptionIdentity subscriptionId, SubscriptionSettings<TRequestMessage> settings,
            Action<IEvent<TRequestMessage>> callback) where TRequestMessage : MessageBase, new();

        ITopicSubscription AddSubscription<TRequestMessage, TReplyMessage>(SubscriptionIdentity subscriptionId,
            SubscriptionSettings<TRequestMessage, TReplyMessage> settings,
            Action<IEvent<TRequestMessage, TReplyMessage>> callback) where TRequestMessage : MessageBase, new()
            where TReplyMessage : MessageBase, new();
    }
}
