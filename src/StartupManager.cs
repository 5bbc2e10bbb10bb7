using Microsoft.Win32;

namespace Lanvodex
{
    /// <summary>
    /// Per-user "start with Windows" registration via the HKCU Run key
    /// (written under HKEY_CURRENT_USER - no admin needed).
    /// When enabled, the next Windows sign-in launches Lanvodex with the startup argument.
    /// </summary>
    public static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string StartupArg = "--startup";

        /// <summary>
        /// This default value name is used if Configure is never called.
        /// </summary>
        private static string _valueName = "Lanvodex";  // set by Configure() before use

        public static void Configure(string valueName) => _valueName = valueName;

        /// <summary>Add/replace (or remove) our startup entry.</summary>
        public static void SetEnabled(bool enabled)
        {
            // If the Run key cannot be opened, the call silently does nothing, for both enable and
            // disable.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null) return;

            if (enabled)
            {
                // Use the actual running executable (works for framework-dependent and
                // self-contained publishes; no dll-path guessing).
                string? exePath = System.Environment.ProcessPath;
                // When the executable path is unknown, nothing is written and any existing entry
                // is left as it is.
                if (string.IsNullOrEmpty(exePath)) return;
                // The path is quoted so that a path with spaces is not split into program and
                // arguments.
                key.SetValue(_valueName, $"\"{exePath}\" {StartupArg}");
            }
            else
            {
                // Disabling when no entry exists is a no-op rather than an error.
                key.DeleteValue(_valueName, throwOnMissingValue: false);
            }
        }

        /// <summary>True when Lanvodex's Run-key value currently exists.</summary>
        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A missing key or a missing value both read as disabled.
            return key?.GetValue(_valueName) != null;
        }

        /// <summary>True when this process was started by the Windows login item (auto-start).</summary>
        public static bool WasLaunchedViaStartup(string[] args)
            => System.Linq.Enumerable.Contains(args, StartupArg);
    }
}
