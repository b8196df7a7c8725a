/*
 * Builds the platform, starts it and blocks until Ctrl+C, SIGTERM or process exit asks it to stop,
 * then stops it. Build sets up logging and the data directory from the arguments before the host
 * exists, because the host constructor reads the data directory; Run routes all three signals to
 * one event.
 */
using System.Runtime.InteropServices;
using LanroLia.Common;
using LanroLia.Common.Configuration;
using LanroLia.Common.Log;
using LanroLia.Common.Storage;

namespace LanroLia.Core
{
    /// <summary>Starts the platform and runs it until Ctrl+C or SIGTERM.</summary>
    public class PlatformRunner
    {
        public const string LogDirParameter = "log-dir";

        /// <summary>
        ///     Configures logging (<c>--log-dir</c>; kept when already configured and not given), the data directory
        ///     (<c>--data-dir</c>), builds the platform from the arguments and runs <paramref name="configure" /> on it;
        ///     nothing is started.
        /// </summary>
        public static PlatformHost Build(string appName, string[] args, Action<IPlatformConfiguration> configure)
        {
            var parameters = new PlatformParameters(args);
            var logDirectory = parameters.GetValue(LogDirParameter);
            // Logging is configured when --log-dir is given or when nothing has configured it yet,
            // so a second Build without --log-dir keeps the earlier file.
            if (logDirectory != null || PlatformLogManager.LogFilePath == null)
            {
                PlatformLogManager.Configure(logDirectory);
            }

            // Without --data-dir this sets null, which clears any earlier value and brings back
            // the default.
            PlatformDirectories.DataDirectory = parameters.GetValue(PlatformDirectories.DataDirParameter);

            var host = new PlatformHost(appName, args);
            configure?.Invoke(host);
            return host;
        }

        /// <summary>Builds and starts the platform, waits for Ctrl+C or SIGTERM, then stops it.</summary>
        public void Run(string appName, string[] args, Action<IPlatformConfiguration> configure)
        {
            var host = Build(appName, args, configure);
            var log = PlatformLogManager.GetDefaultLogger("Platform");

            using var stopRequested = new ManualResetEventSlim(false);
            using var stopped = new ManualResetEventSlim(false);

            void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling keeps the process alive so that shutdown runs through host.Stop
                // below.
                e.Cancel = true;
                stopRequested.Set();
            }

            void OnProcessExit(object sender, EventArgs e)
            {
                stopRequested.Set();
                // Holds process exit for up to 30 seconds so the finally block can stop the host
                // and flush the log first.
                stopped.Wait(TimeSpan.FromSeconds(30));
            }

            Console.CancelKeyPress += OnCancelKeyPress;
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                // Cancelling the default SIGTERM handling lets the stop go through host.Stop in
                // the same way.
                context.Cancel = true;
                stopRequested.Set();
            });

            try
            {
                host.Start();
                stopRequested.Wait();
                log.Info($"Stopping {appName} ...");
                host.Stop();
                log.Info($"{appName} stopped");
            }
            finally
            {
                Console.CancelKeyPress -= OnCancelKeyPress;
                AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                // Set in finally so that a waiting ProcessExit handler is released even when Start
                // throws; by then Start has already stopped its components.
                stopped.Set();
                NLog.LogManager.Flush();
            }
        }
    }
}
