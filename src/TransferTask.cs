/*
 * Wraps a RawTransfer in the TaskBase lifecycle. The Starting and Pausing handlers start or pause
 * the copy on a worker thread, and the copy's Finished and Faulted events are forwarded through
 * the dispatcher to FinishAsync and FaultAsync. Each raw progress report becomes percentage, speed
 * and time-left figures. Those figures are raised at once on Progress and also passed to a
 * repeat-filtering invoker before going out on DispatcherProgress through the dispatcher.
 */
using System;
using System.Threading.Tasks;
using Lib.Base;
using Lib.Tasks;
using Microsoft.Extensions.Logging;

namespace Lib.Transfer
{
    public class TransferTask : TaskBase, IProgress
    {
        private readonly ILogger _log;
        private readonly int _logId;
        private readonly RawTransfer _rawTransfer;
        private readonly Dispatcher _dispatcher;

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ProgressEventArgs> DispatcherProgress;

        protected virtual void OnProgress(ProgressEventArgs e)
        {
            Progress?.Invoke(this, e);
            OnDispatcherProgress(e);
        }

        private readonly RepeatFilterActionInvoker _progressInvoker = new RepeatFilterActionInvoker(1);

        public TransferTask(Dispatcher dispatcher, TransferPath path, ILogger logger, int logId)
        {
            _log = logger;
            _logId = logId;
            _dispatcher = dispatcher;
            TransferPath = path;
            _rawTransfer = new RawTransfer(TransferPath, logger, logId);
            _rawTransfer.Faulted += RawTransferFaulted;
            _rawTransfer.Progress += RawTransferProgress;
            _rawTransfer.Finished += RawTransferFinished;

            Starting += TransferTask_Starting;
            Pausing += TransferTask_Pausing;
            StatusChanged += TransferTask_StatusChanged;
        }

        private void TransferTask_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            _progressInvoker.Invoke();
        }

        private Task TransferTask_Starting(TaskBase sender, StaringEventArgs e)
        {
            // Start returns right after launching the background copy, so this task completes
            // before the copy ends; completion arrives later through RawTransferFinished.
            return Task.Run(() => { _rawTransfer.Start(); });
        }

        public TransferPath TransferPath { get; }

        private Task TransferTask_Pausing(TaskBase sender, CmdEventArgs e)
        {
            // Pause blocks until the copy has stopped, so running it inside Task.Run keeps the
            // caller's thread free while the returned task completes only once the copy is
            // stopped.
            return Task.Run(() => { _rawTransfer.Pause(); });
        }

        private readonly ProgressEvent _progressEvent = new ProgressEvent();

        private void RawTransferFinished(object sender, EventArgs e)
        {
            _dispatcher.Invoke(async () => { await FinishAsync(); });
        }

        private void RawTransferProgress(object sender, TwoSizesEventArgs e)
        {
            // Called on whatever thread raises RawTransfer.Progress; ProgressEvent serializes its
            // counter updates with its own lock.
            var p = _progressEvent.DownLoaderProgress(e.CurrSize, e.TotalSize);
            OnProgress(p);
        }

        private void RawTransferFaulted(object sender, FaultedEventArgs e)
        {
            _dispatcher.Invoke(async () => { await FaultAsync(e.Exception); });
        }

        protected virtual void OnDispatcherProgress(ProgressEventArgs e)
        {
            _progressInvoker.ReceiveAction(() =>
            {
                _dispatcher.Invoke(() => { DispatcherProgress?.Invoke(this, e); });
            });
        }

        protected override void Log(string msg, Exception ex = null)
        {
            // Plain messages are logged at information level and messages with an exception at
            // error level, both prefixed with this task's log id.
            if (ex == null)
                _log.LogInformation($@"[TransferTask]_{_logId} {msg}", ex);
            else
                _log.LogError(ex, $@"[TransferTask]_{_logId} {msg}");
        }
    }
}
