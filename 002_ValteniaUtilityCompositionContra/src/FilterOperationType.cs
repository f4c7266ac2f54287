/*
 * Five-member enum of string comparison kinds a filter applies.
 */
namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging
{
    public enum FilterOperationType
    {
        Equals,
        NotEquals,
        StartsWith,
        EndsWith,
        Contains
    }
}
