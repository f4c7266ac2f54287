/*
 * Converts Serilog levels into the numeric and text levels written by the JSON formatter, and
 * parses Microsoft.Extensions.Logging level names into Serilog levels.
 */
using System;
using Serilog.Events;

namespace Valtenia.Utility.Logging.Serilog;


internal static class LogLevelMapper
{
    /// <summary>
    /// Numeric log level mapper
    /// https://devopedia.org/syslog-message-format#:~:text=Syslog%20Message:%20Highest%20Priority%20(Lowest%20Severity)&text=The%20lowest%20priority%20message%20has,and%20the%20highest%20severity%20index
    /// </summary>
    public static int ToNumericLogLevel(LogEventLevel logLevel)
    {
        // Error and Fatal share 70000, and any level not listed here maps to 0.
        return logLevel switch
        {
            LogEventLevel.Debug => 30000,
            LogEventLevel.Error or LogEventLevel.Fatal => 70000,
            LogEventLevel.Information => 40000,
            LogEventLevel.Verbose => 10000,
            LogEventLevel.Warning => 60000,
            _ => 0
        };
    }

    public static string ToVpms3LogLevel(LogEventLevel logLevel)
    {
        // Debug, Error and Fatal fall through to the default branch and become DEBUG, ERROR and
        // FATAL.
        return logLevel switch
        {
            LogEventLevel.Information => "INFO",
            LogEventLevel.Verbose => "TRACE",
            LogEventLevel.Warning => "WARN",
            _ => logLevel.ToString().ToUpper()
        };
    }

    public static LogEventLevel ToSerilogLogLevel(string netCoreLogLevel)
    {
        // Parsing is by enum name and is case-sensitive, so "Warning" succeeds while "warning"
        // throws.
        if (!Enum.TryParse(
                value: netCoreLogLevel,
                out Microsoft.Extensions.Logging.LogLevel netCoreLogLevelParsed))
        {
            throw new ArgumentOutOfRangeException(
                $"The log level '{netCoreLogLevel}' is not a valid Log Level.");
        }

        return global::Serilog.Extensions.Logging.LevelConvert.ToSerilogLevel(netCoreLogLevelParsed);
    }
}
