/*
 * Write-side contract a converter uses to fill an outgoing message: typed properties, string
 * headers, and a body serialized with an XmlObjectSerializer or as JSON.
 */
using System.Runtime.Serialization;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public interface IMessageBuilder
    {
        void SetProperty(MessageProperty property, object value);

        void SetHeader(string name, string value);

        void SetBody(object value, XmlObjectSerializer serializer);

        void SetJsonBody(object value);
    }
}
