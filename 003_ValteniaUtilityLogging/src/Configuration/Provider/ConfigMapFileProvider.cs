using System;
using System.IO;
using Microsoft.Extensions.FileProviders;

namespace Valtenia.Utility.Logging.Configuration.Provider;

/// <summary>
/// File provider for a settings folder under the application's base directory. It polls, so that
/// a mounted (Kubernetes ConfigMap, symlinked) file is seen to change.
/// </summary>
public static class ConfigMapFileProvider
{
    /// <summary>
    /// A missing folder gives a provider with no files.
    /// </summary>
    public static IFileProvider FromRelativePath(string relativePath)
    {
        var root = Path.Combine(AppContext.BaseDirectory, relativePath);
        if (!Directory.Exists(root))
        {
            return new NullFileProvider();
        }

        return new PhysicalFileProvider(root) { UsePollingFileWatcher = true, UseActivePolling = true };
    }
}
