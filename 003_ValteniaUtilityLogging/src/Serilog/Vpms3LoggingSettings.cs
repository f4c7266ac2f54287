/*
 * Builds a Serilog logger configuration from an IConfiguration section. Configure applies fixed
 * minimum levels, then adds one console or rolling-file sink per parsed option, then reads
 * per-source log levels. The default level lives in a shared static LoggingLevelSwitch, so it can
 * change after the logger is built. OnConfigurationChange re-reads only that default level and
 * updates the switch under a lock, logging the change. Per-source overrides are set once, when
 * Configure runs.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Valtenia.Utility.Logging.Configuration;

namespace Valtenia.Utility.Logging.Serilog
{
    class Vpms3LoggingSettings : ILoggerSettings
    {
        internal const string LogSectionKey = "Vpms3Logging";
        /// <summary>
        /// The colon is the IConfiguration path separator, so this key points to "Options" inside
        /// the logging section.
        /// </summary>
        internal const string LogOptionsKey = $"{LogSectionKey}:Options";
        internal const string LogLevelSectionKey = $"{LogSectionKey}:LogLevel";
        internal const string DefaultLogSourceKey = "Default";

        private readonly IConfiguration _configuration;

        /// <summary>
        /// Static and shared by every instance; it starts at Debug until a "Default" entry or a
        /// configuration change sets it.
        /// </summary>
        internal static LoggingLevelSwitch LogLevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Debug);

        public Vpms3LoggingSettings(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void Configure(LoggerConfiguration loggerConfiguration)
        {
            if (loggerConfiguration == null)
            {
                throw new ArgumentNullException(nameof(loggerConfiguration));
            }

            // Fixed defaults go first, then sinks, then the configured levels, which may replace
            // the switch's starting level.
            ApplyDefaultConfiguration(loggerConfiguration);
            ConfigureSink(loggerConfiguration);
            ConfigureLogLevel(loggerConfiguration);
        }

        private void ApplyDefaultConfiguration(LoggerConfiguration loggerConfiguration)
        {
            loggerConfiguration.MinimumLevel.ControlledBy(LogLevelSwitch);
            loggerConfiguration.MinimumLevel.Override("Microsoft", LogEventLevel.Warning);
            loggerConfiguration.MinimumLevel.Override("System", LogEventLevel.Warning);
        }

        private void ConfigureSink(LoggerConfiguration loggerConfiguration)
        {
            var formatter = new Vpms3JsonFormatter();
            var configurationParser = new ConfigurationParser();
            // The options are read as one string and parsed by ConfigurationParser; an option
            // whose type is neither Console nor File reaches the default case and throws
            // NotImplementedException, which stops configuration.
            var logConfiguration = _configuration[LogOptionsKey];
            var configuredLogOptions = configurationParser.ParseOptions(logConfiguration);
            foreach (var logOption in configuredLogOptions)
            {
                switch (logOption.LogType)
                {
                    case Vpms3LoggingType.Console:
                        loggerConfiguration.WriteTo.Console(formatter);
                        break;
                    case Vpms3LoggingType.File:
                        // Passing Verbose as the restricted minimum adds no extra filter, so the
                        // file gets every event the logger lets through. Writes are buffered, and
                        // a new file starts each day or when the size limit is hit, keeping at
                        // most MaxFileCount files.
                        loggerConfiguration.WriteTo.File(
                            formatter,
                            logOption.LogFilePath,
                            LogEventLevel.Verbose,
                            logOption.MaxFileSizeInBytes,
                            buffered: true,
                            rollingInterval: RollingInterval.Day,
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: logOption.MaxFileCount);
                        break;
                    default:
                        throw new NotImplementedException($"Unknown LogType '{logOption.LogType}'.");
                }
            }
        }

        private void ConfigureLogLevel(LoggerConfiguration loggerConfiguration)
        {
            // Only children with a scalar value are used; a child that is itself a section has a
            // null Value and is skipped.
            var logLevelSettings = _configuration
                .GetSection(LogLevelSectionKey)
                .GetChildren().Where(x => x.Value != null);

            foreach (var logLevelSetting in logLevelSettings)
            {
                // "Default", in any casing, sets the shared switch instead of adding an override.
                // Any other key, e.g. "Microsoft.Hosting": "Information", becomes a fixed override
                // for that source.
                if (logLevelSetting.Key.Equals(DefaultLogSourceKey, StringComparison.InvariantCultureIgnoreCase))
                {
                    LogLevelSwitch.MinimumLevel = LogLevelMapper.ToSerilogLogLevel(logLevelSetting.Value);
                    continue;
                }

                loggerConfiguration.MinimumLevel.Override(
                    logLevelSetting.Key, 
                    LogLevelMapper.ToSerilogLogLevel(logLevelSetting.Value));
            }
        }

        internal static void OnConfigurationChange(IConfiguration configuration)
        {
            var newDefaultLogLevelString = configuration[$"{LogLevelSectionKey}:{DefaultLogSourceKey}"];
            // TryParse against the Microsoft LogLevel names only checks validity. It is
            // case-sensitive and also accepts numeric strings, while the Serilog level itself
            // comes from LogLevelMapper. A missing key gives null, which fails the parse and logs
            // the warning.
            if (Enum.TryParse(newDefaultLogLevelString, out Microsoft.Extensions.Logging.LogLevel newDefaultLogLevel))
            {
                // The lock serializes concurrent change callbacks, so the compare, the set and the
                // info message happen once per real change.
                lock (LogLevelSwitch)
                {
                    var serilogLogLevel = LogLevelMapper.ToSerilogLogLevel(newDefaultLogLevelString);
                    if (LogLevelSwitch.MinimumLevel != serilogLogLevel)
                    {
                        LogLevelSwitch.MinimumLevel = serilogLogLevel;
                        global::Serilog.Log.Logger.Information("Default Log Level has changed to '{NewLogLevel}' level.", newDefaultLogLevelString);
                    }
                }
            }
            else
            {
                global::Serilog.Log.Logger.Warning("Unknown settings '{NewLogLevel}'. Existing Log Level is not changed.", newDefaultLogLevelString);
            }
        }
    }
}
