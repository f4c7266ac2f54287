/*
 * Pending-reply handle tied to its request by MessageCorrelationId; TryWait reports timeout
 * through its bool result.
 */
using System;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IReply<TMessage> where TMessage : MessageBase, new()
    {
        Guid MessageCorrelationId { get; }

        TMessage ReplyMessage { get; }

        bool TryWait(TimeSpan timeOut, out TMessage reply);

        TMessage Wait(TimeSpan timeOut);
    }
}
