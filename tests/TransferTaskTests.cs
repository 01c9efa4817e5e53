/*
 * Tests the transfer task against the shared "servers" fixture, which serves byte arrays placed in
 * its Files map over HTTP and resolves local target paths. Each async test builds a TransferTask
 * over a source and target path, subscribes through Watch, calls StartAsync and then blocks on the
 * ended event, because the copy goes on after StartAsync returns. The tests check the order of
 * status changes, that dispatcher progress runs on the dispatcher's thread, pausing and
 * restarting, faulting with a logged exception, and the arithmetic of ProgressEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lib.Base;
using Lib.Tasks;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Lib.Transfer.Tests
{
    [Collection("servers")]
    public class TransferTaskTests
    {
        private readonly Servers _servers;

        public TransferTaskTests(Servers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// Subscribes before the task starts so no status change is missed. States keeps every
        /// reported status in order, ended fires on either final state so a faulted run does not
        /// make a test wait out its timeout, and progressed fires on the first progress report.
        /// </summary>
        private static (List<TaskState> states, ManualResetEventSlim ended, ManualResetEventSlim progressed) Watch(
            TransferTask task)
        {
            var states = new List<TaskState>();
            var ended = new ManualResetEventSlim();
            var progressed = new ManualResetEventSlim();
            task.StatusChanged += (s, e) =>
            {
                states.Add(e.NewStatus);
                if (e.NewStatus == TaskState.Finished || e.NewStatus == TaskState.Faulted) ended.Set();
            };
            task.Progress += (s, e) => progressed.Set();
            return (states, ended, progressed);
        }

        [Fact]
        public async Task StartRunsToFinishedAndReportsOnTheDispatcher()
        {
            var data = Servers.Bytes(3_000_000, 11);
            _servers.Files["/task.bin"] = data;
            var dispatcher = new Dispatcher();
            var dispatcherThread = 0;
            // Records the thread the dispatcher runs its work on, so every DispatcherProgress call
            // can be compared against it further down.
            dispatcher.Invoke(() => dispatcherThread = Environment.CurrentManagedThreadId);
            var task = new TransferTask(dispatcher,
                new TransferPath(_servers.HttpSource("/task.bin"), Servers.Target("/task/a.bin")), Servers.Log, 1);
            var (states, ended, _) = Watch(task);
            var progress = new List<ProgressEventArgs>();
            var dispatched = new List<(int thread, ProgressEventArgs e)>();
            task.Progress += (s, e) => progress.Add(e);
            task.DispatcherProgress += (s, e) => dispatched.Add((Environment.CurrentManagedThreadId, e));

            await task.StartAsync();

            // The 60-second bound turns a hung transfer into a failed assertion instead of a stuck
            // test run.
            Assert.True(ended.Wait(60000));
            Assert.Equal(new[] { TaskState.Running, TaskState.Finished }, states);
            Assert.Equal(100, progress[^1].Progress);
            Assert.True(progress[^1].Speed > 0);
            // The last report is at 100 percent, so no time remains.
            Assert.Equal(TimeSpan.Zero, progress[^1].LeftTime);
            Assert.All(dispatched, d => Assert.Equal(dispatcherThread, d.thread));
            Assert.Equal(data.Length, dispatched[^1].e.CurrSize);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/task/a.bin")));
        }

        [Fact]
        public async Task PausedTaskStartsAgainAndEndsIdentical()
        {
            var data = Servers.Bytes(4_000_000, 12);
            _servers.Files["/slow/task.bin"] = data;
            var task = new TransferTask(new Dispatcher(),
                new TransferPath(_servers.HttpSource("/slow/task.bin"), Servers.Target("/taskpause/a.bin")),
                Servers.Log, 2);
            var (states, ended, progressed) = Watch(task);

            await task.StartAsync();
            // Pausing only after a first progress report means the pause interrupts a copy already
            // under way, and the restart must still produce the same bytes.
            Assert.True(progressed.Wait(10000));
            await task.PauseAsync();
            Assert.Equal(TaskState.Paused, task.Status);
            await task.StartAsync();

            Assert.True(ended.Wait(60000));
            Assert.Equal(new[] { TaskState.Running, TaskState.Paused, TaskState.Running, TaskState.Finished }, states);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/taskpause/a.bin")));
        }

        [Fact]
        public async Task FailingSourceEndsFaultedWithTheExceptionKeptAndLogged()
        {
            var log = new ListLogger();
            var task = new TransferTask(new Dispatcher(),
                new TransferPath(_servers.HttpSource("/nothing.bin"), Servers.Target("/taskfault/a.bin")), log, 7);
            var (_, ended, _) = Watch(task);

            await task.StartAsync();

            Assert.True(ended.Wait(60000));
            Assert.Equal(TaskState.Faulted, task.Status);
            Assert.IsType<WebException>(task.Exception);
            // The last constructor argument shows up in the log prefix, here 7, and the logged
            // exception must be the same object the task keeps.
            Assert.Contains(log.Entries, e => e.exception == task.Exception && e.message.StartsWith("[TransferTask]_7"));
        }

        [Fact]
        public void ProgressEventGivesPercentSpeedAndTimeLeft()
        {
            // A report with a total of zero counts as complete, 100 percent.
            Assert.Equal(100, new ProgressEvent().DownLoaderProgress(0, 0).Progress);
            var events = new ProgressEvent();
            events.DownLoaderProgress(256, 2048);
            Thread.Sleep(200);

            var p = events.DownLoaderProgress(512, 2048);

            // 512 of 2048 bytes is 25 percent.
            Assert.Equal(25, p.Progress);
            // 256 bytes since the first report, in 0.2 seconds or more.
            Assert.InRange(p.Speed, 1, 256 / 0.2);
            // 2048 minus 512 leaves 1536 bytes, and dividing by the measured speed in bytes per
            // second gives the seconds left, compared to three decimal places.
            Assert.Equal(1536 / p.Speed, p.LeftTime.TotalSeconds, 3);
        }

        /// <summary>
        /// Captures every log call as its formatted message and exception, in a concurrent queue so
        /// entries can be added from any thread.
        /// </summary>
        private sealed class ListLogger : ILogger
        {
            public ConcurrentQueue<(string message, Exception exception)> Entries { get; } =
                new ConcurrentQueue<(string message, Exception exception)>();

            public IDisposable BeginScope<TState>(TState state) where TState : notnull
            {
                // Scopes are not tracked, so no disposable is returned.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter)
            {
                Entries.Enqueue((formatter(state, exception), exception));
            }
        }
    }
}
