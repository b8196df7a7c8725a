/*
 * Exercises the platform layer beneath the plugin: tasks run through ITaskService and read back
 * through PlatformTaskService, error codes mapped to HTTP statuses, and a vCenter registration
 * saved to storage and read by a freshly built platform. Each test instance gets its own temporary
 * data directory, passed to every platform it builds through the data-dir argument. Platforms
 * built within one test therefore share storage, but tests do not share it with each other.
 * Dispose puts the static PlatformDirectories.DataDirectory back and deletes the directory.
 */
using LanroLia.Common.Command;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DTO;
using LanroLia.Common.InterfaceProvider.Rest;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using LanroLia.Core;
using LanroLia.DTO;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.DTO;
using Xunit;
using ITaskService = LanroLia.Common.Task.ITaskService;

namespace MiveRel.vCenterPlugin.Tests.Rules
{
    /// <summary>The LanroLia platform: tasks as the tasks routes show them, error codes, the persisted registration.</summary>
    public sealed class PlatformRulesTests : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits with no dashes, so each test instance has its own
        /// directory name.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "rules-platform-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before any platform is built, so Dispose can restore the static value for later
        /// tests.
        /// </summary>
        private readonly string _previousDataDir = PlatformDirectories.DataDirectory;

        public void Dispose()
        {
            PlatformDirectories.DataDirectory = _previousDataDir;
            // The directory exists only if something was written. The recursive delete also
            // removes the storage subfolders.
            if (Directory.Exists(_dataDir))
                Directory.Delete(_dataDir, true);
        }

        /// <summary>
        /// The empty configuration callback leaves Build's defaults. Each call yields a separate
        /// host over the same data directory, which is how the registration test reads back after a
        /// restart.
        /// </summary>
        private PlatformHost NewPlatform() => PlatformRunner.Build("rules", new[] { "--data-dir=" + _dataDir }, cfg => { });

        /// <summary>
        /// Polls GetTask every 10 ms until done accepts the model or 10 seconds pass. It then
        /// returns the last model read without failing, so a timeout shows up as a mismatch in the
        /// caller's asserts.
        /// </summary>
        private static TaskModel WaitFor(IPlatformTaskService tasks, string id, Func<TaskModel, bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            TaskModel model;
            // The assignment inside the condition makes the returned model the one the last check
            // saw.
            while (!done(model = tasks.GetTask(id)) && DateTime.UtcNow < until)
                Thread.Sleep(10);
            return model;
        }

        [Theory]
        [InlineData("complete", "Completed", 100, null)]
        [InlineData("failed", "Failed", 0, "no licence")]
        [InlineData("throws", "Failed", 0, "boom")]
        public void Task_ends_in_the_state_of_its_work_result(string outcome, string state, int progress, string message)
        {
            var platform = NewPlatform();
            var tasks = new PlatformTaskService(platform);
            // The lambda's outcome picks the case: a complete response with a successful result, a
            // complete response carrying a failed result, or a thrown exception. The trailing
            // false is the cancellable flag.
            var task = platform.Services.GetService<ITaskService>().ExecuteTask(ctx => outcome switch
            {
                "complete" => CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete("done")),
                "failed" => CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed("no licence", "bundle-url")),
                _ => throw new InvalidOperationException("boom"),
            }, "job", "a job", false);

            var model = WaitFor(tasks, task.Id, m => m.State != "Running");

            // A failed result and a thrown exception both end as Failed at progress 0; only the
            // complete case reaches 100.
            Assert.Equal((task.Id, "job", state, progress), (model.Id, model.Name, model.State, model.Progress));
            Assert.NotNull(model.EndTime);
            // For the thrown case the exception text becomes the result message; for the failed
            // case it is the first argument given to Failed.
            Assert.Equal(message, model.Result.Message);
            // Result is checked only for the two cases that return a response. A failed result
            // carries Failed's second argument there.
            if (outcome != "throws")
                Assert.Equal(outcome == "complete" ? "done" : "bundle-url", model.Result.Result);
            // Unknown ids give null from both GetTask and CancelTask rather than an error.
            Assert.Null(tasks.GetTask("no-such-task"));
            Assert.Null(tasks.CancelTask("no-such-task"));
        }

        [Theory]
        [InlineData(true, "Canceled", 30)]
        [InlineData(false, "Completed", 100)]
        public void Running_task_shows_progress_and_cancel_ends_only_a_cancellable_one(bool cancellable, string end, int endProgress)
        {
            var platform = NewPlatform();
            var tasks = new PlatformTaskService(platform);
            using var release = new ManualResetEventSlim();
            var task = platform.Services.GetService<ITaskService>().ExecuteTask(ctx =>
            {
                // The expected 30 comes from the operation weights. Prepare contributes its full
                // 20. Copy, reported at 10 and then 10 more out of 100, contributes 20% of its 50,
                // which is 10.
                var monitor = new CommandProgressMonitor("job", ctx);
                monitor.StartOperation("prepare", "Preparing", 20).Report(100);
                monitor.StartOperation("copy", "Copying", 50).Report(10).ReportIncremental(10);
                // The work blocks until cancellation or release, with a 10 second cap so a stuck
                // task still ends.
                WaitHandle.WaitAny(new[] { ctx.CancelToken.WaitHandle, release.WaitHandle }, 10000);
                // A cancellable task whose cancel was requested throws here, and ends Canceled at
                // its last progress of 30; otherwise it completes.
                ctx.CancelToken.ThrowIfCancellationRequested();
                return CommandResponse.CreateCompleteResponse(DtoOperationResult.Complete(null));
            }, "job", "a job", cancellable);

            // Waiting for progress 30 ensures both operations have reported before the running
            // model is checked.
            var running = WaitFor(tasks, task.Id, m => m.Progress == 30);
            Assert.Equal(("Running", 30, "Copying", cancellable), (running.State, running.Progress, running.Operation, running.Cancellable));

            // Cancel is requested before release, so a cancellable task finds its token set when
            // it wakes. A non-cancellable one must still end Completed at 100.
            tasks.CancelTask(task.Id);
            release.Set();
            var ended = WaitFor(tasks, task.Id, m => m.State != "Running");
            Assert.Equal((end, endProgress), (ended.State, ended.Progress));
        }

        [Theory]
        [InlineData(ErrorModel.ErrorCodeEnum.OK, 200)]
        [InlineData(ErrorModel.ErrorCodeEnum.INVALID_PARAMETER, 400)]
        [InlineData(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, 401)]
        [InlineData(ErrorModel.ErrorCodeEnum.NotLicensed, 403)]
        [InlineData(ErrorModel.ErrorCodeEnum.NoPlugin, 404)]
        [InlineData(ErrorModel.ErrorCodeEnum.PluginAlreadyRegistered, 409)]
        [InlineData(ErrorModel.ErrorCodeEnum.OperationFailed, 500)]
        [InlineData(ErrorModel.ErrorCodeEnum.VCenter_InstallationNotSupported, 501)]
        [InlineData(ErrorModel.ErrorCodeEnum.Busy, 503)]
        public void Error_code_maps_to_http_status(ErrorModel.ErrorCodeEnum code, int status) =>
            Assert.Equal(status, ErrorCodeMapper.ToHttpStatusCode(code));

        /// <summary>
        /// With VCenterPreferFqdn false the configuration's Host is the saved IP; with true it is
        /// the saved FQDN.
        /// </summary>
        [Theory]
        [InlineData(false, "127.0.0.2")]
        [InlineData(true, "vcenter.test.local")]
        public void Saved_registration_is_read_back_by_a_new_platform_without_the_password_in_clear(bool preferFqdn, string host)
        {
            var saved = new DtoPluginRegistrationInfo
            {
                VCenterIP = "127.0.0.2", VCenterFQDN = "vcenter.test.local", VCenterPreferFqdn = preferFqdn,
                VCenterGUID = "4c7e5d2a-9b31-4f6e-8a0d-2e5f7c1b9a63", VCenterThumbprint = "AA:BB:CC",
                VCenterLogin = "administrator@vsphere.local", VCenterPassword = "Secret-Pa55!",
            };
            // Saving goes through one platform's storage. The next line builds another platform
            // over the same data directory, so the read must come from disk.
            Assert.True(VCenterRegistrationRepository.Save(saved, NewPlatform().Services.GetService<IPersistService>().Storage));

            var restarted = NewPlatform();
            var config = new VCenterConfigurationProvider(restarted).GetConfiguration();
            // The password must come back equal to the original, so storage keeps it recoverable
            // even though it is not written in clear.
            Assert.Equal((host, "4c7e5d2a-9b31-4f6e-8a0d-2e5f7c1b9a63", "AA:BB:CC", "administrator@vsphere.local", "Secret-Pa55!"),
                (config.Host, config.GUID, config.CertThumbprint, config.Authentication.User, config.Authentication.Pwd));
            // Exactly one JSON file may exist under storage, and it must sit in a folder named
            // after DtoNamedParameter.
            var stored = Directory.GetFiles(Path.Combine(_dataDir, "storage"), "*.json", SearchOption.AllDirectories);
            Assert.Equal(nameof(DtoNamedParameter), Path.GetFileName(Path.GetDirectoryName(Assert.Single(stored))));
            // The stored text must not contain the password.
            Assert.DoesNotContain("Secret-Pa55!", File.ReadAllText(stored[0]));

            // Removal is checked through yet another platform. A configuration whose Host is null
            // shows that the removal reached storage, not just memory.
            Assert.True(new VCenterConfigurationProvider(restarted).RemoveConfiguration());
            Assert.Null(new VCenterConfigurationProvider(NewPlatform()).GetConfiguration().Host);
        }
    }
}
