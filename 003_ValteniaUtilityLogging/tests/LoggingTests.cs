/*
 * Builds loggers the way a program does, through UseVpms3Logging with a file sink set by
 * environment variable. It then reads the JSON lines back to check fields, levels, scopes and the
 * level reload from a settings file. Other tests read what a separate OTLP collector process
 * prints, exercise ContextScopeHelper's same-key rules, and check ConfigurationParser and
 * LogLevelMapper directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;
using Valtenia.Utility.Logging.Configuration;
using Valtenia.Utility.Logging.Contract;
using Valtenia.Utility.Logging.Serilog;
using Xunit;

// Log.Logger, the level switch and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valtenia.Utility.Logging.Tests;

public class LoggingTests
{
    /// <summary>
    /// The settings file that the level test writes and then edits to change the minimum level.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json");

    /// <summary>
    /// Builds a service provider the way a program does, logging to a fresh file, and returns the
    /// logger and a reader of the flushed file's JSON lines.
    /// </summary>
    private static (ILogger<LoggingTests> Logger, Func<List<JObject>> Flush) UseFileLogging()
    {
        // A fresh folder per call, so the read-back holds only this logger's lines.
        var folder = Path.Combine(Path.GetTempPath(), "vpms3-" + Guid.NewGuid().ToString("N"));
        // The double underscore stands for a configuration key's colon, so this sets
        // Vpms3Logging:Options to one File sink.
        Environment.SetEnvironmentVariable("Vpms3Logging__Options",
            $"[{{\"LogType\":\"File\",\"LogFilePath\":\"{Path.Combine(folder, "app.log")}\"}}]");
        try
        {
            var logger = new ServiceCollection().UseVpms3Logging().BuildServiceProvider().GetRequiredService<ILogger<LoggingTests>>();
            return (logger, () =>
            {
                // Closes and flushes the static Log.Logger so the file is complete before it is
                // read; call it once, after the last log line.
                Log.CloseAndFlush();
                return Directory.GetFiles(folder).SelectMany(File.ReadAllLines).Select(JObject.Parse).ToList();
            });
        }
        finally
        {
            // Cleared once the provider is built, so later tests don't inherit the file sink.
            Environment.SetEnvironmentVariable("Vpms3Logging__Options", null);
        }
    }

    [Fact]
    public void EventsAreWrittenAsOneJsonLineEachWithTheCallSite()
    {
        var (logger, flush) = UseFileLogging();
        // The switch is static and may still hold another test's level, so it is set before
        // logging.
        Vpms3LoggingSettings.LogLevelSwitch.MinimumLevel = LogEventLevel.Debug;

        logger.Debug("first");
        // The custom scope's value appears as correlationId and the dictionary scope under
        // properties; the first line, logged outside both, has a null correlationId.
        using (ContextScopeHelper.BeginCustomScope("correlation-id", "c-1"))
        using (logger.BeginScope(new Dictionary<string, object> { ["order"] = 7 }))
        {
            logger.Info("second");
        }
        logger.Error("third");

        var lines = flush();
        Assert.Equal(["DEBUG", "INFO", "ERROR"], lines.Select(l => (string)l["level"]!));
        Assert.Equal([30000, 40000, 70000], lines.Select(l => (int)l["numericLevel"]!));
        Assert.Equal(["first", "second", "third"], lines.Select(l => (string)l["logMessage"]!));
        var second = lines[1];
        // class is the logger category's full type name; the caller fields come from the call to
        // Info.
        Assert.Equal(typeof(LoggingTests).FullName, (string)second["class"]!);
        Assert.Equal(nameof(EventsAreWrittenAsOneJsonLineEachWithTheCallSite), (string)second["memberName"]!);
        Assert.Equal("LoggingTests.cs", (string)second["sourceFileName"]!);
        Assert.True((int)second["sourceLineNumber"]! > 0);
        Assert.Equal(Contract.LoggerExtensions.GetServiceName(), (string)second["service"]!);
        Assert.Equal("c-1", (string)second["correlationId"]!);
        Assert.Equal(JObject.Parse("{\"order\":7}"), second["properties"]);
        Assert.Null(lines[0]["correlationId"]!.ToObject<string>());
    }

    [Fact]
    public void DefaultLevelFiltersDebugAndFollowsAnEditOfTheSettingsFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Written before the logger is built, so Debug lines are filtered from the start.
        File.WriteAllText(ConfigFile, "{\"Vpms3Logging\":{\"LogLevel\":{\"Default\":\"Information\"}}}");
        var (logger, flush) = UseFileLogging();

        logger.Debug("hidden");
        logger.Info("shown");
        File.WriteAllText(ConfigFile, "{\"Vpms3Logging\":{\"LogLevel\":{\"Default\":\"Debug\"}}}");
        // The reload callback holds this lock while it switches the level and logs the change.
        for (var waited = 0; waited < 200; waited++)
        {
            // Taking the callback's lock means the loop can't see Debug before the change notice
            // is logged; it gives up after 200 waits of 100 ms.
            lock (Vpms3LoggingSettings.LogLevelSwitch)
            {
                if (Vpms3LoggingSettings.LogLevelSwitch.MinimumLevel == LogEventLevel.Debug) break;
            }
            Thread.Sleep(100);
        }
        logger.Debug("after edit");

        var messages = flush().Select(l => (string)l["logMessage"]!).ToList();
        // Exactly three lines: shown, one change notice, then after edit, while hidden never got
        // through.
        Assert.Equal(["shown", "after edit"], messages.Where(m => !m.StartsWith("Default Log Level has changed")));
        Assert.Equal(3, messages.Count);
    }

    [Fact]
    public async Task EventsReachTheCollectorWhoseAddressIsSet()
    {
        // Port 0 lets the system pick a free port, which is released again for the collector to
        // bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var collector = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "OtlpCollector.dll"), port.ToString()]) { RedirectStandardOutput = true })!;
        try
        {
            // Waits for the collector's first line, so logging starts only once it listens.
            Assert.StartsWith("OTLP stand-in collector listening", await collector.StandardOutput.ReadLineAsync());
            // Sets the OpenTelemetry:Collector.Uri key before the logger is built.
            Environment.SetEnvironmentVariable("OpenTelemetry__Collector.Uri", $"http://127.0.0.1:{port}");
            var (logger, flush) = UseFileLogging();

            logger.Info("exported line");
            flush();

            var printed = new List<string>();
            // Reads printed lines until the record appears; each read fails after 10 seconds, and
            // the end of output means the collector exited.
            while (!printed.Contains("log [Information] exported line"))
            {
                printed.Add(await collector.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10))
                    ?? throw new EndOfStreamException("The collector stopped."));
            }
            Assert.Contains($"resource service.name = {Contract.LoggerExtensions.GetServiceName()}", printed);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OpenTelemetry__Collector.Uri", null);
            // Killed in finally so a failed assertion doesn't leave the process running.
            collector.Kill();
        }
    }

    [Fact]
    public void ScopesRefuseAnotherValueForTheSameKeyAndForcedScopesRestore()
    {
        using (ContextScopeHelper.BeginCustomScope("k", "a"))
        {
            // Another value for a key already in scope throws, while the same value can nest.
            Assert.Throws<InvalidOperationException>(() => ContextScopeHelper.BeginCustomScope("k", "b"));
            using (ContextScopeHelper.BeginCustomScope("k", "a"))
            {
                Assert.True(ContextScopeHelper.TryGetValue("k", out var same));
                Assert.Equal("a", same);
            }
            // The forced value holds only until its scope ends, then a is seen again; after the
            // outer scope the key is gone.
            using (ContextScopeHelper.ForceBeginCustomScope("k", "b"))
            {
                Assert.True(ContextScopeHelper.TryGetValue("k", out var forced));
                Assert.Equal("b", forced);
            }
            Assert.True(ContextScopeHelper.TryGetValue("k", out var restored));
            Assert.Equal("a", restored);
        }
        Assert.False(ContextScopeHelper.TryGetValue("k", out _));
    }

    [Fact]
    public void OptionsParseFromJsonWithConsoleAsDefault()
    {
        var parser = new ConfigurationParser();
        Assert.Equal(Vpms3LoggingType.Console, Assert.Single(parser.ParseOptions(null)).LogType);
        Assert.Equal(Vpms3LoggingType.Console, Assert.Single(parser.ParseOptions(" ")).LogType);

        var options = parser.ParseOptions("[{\"LogType\":\"Console\"},{\"LogType\":\"File\",\"LogFilePath\":\"logs/app.log\",\"MaxFileSizeInBytes\":10485760,\"MaxFileCount\":7}]");
        Assert.Equal([Vpms3LoggingType.Console, Vpms3LoggingType.File], options.Select(o => o.LogType));
        Assert.Equal(("logs/app.log", 10485760L, 7), (options[1].LogFilePath, options[1].MaxFileSizeInBytes, options[1].MaxFileCount));

        // ThrowsAny accepts any JsonException subtype, both for an unknown LogType name and for
        // truncated JSON.
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => parser.ParseOptions("[{\"LogType\":\"Screen\"}]"));
        Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => parser.ParseOptions("[{"));
    }

    [Fact]
    public void LevelsMapToVpms3NamesAndNumbers()
    {
        Assert.Equal(LogEventLevel.Warning, LogLevelMapper.ToSerilogLogLevel("Warning"));
        Assert.Equal(LogEventLevel.Fatal, LogLevelMapper.ToSerilogLogLevel("Critical"));
        // Names match case-sensitively, and Critical maps to Fatal.
        Assert.Throws<ArgumentOutOfRangeException>(() => LogLevelMapper.ToSerilogLogLevel("warning"));

        LogEventLevel[] levels = [LogEventLevel.Verbose, LogEventLevel.Debug, LogEventLevel.Information, LogEventLevel.Warning, LogEventLevel.Error, LogEventLevel.Fatal];
        Assert.Equal(["TRACE", "DEBUG", "INFO", "WARN", "ERROR", "FATAL"], levels.Select(LogLevelMapper.ToVpms3LogLevel));
        // Error and Fatal share 70000, and Verbose becomes TRACE with 10000.
        Assert.Equal([10000, 30000, 40000, 60000, 70000, 70000], levels.Select(LogLevelMapper.ToNumericLogLevel));
    }
}
