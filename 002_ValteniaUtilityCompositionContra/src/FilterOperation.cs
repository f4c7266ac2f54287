namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

/// <summary>
/// Compares one message header with a value.
/// </summary>
public class FilterOperation : Filter
{
    public string HeaderName { get; set; }

    public FilterOperationType Type { get; set; }

    public string? ParameterValue { get; set; }
}
