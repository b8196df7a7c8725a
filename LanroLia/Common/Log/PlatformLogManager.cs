using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LanroLia.Common.Log
{
    /// <summary>NLog loggers of the platform; the platform writes to a log file and to the console.</summary>
    public static class PlatformLogManager
    {
        public const string LogDirEnvironmentVariable = "LANROLIA_LOG_DIR";
        public const string DefaultLinuxLogDirectory = "/var/log/miverel/miverel-vcenter-plugin";
        public const string DefaultLogFileName = "vCenterPlugin.log";

        private const string Layout =
            "${longdate} ${level:uppercase=true:padding=-5} [${threadid}] ${logger}: ${message}" +
            "${onhasproperties:inner= [${all-event-properties}]}${onexception:inner= ${exception:format=tostring}}";

        /// <summary>The full path of the log file once configured.</summary>
        public static string LogFilePath { get; private set; }

        /// <summary>Gets the logger of the given name, or of the calling class when no name is given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetDefaultLogger(string name = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = new StackFrame(1, false).GetMethod()?.DeclaringType?.FullName ?? "LanroLia";
            }

            return LogManager.GetLogger(name);
        }

        /// <summary>
        ///     Configures NLog in code: a file target in <paramref name="logDirectory" /> (default: the
        ///     <c>LANROLIA_LOG_DIR</c> environment variable, else /var/log/miverel/miverel-vcenter-plugin on Linux,
        ///     else 'logs' beside the program) and the console.
        /// </summary>
        public static void Configure(string logDirectory = null, string fileName = DefaultLogFileName)
        {
            logDirectory = string.IsNullOrEmpty(logDirectory) ? Environment.GetEnvironmentVariable(LogDirEnvironmentVariable) : logDirectory;
            if (string.IsNullOrEmpty(logDirectory))
            {
                logDirectory = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? DefaultLinuxLogDirectory
                    : Path.Combine(AppContext.BaseDirectory, "logs");
            }

            LogFilePath = Path.Combine(logDirectory, fileName);

            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = LogFilePath,
                Layout = Layout,
                CreateDirs = true,
                ArchiveAboveSize = 20 * 1024 * 1024,
                MaxArchiveFiles = 5,
                KeepFileOpen = false
            };
            var console = new ConsoleTarget("console") { Layout = Layout };

            // the web hosts' own request traces: warnings and errors only
            config.AddRule(LogLevel.Trace, LogLevel.Info, new NullTarget("hosts"), "Microsoft.*", true);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            config.AddRule(LogLevel.Info, LogLevel.Fatal, console);

            LogManager.Configuration = config;
        }
    }
}
