/*
 * Mutable value type that pairs one message header name with its value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

[ExcludeFromCodeCoverage]
public struct Header
{
    public string Name { get; set; }

    public string Value { get; set; }
}
