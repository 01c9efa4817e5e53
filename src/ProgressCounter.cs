using System;
using System.Diagnostics;

namespace Lib.Transfer
{
    public interface IProgress
    {
        event EventHandler<ProgressEventArgs> Progress;
    }

    public class FaultedEventArgs : EventArgs
    {
        public FaultedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long currSize, long totalSize, int progress, TimeSpan leftTime, double speed)
        {
            CurrSize = currSize;
            TotalSize = totalSize;
            Progress = progress;
            LeftTime = leftTime;
            Speed = speed;
        }

        public long CurrSize { get; }
        public long TotalSize { get; }

        /// <summary>
        ///     Percent done, 0 to 100.
        /// </summary>
        public int Progress { get; }

        public TimeSpan LeftTime { get; }

        /// <summary>
        ///     Bytes per second.
        /// </summary>
        public double Speed { get; }
    }

    public class ProgressCounter
    {
        private readonly long _totalSize;
        private readonly Stopwatch _watch = new Stopwatch();
        private long _firstSize;
        private long _currSize;
        private double _seconds;

        public ProgressCounter(long totalSize)
        {
            _totalSize = totalSize;
        }

        public void Update(long currSize)
        {
            // Speed counts from the first update, so bytes already there before a resume are not
            // counted as copied now.
            if (!_watch.IsRunning)
            {
                _firstSize = currSize;
                _watch.Start();
            }

            _currSize = currSize;
            _seconds = _watch.Elapsed.TotalSeconds;
        }

        /// <summary>
        ///     Bytes per second since the first update.
        /// </summary>
        public double Speed
        {
            get { return _seconds > 0 ? (_currSize - _firstSize) / _seconds : 0; }
        }

        /// <summary>
        ///     Time to reach the total size at the current speed; MaxValue while nothing moves.
        /// </summary>
        public TimeSpan LeftTime
        {
            get
            {
                var left = _totalSize - _currSize;
                if (left <= 0) return TimeSpan.Zero;
                var speed = Speed;
                return speed > 0 ? TimeSpan.FromSeconds(left / speed) : TimeSpan.MaxValue;
            }
        }
    }
}
