/*
 * Runs background tasks with progress and cancellation. TaskService starts each piece of work on
 * the thread pool under a new PlatformTask, keyed by a GUID in a concurrent dictionary that also
 * keeps finished tasks. The work receives the task as its IExecutionContext, reads its cancel
 * token, and sets progress directly or through CommandProgressMonitor, which scales nested
 * operations into a single 0–100 figure. When the work returns or throws, the task records the
 * CommandResponse as Completed, Failed or Canceled. Readers get copies of the DTO taken under its
 * lock.
 */
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using LanroLia.Common.Command;
using LanroLia.Common.DTO;
using LanroLia.Common.Progress;

namespace LanroLia.Common.DTO
{
    /// <summary>The outcome of an operation run as a task.</summary>
    [DataContract]
    public class DtoOperationResult
    {
        public const string StatusComplete = "Complete";
        public const string StatusFailed = "Failed";
        public const string StatusCanceled = "Canceled";

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "result")]
        public object Result { get; set; }

        public static DtoOperationResult Complete(object result) =>
            new() { Status = StatusComplete, Result = result };

        public static DtoOperationResult Failed(string message, object result = null) =>
            new() { Status = StatusFailed, Message = message, Result = result };
    }

    /// <summary>The state of a task.</summary>
    public class DtoTask
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string State { get; set; }
        public int Progress { get; set; }
        public string Operation { get; set; }
        public bool Cancellable { get; set; }
        public string TimeRemained { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DtoOperationResult Result { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so Result is the same DtoOperationResult object as
        /// in the original.
        /// </summary>
        public DtoTask Copy() => (DtoTask)MemberwiseClone();
    }
}

namespace LanroLia.Common.Progress
{
    /// <summary>Receives the progress of an operation, in percent.</summary>
    public interface IOperationProgress
    {
        IOperationProgress StartOperation(string name, string description, int weight);
        IOperationProgress Report(int percent);
        IOperationProgress ReportIncremental(uint percent);
        void Completed(string message = null);
        void Failed(string message = null);
    }
}

namespace LanroLia.Common.Task
{
    public enum TaskState
    {
        Running,
        Completed,
        Failed,
        Canceled,
    }

    /// <summary>What the work of a task gets: its cancellation and its progress.</summary>
    public interface IExecutionContext
    {
        CancellationToken CancelToken { get; }
        void SetProgress(int percent, string operation = null);
    }

    /// <summary>A task started by <see cref="ITaskService.ExecuteTask"/>.</summary>
    public interface IPlatformTask
    {
        string Id { get; }
        void UpdateTimeRemained(string timeRemained);
        DtoTask GetDto();
        bool Cancel();
    }

    /// <summary>Runs work in the background and keeps the state of running and finished tasks.</summary>
    public interface ITaskService
    {
        IPlatformTask ExecuteTask(Func<IExecutionContext, CommandResponse> work, string name, string description, bool cancellable);
        IPlatformTask GetTask(string taskId);
    }

    public class TaskService : ITaskService
    {
        private readonly ConcurrentDictionary<string, PlatformTask> _tasks = new();

        public IPlatformTask ExecuteTask(Func<IExecutionContext, CommandResponse> work, string name, string description, bool cancellable)
        {
            var task = new PlatformTask(name, description, cancellable);
            // The task is stored before Start, so its id can be looked up as soon as ExecuteTask
            // returns. Nothing in TaskService removes entries.
            _tasks[task.Id] = task;
            task.Start(work);
            return task;
        }

        public IPlatformTask GetTask(string taskId) =>
            taskId != null && _tasks.TryGetValue(taskId, out var task) ? task : null;

        private sealed class PlatformTask : IPlatformTask, IExecutionContext
        {
            private static readonly NLog.ILogger Log = NLog.LogManager.GetLogger("Tasks");
            private readonly CancellationTokenSource _cancel = new();
            private readonly DtoTask _dto;

            public PlatformTask(string name, string description, bool cancellable)
            {
                _dto = new DtoTask
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Description = description,
                    Cancellable = cancellable,
                    State = TaskState.Running.ToString(),
                    StartTime = DateTime.UtcNow,
                };
            }

            public string Id => _dto.Id;
            public CancellationToken CancelToken => _cancel.Token;

            public void Start(Func<IExecutionContext, CommandResponse> work)
            {
                // The work runs on the thread pool, and ExecuteTask returns while it is still
                // running.
                System.Threading.Tasks.Task.Run(() =>
                {
                    CommandResponse response;
                    try
                    {
                        response = work(this);
                    }
                    catch (OperationCanceledException)
                    {
                        response = CommandResponse.CreateCanceledOperationResponse(null, "Canceled");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Task '{_dto.Name}' failed. Error ('{e.Message}')");
                        // A failure becomes a complete response that carries a Failed result, and
                        // Finish turns that into TaskState.Failed.
                        response = CommandResponse.CreateCompleteResponse(DtoOperationResult.Failed(e.Message));
                    }
                    Finish(response);
                });
            }

            private void Finish(CommandResponse response)
            {
                lock (_dto)
                {
                    _dto.Result = response?.Result;
                    // Canceled wins over the result status. A null response, or one without a
                    // Failed result, ends as Completed. For example,
                    // DtoOperationResult.Failed("x") gives Failed, with Progress left at its last
                    // reported value.
                    _dto.State = (response?.IsCanceled == true
                        ? TaskState.Canceled
                        : response?.Result?.Status == DtoOperationResult.StatusFailed ? TaskState.Failed : TaskState.Completed).ToString();
                    if (_dto.State == TaskState.Completed.ToString())
                        _dto.Progress = 100;
                    // EndTime is set under the same lock as the state. UpdateTimeRemained and
                    // Cancel check EndTime to know the task is over.
                    _dto.TimeRemained = null;
                    _dto.EndTime = DateTime.UtcNow;
                }
            }

            public void SetProgress(int percent, string operation = null)
            {
                lock (_dto)
                {
                    // Out-of-range values are clamped: 150 gives 100 and -5 gives 0. A null
                    // operation keeps the previous one.
                    _dto.Progress = Math.Clamp(percent, 0, 100);
                    _dto.Operation = operation ?? _dto.Operation;
                }
            }

            public void UpdateTimeRemained(string timeRemained)
            {
                lock (_dto)
                    _dto.TimeRemained = _dto.EndTime == null ? timeRemained : null;
            }

            public DtoTask GetDto()
            {
                lock (_dto)
                    return _dto.Copy();
            }

            public bool Cancel()
            {
                // True only means cancellation was signalled. The work must observe CancelToken
                // for the task to end as Canceled.
                if (!_dto.Cancellable || _dto.EndTime != null)
                    return false;
                _cancel.Cancel();
                return true;
            }
        }
    }
}

namespace LanroLia.Common.Command
{
    using LanroLia.Common.Task;

    /// <summary>What the work of a task answers.</summary>
    public class CommandResponse
    {
        public DtoOperationResult Result { get; private set; }
        public bool IsCanceled { get; private set; }

        public static CommandResponse CreateCompleteResponse(DtoOperationResult result) =>
            new() { Result = result };

        public static CommandResponse CreateCanceledOperationResponse(object result, string message) =>
            new() { IsCanceled = true, Result = new DtoOperationResult { Status = DtoOperationResult.StatusCanceled, Message = message, Result = result } };
    }

    /// <summary>Feeds the progress of the operations of a command into its task.</summary>
    public class CommandProgressMonitor : IOperationProgress
    {
        private static readonly NLog.ILogger Log = NLog.LogManager.GetLogger("Progress");
        private readonly string _name;
        private readonly IExecutionContext _context;
        private readonly CommandProgressMonitor _parent;
        private readonly int _start;
        private readonly int _weight;
        private int _done;
        private int _reported;

        /// <summary>
        /// The public constructor always covers the whole 0–100 range. A parent that is not a
        /// CommandProgressMonitor is ignored.
        /// </summary>
        public CommandProgressMonitor(string name, IExecutionContext context, IOperationProgress parent = null)
            : this(name, context, parent as CommandProgressMonitor, 0, 100)
        {
        }

        private CommandProgressMonitor(string name, IExecutionContext context, CommandProgressMonitor parent, int start, int weight)
        {
            _name = name;
            _context = context;
            _parent = parent;
            _start = start;
            _weight = weight;
        }

        /// <summary>
        /// Maps a local percent into this monitor's slice of its parent, then on up the chain. For
        /// example, a child with start 20 and weight 50 turns 50% into 20+50*50/100=45 in a
        /// top-level parent, which keeps it at 45.
        /// </summary>
        private int Absolute(int percent)
        {
            var local = _start + _weight * Math.Clamp(percent, 0, 100) / 100;
            return _parent?.Absolute(local) ?? local;
        }

        public IOperationProgress StartOperation(string name, string description, int weight)
        {
            Log.Info($"[{_name}] {name}: {description}");
            // Each child takes the next slice after those already handed out, with its weight cut
            // to what is left. For example, weights 60 and then 60 give slices 0–60 and 60–100,
            // and a third child gets start 100 and weight 0.
            var child = new CommandProgressMonitor(description ?? name, _context, this, _done, Math.Min(weight, 100 - _done));
            _done = Math.Min(100, _done + weight);
            return child;
        }

        public IOperationProgress Report(int percent)
        {
            // The clamped local value is kept for ReportIncremental, and the context receives the
            // absolute figure with this monitor's name as the operation.
            _reported = Math.Clamp(percent, 0, 100);
            _context?.SetProgress(Absolute(percent), _name);
            return this;
        }

        /// <summary>
        /// This adds to the last reported local value: Report(30) then ReportIncremental(20)
        /// reports 50, while 30 then 90 stops at 100.
        /// </summary>
        public IOperationProgress ReportIncremental(uint percent) => Report(_reported + (int)percent);

        public void Completed(string message = null)
        {
            Log.Info($"[{_name}] completed {message}");
            // Completion sets the absolute end of this monitor's slice, which is 100 overall only
            // for a top-level monitor.
            _context?.SetProgress(Absolute(100), message ?? _name);
        }

        public void Failed(string message = null)
        {
            Log.Warn($"[{_name}] failed {message}");
            // Failure reports the start of this monitor's slice, which can lower the task's
            // progress. The task's state is unaffected, because only Finish sets it.
            _context?.SetProgress(Absolute(0), message ?? _name);
        }
    }
}
