using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Lib.Base
{
    /// <summary>
    ///     Runs actions on its own thread, one at a time, in the order they are invoked.
    /// </summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public Dispatcher()
        {
            _thread = new Thread(() =>
            {
                foreach (var action in _queue.GetConsumingEnumerable()) action();
            }) { IsBackground = true, Name = nameof(Dispatcher) };
            _thread.Start();
        }

        /// <summary>
        ///     Runs the action on the dispatcher's thread and waits for it; called from that thread,
        ///     it runs the action at once, so a dispatched action can invoke again.
        /// </summary>
        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == _thread)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
