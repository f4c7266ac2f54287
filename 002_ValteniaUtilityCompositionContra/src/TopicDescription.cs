/*
 * Describes a publish target for IMessageBus.Publish: the exchange name plus converters for the
 * request and, in the reply form, the reply message. The one-type form passes null as its reply
 * converter and uses EmptyReplyMessage as its reply type, matching the one-way Publish overload.
 */
using System;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public class TopicDescription<TRequestMessage> : TopicDescription<TRequestMessage, EmptyReplyMessage>
        where TRequestMessage : MessageBase, new()
    {
        public TopicDescription(string exchangeName, IMessageConverter<TRequestMessage> requestConverter)
            : base(exchangeName, requestConverter, null)
        {
        }
    }

    public class TopicDescription<TRequestMessage, TReplyMessage> where TRequestMessage : MessageBase, new()
        where TReplyMessage : MessageBase, new()
    {
        public string ExchangeName { get; }

        public IMessageConverter<TRequestMessage> RequestConverter { get; }

        public IMessageConverter<TReplyMessage> ReplyConverter { get; }

        public TopicDescription(string exchangeName, IMessageConverter<TRequestMessage> requestConverter, IMessageConverter<TReplyMessage> replyConverter)
        {
            // Only exchangeName is checked; either converter may be null, which the one-type form
            // relies on for ReplyConverter.
            ExchangeName = exchangeName ?? throw new ArgumentNullException(nameof(exchangeName));

            RequestConverter = requestConverter;
            ReplyConverter = replyConverter;
        }
    }
}
