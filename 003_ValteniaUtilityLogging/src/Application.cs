/*
 * Reads the application version from the APP_VERSION environment variable, and falls back to
 * 0.0.1-alpha when it is unset, empty or only whitespace.
 */
using System;

namespace Valtenia.Utility.Logging
{
    public static class Application
    {
        public const string AppVersion = "APP_VERSION";
        internal const string DEFAULT_APP_VERSION = "0.0.1-alpha";

        public static string GetAppVersion()
        {
            string version = Environment.GetEnvironmentVariable(AppVersion);

            if (string.IsNullOrWhiteSpace(value: version))
            {
                return DEFAULT_APP_VERSION;
            }

            return version;
        }
    }
}
