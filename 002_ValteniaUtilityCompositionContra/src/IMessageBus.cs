/*
 * Disposable publishing contract. One Publish overload sends a one-way message. The other, for
 * topics that declare a reply type, returns an IReply for awaiting the answer. BusManager exposes
 * exchange and subscription administration.
 */
using System;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IMessageBus : IDisposable
    {
        IMessageBusManager BusManager { get; }

        void Publish<TRequestMessage>(TopicDescription<TRequestMessage> topicDescription, TRequestMessage message)
            where TRequestMessage : MessageBase, new();

        IReply<TReplyMessage> Publish<TRequestMessage, TReplyMessage>(TopicDescription<TRequestMessage, TReplyMessage> topicDescription, TRequestMessage message)
            where TRequestMessage : MessageBase, new() where TReplyMessage : MessageBase, new();
    }
}
