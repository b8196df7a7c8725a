/*
 * Resolves the data directory and caches it: a value set explicitly wins, otherwise
 * LANROLIA_DATA_DIR, otherwise a fixed path on Linux or a LanroLia folder under the common
 * application data folder.
 */
using System.Runtime.InteropServices;

namespace LanroLia.Common.Storage
{
    /// <summary>Where the platform keeps its data: the <c>--data-dir</c> parameter, else <c>LANROLIA_DATA_DIR</c>, else the default.</summary>
    public static class PlatformDirectories
    {
        public const string DataDirParameter = "data-dir";
        public const string DataDirEnvironmentVariable = "LANROLIA_DATA_DIR";
        public const string DefaultLinuxDataDirectory = "/var/lib/miverel/miverel-vcenter-plugin";

        private static string _dataDirectory;

        public static string DataDirectory
        {
            // The first read fixes the default, so changes to the environment variable after that
            // are not seen.
            get => _dataDirectory ??= DefaultDataDirectory();
            // Null or empty clears the cache so that the next read falls back to the default;
            // other values are made absolute against the current directory.
            set => _dataDirectory = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value);
        }

        private static string DefaultDataDirectory()
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
            if (!string.IsNullOrEmpty(fromEnvironment))
            {
                return Path.GetFullPath(fromEnvironment);
            }

            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? DefaultLinuxDataDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanroLia");
        }
    }
}
