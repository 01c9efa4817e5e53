using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Tasks
{
    public static class RetryTask
    {
        private const int Tries = 3;
        private const int WaitMilliseconds = 500;

        /// <summary>
        ///     Runs the operation again after a failure, a few times with a short wait, and rethrows
        ///     the last failure. Once the token is cancelled, it ends with TaskCanceledException.
        /// </summary>
        public static async Task RetryAsync(Func<Task> operation, CancellationToken token,
            Action<string, Exception> log)
        {
            for (var tryNumber = 1;; tryNumber++)
            {
                try
                {
                    await operation();
                    return;
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) throw new TaskCanceledException("Cancelled.", ex);
                    log($"Try {tryNumber} of {Tries} failed.", ex);
                    if (tryNumber == Tries) throw;
                }

                await Task.Delay(WaitMilliseconds, token);
            }
        }
    }
}
