/*
 * Turns raw byte counts into progress reports with a whole-number percentage plus time-left and
 * speed figures from a lazily created counter. TwoSizesEventArgs carries the two counts, and the
 * lock keeps concurrent reports from updating the counter at the same time.
 */
namespace Lib.Transfer
{
    // ReSharper disable once InconsistentNaming
    public class TwoSizesEventArgs
    {
        public TwoSizesEventArgs(long currSize, long totalSize)
        {
            CurrSize = currSize;
            TotalSize = totalSize;
        }

        public long CurrSize { get; }
        public long TotalSize { get; }
    }

    public class ProgressEvent
    {
        private ProgressCounter _speedCounter;

        public ProgressEventArgs DownLoaderProgress(long currSize, long totalSize)
        {
            lock (_lockObj)
            {
                // The counter is built from the first call's total and reused for every later
                // call.
                if (_speedCounter == null) _speedCounter = new ProgressCounter(totalSize);
                _speedCounter.Update(currSize);
                // Zero of zero bytes counts as 100%; otherwise, for example, 250 of 1000 gives
                // (int)25.0 = 25.
                var progress = totalSize == 0 && currSize == 0 ? 100 : (int)((double)currSize / totalSize * 100);
                return new ProgressEventArgs(currSize, totalSize, progress, _speedCounter.LeftTime, _speedCounter.Speed);
            }
        }

        private readonly object _lockObj = new object();
    }
}
