/*
 * Two-member enum, And or Or, for combining filter conditions.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public enum FilterAggregationType
    {
        And,
        Or
    }
}
