/*
 * Abstract base type for the filter conditions that subscription settings accept.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

public abstract class Filter
{
}
