/*
 * Wraps an ILogger with a captured member name, source file path and line number, so that each Log
 * call runs inside a caller scope built from them. IsEnabled and BeginScope pass straight through
 * to the wrapped logger, and the constructor is internal.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Valtenia.Utility.Logging.Contract;

public readonly struct CallerAwareLogger : ILogger
{
    public readonly ILogger Logger;
    public readonly string MemberName;
    public readonly string SourceFilePath;
    public readonly int SourceLineNumber;

    internal CallerAwareLogger(ILogger logger, string memberName, string sourceFilePath, int sourceLineNumber)
    {
        Logger = logger;
        MemberName = memberName;
        SourceFilePath = sourceFilePath;
        SourceLineNumber = sourceLineNumber;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // The caller scope lasts for this one call only and is disposed as soon as the inner Log
        // returns, so it never carries over to later entries.
        using var _ = Logger.BeginScopeWithCaller(memberName: MemberName, sourceFilePath: SourceFilePath,
            sourceLineNumber: SourceLineNumber);
        Logger.Log(logLevel: logLevel, eventId: eventId, state: state, exception: exception, formatter: formatter);
    }

    public bool IsEnabled(LogLevel logLevel) => Logger.IsEnabled(logLevel: logLevel);

    public IDisposable BeginScope<TState>(TState state) => Logger.BeginScope(state: state);
}
