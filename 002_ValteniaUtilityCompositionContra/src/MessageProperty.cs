/*
 * Names the message properties IMessageBuilder.SetProperty can set.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public enum MessageProperty
    {
        TimeToLive,
        CorrelationId,
        Priority
    }
}
