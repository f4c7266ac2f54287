/*
 * Event arguments whose only payload is a settable Exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Valtenia.Utility.Composition.Contracts.Communication.Messaging;

[ExcludeFromCodeCoverage]
public class ProcessingFailedEventArgs : EventArgs
{
    public Exception Exception { get; set; }
}
