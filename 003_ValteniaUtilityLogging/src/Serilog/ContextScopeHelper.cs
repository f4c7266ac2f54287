/*
 * Keeps a dictionary of string context values for each async flow and mirrors every entry into
 * Serilog's LogContext, so it also becomes a property on events logged inside the scope. The
 * dictionary is immutable and held in AsyncLocal, so each change replaces the whole value. A
 * returned scope restores the snapshot taken at its start when it is disposed. Disposing an outer
 * scope before an inner one therefore drops the inner entries too.
 */
using System;
using System.Collections.Immutable;
using System.Threading;

namespace Valtenia.Utility.Logging.Serilog;

public static class ContextScopeHelper
{
    internal static AsyncLocal<ImmutableDictionary<string, string>> LocalItems = new AsyncLocal<ImmutableDictionary<string, string>>();

    private static ImmutableDictionary<string, string> Items
    {
        get => LocalItems.Value ?? (LocalItems.Value = ImmutableDictionary<string, string>.Empty);
        set => LocalItems.Value = value;
    }

    public static bool TryGetValue(string key, out string itemValue) => Items.TryGetValue(key, out itemValue);

    public static IDisposable ForceBeginCustomScope(string key, string value)
    {
        var scope = new CustomScope(Items, global::Serilog.Context.LogContext.PushProperty(key, value));
        // Replaces the value of an existing key instead of throwing.
        Items = Items.ContainsKey(key) ? Items.Remove(key).Add(key, value) : Items.Add(key, value);
        return scope;
    }

    public static IDisposable BeginCustomScope(string key, string value)
    {
        // An existing key with the same value is allowed and leaves the dictionary unchanged,
        // though the property is still pushed again. A different value throws before anything is
        // pushed.
        var keyExists = TryGetValue(key: key, itemValue: out var existingValue);
        if (keyExists && existingValue != value)
        {
            throw new InvalidOperationException(
                $"Key '{key}' already exists in scope with value '{Items[key] ?? "<null>"}'. Cannot overwrite with value '{value}'.");
        }

        var scope = new CustomScope(Items, global::Serilog.Context.LogContext.PushProperty(key, value));

        if (!keyExists)
        {
            Items = Items.Add(key, value);
        }

        return scope;
    }


    private sealed class CustomScope : IDisposable
    {
        private readonly ImmutableDictionary<string, string> _bookmark;
        private readonly IDisposable _logContextPop;

        public CustomScope(ImmutableDictionary<string, string> bookmark, IDisposable logContextPop)
        {
            _bookmark = bookmark ?? throw new ArgumentNullException(nameof(bookmark));
            _logContextPop = logContextPop ?? throw new ArgumentNullException(nameof(logContextPop));
        }

        public void Dispose()
        {
            _logContextPop.Dispose();
            Items = _bookmark;
        }
    }
}
