/*
 * Exposes a bus's ShortName as a single read-only string.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

public interface IMessageBusMetadata
{
    string ShortName { get; }
}
