using System;
using System.Threading.Tasks;

namespace Lib.Tasks
{
    public enum TaskState
    {
        Waiting,
        Running,
        Paused,
        Finished,
        Faulted
    }

    public class StaringEventArgs : EventArgs
    {
    }

    public class CmdEventArgs : EventArgs
    {
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(TaskState oldStatus, TaskState newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public TaskState OldStatus { get; }
        public TaskState NewStatus { get; }
    }

    public abstract class TaskBase
    {
        public event Func<TaskBase, StaringEventArgs, Task> Starting;
        public event Func<TaskBase, CmdEventArgs, Task> Pausing;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public TaskState Status { get; private set; }

        /// <summary>
        ///     The exception of the last fault.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        ///     Starts a new or paused task, or runs a finished or faulted one again.
        /// </summary>
        public async Task StartAsync()
        {
            if (Status == TaskState.Running) return;
            SetStatus(TaskState.Running);
            await RaiseAsync(Starting, new StaringEventArgs());
        }

        public async Task PauseAsync()
        {
            if (Status != TaskState.Running) return;
            // Paused before the handlers run, so a finish that comes while they stop the work wins.
            SetStatus(TaskState.Paused);
            await RaiseAsync(Pausing, new CmdEventArgs());
        }

        protected Task FinishAsync()
        {
            SetStatus(TaskState.Finished);
            return Task.CompletedTask;
        }

        protected Task FaultAsync(Exception exception)
        {
            Exception = exception;
            Log("Faulted.", exception);
            SetStatus(TaskState.Faulted);
            return Task.CompletedTask;
        }

        protected abstract void Log(string msg, Exception ex = null);

        // Awaits every handler, one after the other.
        private async Task RaiseAsync<T>(Func<TaskBase, T, Task> handlers, T args)
        {
            if (handlers == null) return;
            foreach (Func<TaskBase, T, Task> handler in handlers.GetInvocationList()) await handler(this, args);
        }

        private void SetStatus(TaskState status)
        {
            var old = Status;
            if (old == status) return;
            Status = status;
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(old, status));
        }
    }
}
