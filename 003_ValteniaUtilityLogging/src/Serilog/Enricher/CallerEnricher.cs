/*
 * Adds a class-name property to every Serilog event, naming the type that made the logging call.
 * When the event carries member-name, file-path and a non-zero line-number, the type is looked up
 * in a cache keyed by that call site, and the stack is walked only on the first miss. Otherwise
 * the stack is walked for each event. The walk passes over frames whose declaring type lives in
 * one of the logging assemblies and stops at the first frame outside them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace Valtenia.Utility.Logging.Serilog.Enricher;

internal class CallerEnricher : ILogEventEnricher
{
    internal ConcurrentDictionary<(string? MemberName, string FilePath, int LineNumber), Type?> KnownClassTypes
    {
        get;
        init;
    } = KnownClassTypesGlobal;

    /// <summary>
    /// Shared by every instance that keeps the default KnownClassTypes, and entries are never
    /// removed from it.
    /// </summary>
    private static readonly ConcurrentDictionary<(string? MemberName, string? FilePath, int LineNumber), Type?>
        KnownClassTypesGlobal = new();

    private static readonly ImmutableHashSet<Assembly> LoggerAssemblies = ImmutableHashSet.Create(Assembly.GetAssembly(type: typeof(global::Serilog.LoggerExtensions))!,
            Assembly.GetAssembly(type: typeof(global::Serilog.SerilogLoggerFactoryExtensions))!,
            Assembly.GetAssembly(type: typeof(Valtenia.Utility.Logging.Contract.LoggerExtensions))!,
            Assembly.GetAssembly(type: typeof(Microsoft.Extensions.Logging.ILogger))!,
            Assembly.GetAssembly(type: typeof(LoggerFactory))!
        );

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var memberName = GetScalarValueOrDefault<string>(logEventProperties: logEvent.Properties, propertyName: "member-name");
        var sourceFilePath = GetScalarValueOrDefault<string>(logEventProperties: logEvent.Properties, propertyName: "file-path");
        var sourceLineNumber = GetScalarValueOrDefault<int>(logEventProperties: logEvent.Properties, propertyName: "line-number");

        if (!string.IsNullOrEmpty(value: memberName) && !string.IsNullOrEmpty(value: sourceFilePath) && sourceLineNumber != default)
        {
            var classType = KnownClassTypes.GetOrAdd(key: (memberName, sourceFilePath, sourceLineNumber),
                valueFactory: _ => GetCallerTypeFromStack(addSkippedFrames: 1));
            // AddPropertyIfAbsent keeps any class-name already on the event.
            logEvent.AddPropertyIfAbsent(property: new LogEventProperty(name: "class-name",
                value: new ScalarValue(value: classType?.FullName)));
            return;
        }

        var callerType = GetCallerTypeFromStack();
        logEvent.AddPropertyIfAbsent(property: new LogEventProperty(name: "class-name",
            value: new ScalarValue(value: callerType?.FullName)));
    }

    private static Type? GetCallerTypeFromStack(int addSkippedFrames = 0)
    {
        // The walk starts four frames in, plus the requested extra frames. If it runs past the end
        // of the stack, GetMethod yields null, the loop ends and null is returned.
        int index = 4 + addSkippedFrames;
        Type? type;
        Assembly? assembly;
        do
        {
            var stackFrame = new StackFrame(skipFrames: index++);
            MethodBase? method = stackFrame.GetMethod();
            type = method?.DeclaringType;
            assembly = type?.Assembly;
        } while (assembly is not null && LoggerAssemblies.Contains(item: assembly));

        return type;
    }

    private static TResult? GetScalarValueOrDefault<TResult>(IReadOnlyDictionary<string, LogEventPropertyValue> logEventProperties, string propertyName)
    {
        if (!logEventProperties.TryGetValue(key: propertyName, out LogEventPropertyValue? propertyValue))
        {
            return default;
        }
        
        if (propertyValue is not ScalarValue scalarValue)
        {
            return default;
        }

        // A missing property, a non-scalar value or a value of another type all yield default. For
        // example, a line-number stored as anything but int reads as 0 and sends the event down
        // the uncached path.
        return scalarValue.Value is TResult desiredValue
            ? desiredValue
            : default;
    }
}
