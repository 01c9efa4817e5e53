/*
 * Uses a caller-supplied stream as the copy source, with its length and buffer size taken from the
 * StreamPath. Resuming seeks that stream to the offset, so the stream must support seeking.
 * Dispose closes the stream.
 */
using System;
using System.IO;

namespace Lib.Transfer
{
    public sealed class StreamGetReader : IGetReader, IDisposable
    {
        private readonly StreamPath _path;

        public StreamGetReader(StreamPath path)
        {
            _path = path;
        }

        public void Dispose()
        {
            _path.Stream.Close();
        }

        public int ReadBufferSize => _path.BufferSize;

        public (Stream readStream, long total, bool isInitPositionEqualsTotalSize) GetReadStream(
            long initPosition)
        {
            if (_path.StreamLength == initPosition) return (null, 0, true);
            // The stream starts at initPosition, where the target's copy ends.
            _path.Stream.Seek(initPosition, SeekOrigin.Begin);
            return (_path.Stream, _path.StreamLength, false);
        }

        public long GetFileTotalSize()
        {
            return _path.StreamLength;
        }
    }
}
