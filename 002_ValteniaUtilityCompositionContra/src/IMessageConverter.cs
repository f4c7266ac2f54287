/*
 * Maps between a typed message and transport data: reads through IMessageDataProvider, writes
 * through IMessageBuilder.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IMessageConverter<TMessage> where TMessage : MessageBase, new()
    {
        TMessage ConvertToMessage(IMessageDataProvider messageDataProvider);

        void ConvertFromMessage(TMessage message, IMessageBuilder messageBuilder);
    }
}
