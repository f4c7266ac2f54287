/*
 * Read-side counterpart of IMessageBuilder: gets a header by name and deserializes the body with
 * an XmlObjectSerializer or from JSON.
 */
using System.Runtime.Serialization;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IMessageDataProvider
    {
        string GetHeaderValue(string name);

        TMessageBody GetBody<TMessageBody>(XmlObjectSerializer serializer) where TMessageBody : new();

        TMessageBody GetFromJsonBody<TMessageBody>() where TMessageBody : new();
    }
}
