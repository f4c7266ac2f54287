/*
 * Contracts for a received message handed to a subscriber: it reads Message, then ends handling
 * with Complete, which in the reply variant takes a reply, or with Requeue.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IEvent<out TRequestMessage>
        where TRequestMessage : MessageBase, new()
    {
        TRequestMessage Message { get; }

        void Complete();

        void Requeue();
    }

    public interface IEvent<out TRequestMessage, in TReplyMessage>
        where TRequestMessage : MessageBase, new()
    {
        TRequestMessage Message { get; }

        void Complete(TReplyMessage reply);

        void Requeue();
    }
}
