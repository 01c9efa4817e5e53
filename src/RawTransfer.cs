/*
 * Runs one source-to-target copy on a background task with retry, resume and cancellation. Start
 * creates a token source and launches Transfer. Each attempt opens a ReaderWriter, which takes its
 * start offset from the writer, copies in reader-sized chunks and posts progress through a
 * RateAction. Success raises Finished, a TaskCanceledException ends quietly, and other errors
 * raise Faulted. Pause cancels the token and blocks until the task ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lib.Base;
using Lib.Tasks;
using Microsoft.Extensions.Logging;

namespace Lib.Transfer
{
    public sealed class RawTransfer : IDisposable
    {
        private readonly ILogger _log;
        private readonly string _logPrefix;
        private Task _task;
        /// <summary>
        /// Replaced on each Start; Pause and Dispose act on the most recent one.
        /// </summary>
        private CancellationTokenSource _csc;

        public event EventHandler<TwoSizesEventArgs> Progress;
        public event EventHandler Finished;
        public event EventHandler<FaultedEventArgs> Faulted;

        public TransferPath TransferPath { get; }

        public RawTransfer(TransferPath transferPath, ILogger logger, int logId)
        {
            TransferPath = transferPath;
            _log = logger;
            _logPrefix = $"[RT]_{logId} ";
        }

        public void Pause()
        {
            // Cancel first, then wait, so Pause returns only after the running copy has stopped
            // and its streams are disposed. WaitAny does not throw, so a task cancelled before it
            // began ends the pause quietly as well.
            _csc?.Cancel();
            if (_task != null) Task.WaitAny(_task);
        }

        public void Start()
        {
            _csc = new CancellationTokenSource();
            // Starting again after Pause makes a fresh token source, and the new run takes its
            // start offset from the writer again.
            _task = Transfer(_csc.Token);
        }

        public Task Transfer(CancellationToken token)
        {
            _log.LogInformation(_logPrefix + "Download, start.");

            // The token is also passed to Task.Run, so a token cancelled before the task begins
            // leaves it cancelled without running the body, and neither Finished nor Faulted is
            // raised.
            return Task.Run(async () =>
            {
                try
                {
                    // The operation is handed over, so each retry runs the copy again and resumes
                    // from the target's size.
                    await RetryTask.RetryAsync(() => DoTransfer(token), token,
                        (str, ex) => { _log.LogInformation(str, ex); });

                    _log.LogInformation(_logPrefix + "Finished start.");
                    OnFinished();
                    _log.LogInformation(_logPrefix + "Finished end.");
                }
                catch (TaskCanceledException)
                {
                    // 不作为Faulted情况进行处理,直接当做执行成功
                    _log.LogInformation(_logPrefix + "Download, TaskCanceledException");
                }
                catch (Exception ex)
                {
                    // Any non-cancellation exception that escapes the retry call lands here; it is
                    // logged and handed to Faulted listeners instead of being rethrown, so the
                    // task itself completes normally.
                    _log.LogError(ex, _logPrefix + "Download, failed.");
                    OnFaulted(new FaultedEventArgs(ex));
                }
            }, token);
        }

        private async Task DoTransfer(CancellationToken token)
        {
            _log.LogInformation(_logPrefix + "Download task start.");

            // Both streams and both providers are disposed on every exit from this block,
            // including cancellation and errors, so each retry opens new connections.
            using (var rw = new ReaderWriter(TransferPath.SourcePath.GetGetReadSteam(),
                TransferPath.TargetPath.GetGetWriteSteam()))
            using (var ra = new RateAction(500))
            {
                rw.OpenSteam();
                _log.LogInformation(_logPrefix + "OpenSteam ok.");

                if (rw.IsFinished)
                {
                    _log.LogInformation(_logPrefix + "rw.IsInitPositionEqualsTotalSize, return.");
                    // TotalSize stays 0 when done; the target's size is both what is done and the
                    // total (100%).
                    ra.Post(() => OnProgress(new TwoSizesEventArgs(rw.InitPosition, rw.InitPosition)));
                    return;
                }

                // The running position starts at the resume offset so progress counts bytes
                // already in the target; for example, resuming at 4096 with 8192-byte reads
                // reports 12288 after the first full chunk.
                var readerWriterP = rw.InitPosition;
                var buffer = new byte[rw.ReadBuffSize];
                // A read of 0 marks the end of the source, and the token lets cancellation
                // interrupt a pending read or write.
                var readCount = await rw.ReadStream.ReadAsync(buffer, 0, rw.ReadBuffSize, token);
                while (readCount > 0)
                {
                    await rw.WriteStream.WriteAsync(buffer, 0, readCount, token);

                    readerWriterP += readCount;
                    // Copied into a local so the posted lambda keeps this chunk's position even if
                    // it runs after the loop has moved on.
                    var r = readerWriterP;
                    ra.Post(() => OnProgress(new TwoSizesEventArgs(r, rw.TotalSize)));
                    readCount = await rw.ReadStream.ReadAsync(buffer, 0, rw.ReadBuffSize, token);
                }
            }
        }

        private void OnProgress(TwoSizesEventArgs e)
        {
            Progress?.Invoke(this, e);
        }

        private void OnFaulted(FaultedEventArgs e)
        {
            Faulted?.Invoke(this, e);
        }

        private void OnFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _csc?.Dispose();
        }
    }
}
