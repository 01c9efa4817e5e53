using System;
using System.Diagnostics;

namespace Lib.Base
{
    /// <summary>
    ///     Runs at most one posted action per interval and holds back the newest of the others;
    ///     Dispose runs the held one, so the last post always arrives.
    /// </summary>
    public class RateAction : IDisposable
    {
        private readonly long _milliseconds;
        private readonly object _lock = new object();
        private readonly Stopwatch _lastRun = new Stopwatch();
        private Action _held;

        public RateAction(int milliseconds)
        {
            _milliseconds = milliseconds;
        }

        public void Post(Action action)
        {
            lock (_lock)
            {
                if (_lastRun.IsRunning && _lastRun.ElapsedMilliseconds < _milliseconds)
                {
                    _held = action;
                    return;
                }

                _held = null;
                _lastRun.Restart();
            }

            // Run outside the lock: the action may wait on another thread that runs the held one.
            action();
        }

        protected void RunHeld()
        {
            Action action;
            lock (_lock)
            {
                action = _held;
                _held = null;
            }

            action?.Invoke();
        }

        public void Dispose()
        {
            RunHeld();
        }
    }

    /// <summary>
    ///     Runs a received action at most once per n seconds and keeps only the newest of the
    ///     others, until Invoke runs it.
    /// </summary>
    public class RepeatFilterActionInvoker : RateAction
    {
        public RepeatFilterActionInvoker(int seconds) : base(seconds * 1000)
        {
        }

        public void ReceiveAction(Action action)
        {
            Post(action);
        }

        public void Invoke()
        {
            RunHeld();
        }
    }
}
