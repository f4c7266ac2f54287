/*
 * Mutable settings passed to AddSubscription, carrying the message converters plus queue options
 * that mirror the parameters of EnsureSubscriptionExists. The one-type form fixes the reply type
 * to EmptyReplyMessage for subscriptions without replies.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    [ExcludeFromCodeCoverage]
    public class SubscriptionSettings<TRequestMessage> : SubscriptionSettings<TRequestMessage, EmptyReplyMessage>
        where TRequestMessage : MessageBase, new()
    {
    }

    [ExcludeFromCodeCoverage]
    public class SubscriptionSettings<TRequestMessage, TReplyMessage>
        where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        public IMessageConverter<TRequestMessage> RequestMessageConverter { get; set; }

        public IMessageConverter<TReplyMessage> ReplyMessageConverter { get; set; }

        public Filter Filter { get; set; }

        public RoutingTagsList RoutingTagsList { get; set; }
        
        /// <summary>
        /// Not nullable, so an unset delay is TimeSpan.Zero, unlike the nullable requeueDelay
        /// parameter of EnsureSubscriptionExists.
        /// </summary>
        public TimeSpan RequeueDelay { get; set; }

        public bool IsTemporary { get; set; }
        
        public int? MaxMessageCount { get; set; }

        public int? PrefetchCount { get; set; }

        public byte MessagePriorities { get; set; }
    }
}
