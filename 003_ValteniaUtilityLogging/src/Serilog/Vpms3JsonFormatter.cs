/*
 * Renders each Serilog event as one line of JSON, built from a dictionary of fixed fields and
 * serialized with Newtonsoft.Json. The fields combine event data (timestamp, level, rendered
 * message, exception) with values read at format time (app version, host name, process id, service
 * name, managed thread id). They also include caller and correlation values taken from well-known
 * event properties. Every other property goes into a nested properties object. LayoutKeys holds
 * the JSON field names, so renaming one changes the output that readers of these logs parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;
using Valtenia.Utility.Logging.Contract;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace Valtenia.Utility.Logging.Serilog;

internal class Vpms3JsonFormatter : ITextFormatter
{
    private readonly JsonValueFormatter _valueFormatter;

    public Vpms3JsonFormatter(JsonValueFormatter valueFormatter = null)
    {
        // Without an argument, a JsonValueFormatter that tags types with $type is created.
        _valueFormatter = valueFormatter ?? new JsonValueFormatter(typeTagName: "$type");
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        FormatEvent(logEvent: logEvent, output: output, valueFormatter: _valueFormatter);
    }

    /// <summary>
    /// These properties are dropped from the nested properties object. Six of them have their own
    /// top-level field, while file-path and SourceContext appear in neither place.
    /// </summary>
    private static readonly HashSet<string> SkippedProperties = new HashSet<string>
    {
        "SourceContext",
        "line-number",
        "member-name",
        "file-name",
        "file-path",
        "correlation-id",
        "class-name",
        "external-task-id"
    };


    public static void FormatEvent(LogEvent logEvent, TextWriter output, JsonValueFormatter valueFormatter)
    {
        if (logEvent is null)
        {
            throw new ArgumentNullException(paramName: nameof(logEvent));
        }

        if (output is null)
        {
            throw new ArgumentNullException(paramName: nameof(output));
        }

        if (valueFormatter is null)
        {
            throw new ArgumentNullException(paramName: nameof(valueFormatter));
        }

        // Every field is read again for each event, including the environment variable and the
        // host name. The thread id is that of the thread running the formatter. The timestamp is
        // converted to UTC first, so its O round-trip form ends in Z.
        var eventDictionary = new Dictionary<string, object?>
        {
            { LayoutKeys.SourceTimeStamp, logEvent.Timestamp.UtcDateTime.ToString(format: "O") },
            { LayoutKeys.AppVersion, Application.GetAppVersion() },
            { LayoutKeys.Host, Dns.GetHostName() },
            { LayoutKeys.ProcessIdKey, Process.GetCurrentProcess().Id },
            { LayoutKeys.Service, LoggerExtensions.GetServiceName() },
            { LayoutKeys.ThreadId, Thread.CurrentThread.ManagedThreadId.ToString() },
            { LayoutKeys.CorrelationId, GetContextProperty(logEvent: logEvent, propertyName: "correlation-id") },
            { LayoutKeys.ExternalTaskId, GetContextProperty(logEvent: logEvent, propertyName: "external-task-id") },
            { LayoutKeys.NumericLevel, LogLevelMapper.ToNumericLogLevel(logEvent.Level) },
            { LayoutKeys.Level, LogLevelMapper.ToVpms3LogLevel(logEvent.Level) },
            { LayoutKeys.Class, GetContextProperty(logEvent: logEvent, propertyName: "class-name") },
            { LayoutKeys.MemberName, GetContextProperty(logEvent: logEvent, propertyName: "member-name")},
            { LayoutKeys.LogMessage, logEvent.MessageTemplate.Render(properties: logEvent.Properties)},
            { LayoutKeys.SourceFileName, GetContextProperty(logEvent: logEvent, propertyName: "file-name")},
            { LayoutKeys.SourceLineNumber, GetContextProperty(logEvent: logEvent, propertyName: "line-number")},
            { LayoutKeys.Exception, logEvent.Exception?.ToString() },
            { LayoutKeys.Properties, GetAdditionalProperties(allProperties: logEvent.Properties) }
        };

        // WriteLine ends each event with a newline, so the output holds one JSON object per line.
        output.WriteLine(value: JsonConvert.SerializeObject(value: eventDictionary));
    }

    /// <summary>
    /// Gets the value of a property from log event context.
    /// </summary>
    /// <param name="logEvent">Log event object</param>
    /// <param name="propertyName">Name of the property</param>
    /// <returns>Value of the log event property or null</returns>
    private static object? GetContextProperty(LogEvent logEvent, string propertyName)
    {
        // Returns null both for a missing property and for a structured or sequence value, so a
        // correlation-id of either kind is written as null.
        if (logEvent.Properties.ContainsKey(key: propertyName))
        {
            if (logEvent.Properties[key: propertyName] is ScalarValue scalarValue)
            {
                return scalarValue.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets additional properties that are not part of standard properties.
    /// </summary>
    /// <param name="allProperties">Log event properties</param>
    /// <returns>Dictionary of additional properties</returns>
    private static IDictionary<string, object?> GetAdditionalProperties(
        IReadOnlyDictionary<string, LogEventPropertyValue> allProperties)
    {
        // Keys come from a dictionary and are unique, so ToDictionary cannot hit a duplicate key.
        // Scalar values are unwrapped to their raw value, while structured values stay as Serilog
        // property objects for Newtonsoft.Json to serialize.
        return allProperties.Keys
            .Where(predicate: property => !SkippedProperties.Contains(item: property))
            .ToDictionary<string, string, object?>(
                keySelector: property => property,
                elementSelector: property =>
                {
                    return allProperties[key: property] is ScalarValue scalarValue
                        ? scalarValue.Value
                        : allProperties[key: property];
                });
    }
    

    /// <summary>
    /// Well Known Keys used in the log message with respect to VPMS4
    /// </summary>
    internal static class LayoutKeys
    {
        internal const string SourceTimeStamp = "sourceTimestamp";
        internal const string AppVersion = "appVersion";
        internal const string Host = "host";
        internal const string ProcessIdKey = "processId";
        internal const string Service = "service";
        internal const string ThreadId = "threadId";
        internal const string CorrelationId = "correlationId";
        internal const string ExternalTaskId = "externalTaskId";
        internal const string NumericLevel = "numericLevel";
        internal const string Level = "level";
        internal const string Class = "class";
        internal const string MemberName = "memberName";
        internal const string LogMessage = "logMessage";
        internal const string SourceFileName = "sourceFileName";
        internal const string SourceLineNumber = "sourceLineNumber";
        internal const string Exception = "exception";
        internal const string Properties = "properties";
    }
}
