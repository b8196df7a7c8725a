/*
 * Parses command-line arguments into a case-insensitive map from name to value and loads an
 * optional appsettings.json as the application configuration. Exists and GetValue strip leading
 * dashes and slashes from the name before the lookup, so '--stub', '-stub' and 'stub' find the
 * same entry.
 */
using Microsoft.Extensions.Configuration;

namespace LanroLia.Common.Configuration
{
    /// <summary>
    ///     Command-line parameters (<c>--name</c>, <c>--name=value</c>, <c>--name value</c>) and the application
    ///     configuration read from <c>appsettings.json</c> beside the program.
    /// </summary>
    public sealed class PlatformParameters
    {
        public const string AppSettingsFileName = "appsettings.json";

        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        public PlatformParameters(string[] args, string baseDirectory = null)
        {
            args ??= Array.Empty<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrWhiteSpace(arg))
                {
                    continue;
                }

                // Leading '-' and '/' are dropped, so '/name' and '--name' give the same key.
                var name = arg.TrimStart('-', '/');
                string value = null;
                var eq = name.IndexOf('=');
                if (eq >= 0)
                {
                    value = name.Substring(eq + 1);
                    name = name.Substring(0, eq);
                }
                else if (arg.StartsWith('-') && i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                {
                    // Only an argument starting with '-' takes the next argument as its value, and
                    // only when that one does not start with '-'; e.g. ["--data-dir", "/x",
                    // "--stub"] gives data-dir="/x" and stub=null.
                    value = args[++i];
                }

                // A later duplicate overwrites the earlier value; a flag without a value is stored
                // as null, so Exists is true while GetValue returns null.
                _values[name] = value;
            }

            // The file is optional, so a missing appsettings.json yields an empty configuration.
            AppConfig = new ConfigurationBuilder()
                .SetBasePath(baseDirectory ?? AppContext.BaseDirectory)
                .AddJsonFile(AppSettingsFileName, optional: true, reloadOnChange: false)
                .Build();
        }

        /// <summary>The application configuration (<c>appsettings.json</c>).</summary>
        public IConfiguration AppConfig { get; }

        public bool Exists(string name)
        {
            return !string.IsNullOrEmpty(name) && _values.ContainsKey(name.TrimStart('-', '/'));
        }

        /// <summary>The value given to a parameter, or null.</summary>
        public string GetValue(string name)
        {
            return !string.IsNullOrEmpty(name) && _values.TryGetValue(name.TrimStart('-', '/'), out var value) ? value : null;
        }
    }
}
