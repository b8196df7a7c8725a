using System.Diagnostics;

// The tests share the stand-ins, the ports of the REST providers and the platform's data directory.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MiveRel.vCenterPlugin.Tests
{
    /// <summary>The stand-ins of stubs/ (vCenter on 127.0.0.2:443, the appliance on localhost), started once per run.</summary>
    public static class StandIns
    {
        public const string VCenterIp = "127.0.0.2";
        public const string AdminUser = "administrator@vsphere.local";
        public const string AdminPassword = "VMware1!";
        public const string ReadOnlyUser = "readonly@vsphere.local";
        public const string ReadOnlyPassword = "ReadOnly1!";
        public const string ConsoleUser = "admin";
        public const string ConsolePassword = "MiveRel-Console-1";

        public static readonly string RepoRoot = FindRepoRoot();

        /// <summary>Started afresh, so that no state of an earlier run (extensions, datastores, sessions) is left.</summary>
        private static readonly Lazy<bool> Started = new(() =>
        {
            Run("stop");
            Run("");
            return true;
        });

        private static void Run(string argument)
        {
            var start = Process.Start(new ProcessStartInfo("bash", $"{Path.Combine(RepoRoot, "stubs", "start.sh")} {argument}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            var output = start.StandardOutput.ReadToEndAsync();
            var errors = start.StandardError.ReadToEnd();
            start.WaitForExit();
            if (start.ExitCode != 0)
                throw new InvalidOperationException($"stubs/start.sh {argument} failed: {output.Result}{errors}");
        }

        public static void EnsureStarted() => _ = Started.Value;

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "MiveRel.vCenterPlugin.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
        }
    }
}
