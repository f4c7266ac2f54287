/*
 * Debug, Info and Error let the compiler fill in the caller's member name, source path and line at
 * each call site. They pass these, with the logger, to a new CallerAwareLogger, which logs the
 * message at the matching level. BeginScopeWithCaller puts the same values into a scope dictionary
 * under dashed keys instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace Valtenia.Utility.Logging.Contract;

/// <summary>
/// Logs with the caller's member, file and line, carried in a scope that CallerEnricher and
/// Vpms3JsonFormatter read.
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// Null when the process has no entry assembly, such as when called from unmanaged code.
    /// </summary>
    public static string? GetServiceName() => Assembly.GetEntryAssembly()?.GetName().Name;

    /// <summary>
    /// file-name keeps only the last path segment, e.g. /src/Worker.cs gives Worker.cs.
    /// </summary>
    public static IDisposable? BeginScopeWithCaller(this ILogger logger, string memberName, string sourceFilePath, int sourceLineNumber) =>
        logger.BeginScope(new Dictionary<string, object>
        {
            ["member-name"] = memberName,
            ["file-path"] = sourceFilePath,
            ["file-name"] = Path.GetFileName(sourceFilePath),
            ["line-number"] = sourceLineNumber
        });

    /// <summary>
    /// An explicit argument replaces the caller value the compiler would supply.
    /// </summary>
    public static void Debug(this ILogger logger, string message, [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) =>
        new CallerAwareLogger(logger, memberName, sourceFilePath, sourceLineNumber).LogDebug(message);

    public static void Info(this ILogger logger, string message, [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) =>
        new CallerAwareLogger(logger, memberName, sourceFilePath, sourceLineNumber).LogInformation(message);

    public static void Error(this ILogger logger, string message, [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) =>
        new CallerAwareLogger(logger, memberName, sourceFilePath, sourceLineNumber).LogError(message);
}
