using System.Diagnostics;
using LanroLia.Common.Log;
using NLog;

namespace LanroLia.Utils.Linux
{
    /// <summary>Filters a message (e.g. hides a secret) before it is logged.</summary>
    public interface ILogFilter
    {
        string filterMessage(string logMessage);
    }

    /// <summary>Runs bash commands.</summary>
    public static class BashHelper
    {
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("Bash");

        /// <summary>
        ///     Runs the command with bash and returns its output; logs the command and its output. A non-zero exit
        ///     code throws, unless <paramref name="silentError" /> is set (then it is logged and the output returned).
        /// </summary>
        public static string ExecuteBashCommand(this string command, ILogger logger = null, bool silentError = false)
        {
            return ExecuteBashCommand(command, logger, null, silentError);
        }

        /// <summary>Same as <see cref="ExecuteBashCommand(string, ILogger, bool)" />, each logged text passed through <paramref name="filter" />.</summary>
        public static string ExecuteBashCommand(this string command, ILogger logger, ILogFilter filter, bool silentError = false)
        {
            logger ??= Log;
            string Filter(string text) => filter == null || text == null ? text : filter.filterMessage(text);

            logger.Debug($"Executing bash command '{Filter(command)}'");
            var (exitCode, output, error) = Run(command);
            if (!string.IsNullOrEmpty(output))
            {
                logger.Debug($"Command output: {Filter(output).TrimEnd()}");
            }

            if (exitCode != 0)
            {
                var message = $"Command '{Filter(command)}' failed with exit code {exitCode}. {Filter(error)?.Trim()}";
                if (!silentError)
                {
                    logger.Error(message);
                    throw new Exception(message);
                }

                logger.Warn(message);
            }

            return output;
        }

        /// <summary>Runs the command with bash and returns what it wrote to the standard output.</summary>
        public static string ExecuteBashCommandWithRedirectOutput(string command)
        {
            var (exitCode, output, error) = Run(command);
            if (exitCode != 0)
            {
                Log.Warn($"Command '{command}' exited with code {exitCode}. {error?.Trim()}");
            }

            return output;
        }

        private static (int ExitCode, string Output, string Error) Run(string command)
        {
            var startInfo = new ProcessStartInfo("/bin/bash")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);

            using var process = Process.Start(startInfo) ?? throw new Exception($"Failed to start bash for '{command}'");
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return (process.ExitCode, output, error.Result);
        }
    }
}
