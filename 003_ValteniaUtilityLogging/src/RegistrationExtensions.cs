/*
 * Wires Serilog into a host builder, a service collection or a logging builder through one shared
 * setup. Each entry point builds configuration from an optional, reloadable appsettings.json plus
 * environment variables. It then creates a Serilog logger enriched from the log context and with
 * caller information, optionally adds an OpenTelemetry sink, and stores the logger in the static
 * Log.Logger. UseSerilog and AddSerilog then use that static logger, because none is passed to
 * them. A callback is also registered so that later configuration reloads reach the custom
 * settings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Configuration;
using Valtenia.Utility.Logging.Configuration.Provider;
using Valtenia.Utility.Logging.Serilog;
using Valtenia.Utility.Logging.Serilog.Enricher;

namespace Valtenia.Utility.Logging
{
    public static class RegistrationExtensions
    {

        /// <summary>
        /// Every call rebuilds the configuration, replaces the global Log.Logger and registers one
        /// more reload callback, so calling more than one entry point repeats all of this work.
        /// </summary>
        private static void SetDefaultConfiguration()
        {
            // Environment variables are added after the JSON file, so a key present in both takes
            // its value from the environment.
            var config = new ConfigurationBuilder()
                .AddJsonFile(provider: ConfigMapFileProvider.FromRelativePath("config"),
                    path: "appsettings.json",
                    optional: true,
                    reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            // FromLogContext lets properties pushed by ContextScopeHelper reach each event, and
            // the custom settings are applied before the standard Serilog configuration section is
            // read.
            var serilogConfigLoggerConfigurationBuilder = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .Enrich.With<CallerEnricher>()
                .ReadFrom.Vpms3LogConfiguration(configuration: config);

            var serilogConfigLoggerConfiguration =
                serilogConfigLoggerConfigurationBuilder.ReadFrom.Configuration(configuration: config);

            string otlCollectorEndpoint = config.GetValue<string>("OpenTelemetry:Collector.Uri");
            // The sink is skipped when the endpoint is missing, empty or the literal CONSOLE. Any
            // other value is used as the collector endpoint just as it is written.
            if (!String.IsNullOrEmpty(otlCollectorEndpoint) && !otlCollectorEndpoint.Equals("CONSOLE"))
            {
                serilogConfigLoggerConfiguration.WriteTo.OpenTelemetry(options =>
                {
                    options.Endpoint = otlCollectorEndpoint;
                    options.ResourceAttributes = new Dictionary<string, object>
                    {
                        ["service.name"] = Contract.LoggerExtensions.GetServiceName()
                    };
                });
            }
            
            Log.Logger = serilogConfigLoggerConfiguration.CreateLogger();
            RegisterConfigurationChange(configuration: config);
        }

        /// <summary>
        /// Registers VALTENIA logging for Serilog to  Host Builder
        /// </summary>
        /// <returns>A host builder with Serilog registered</returns>
        public static IHostBuilder UseVpms3Logging(this IHostBuilder hostBuilder)
        {
            if (hostBuilder is null)
            {
                throw new ArgumentNullException(paramName: nameof(hostBuilder));
            }

            SetDefaultConfiguration();
            return hostBuilder.UseSerilog();
        }

        /// <summary>
        /// Registers VALTENIA logging for Serilog to Service Collection
        /// </summary>
        /// <returns>Service Collection with Serilog registered</returns>
        public static IServiceCollection UseVpms3Logging(this IServiceCollection serviceCollection)
        {
            // Clears the providers registered so far, so Serilog is the only logging provider at
            // this point.
            return serviceCollection.AddLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddVpms3Logging();
            });
        }


        /// <summary>
        /// Registers VALTENIA logging for Serilog to Logging Builder
        /// </summary>
        /// <returns>Logging Builder with Serilog registered</returns>
        public static ILoggingBuilder AddVpms3Logging(this ILoggingBuilder loggingBuilder)
        {
            if (loggingBuilder is null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingBuilder));
            }

            SetDefaultConfiguration();
            return loggingBuilder.AddSerilog();
        }

        /// <summary>
        /// Configures and returns a LoggerConfiguration instance using the VALTENIA logging settings.
        /// </summary>
        /// <param name="configuration">The configuration to configure the logger from.</param>
        /// <returns>A LoggerConfiguration instance configured with the VALTENIA logging settings.</returns>
        private static LoggerConfiguration Vpms3LogConfiguration(this LoggerSettingsConfiguration settingsConfiguration,
            IConfiguration configuration)
        {
            if (settingsConfiguration is null)
            {
                throw new ArgumentNullException(paramName: nameof(settingsConfiguration));
            }

            if (configuration is null)
            {
                throw new ArgumentNullException(paramName: nameof(configuration));
            }
            
            return settingsConfiguration.Settings(new Vpms3LoggingSettings(configuration: configuration));
        }

        /// <summary>
        /// ChangeToken.OnChange fetches a fresh reload token after each firing, so the settings
        /// callback runs on every reload, not only the first.
        /// </summary>
        private static void RegisterConfigurationChange(IConfiguration configuration) =>
            ChangeToken.OnChange(
                changeTokenProducer: () => configuration.GetReloadToken(),
                changeTokenConsumer: () => 
                    Vpms3LoggingSettings.OnConfigurationChange(configuration: configuration));
    }
}
