/*
 * Reply type that carries only the fields every MessageBase has.
 */
using System.Runtime.Serialization;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

[DataContract(Namespace = "")]
public sealed class EmptyReplyMessage : MessageBase
{
}
