/*
 * Pairs a source reader with a target writer and opens them in order. The writer goes first,
 * because its start position tells the reader where to begin. The results land in the public
 * properties, which keep their defaults until OpenSteam runs. Dispose closes both streams and then
 * both providers.
 */
using System;
using System.IO;

namespace Lib.Transfer
{
    public sealed class ReaderWriter : IDisposable
    {
        private readonly IGetReader _getReader;
        private readonly IGetWriter _getWriter;

        public void OpenSteam()
        {
            var (ws, writePosition, isInitPositionEqualsTotalSizeW) = _getWriter.GetWriteStream();
            // A writer that reports done, such as a directory target, stops here, so no read
            // stream is opened and both stream properties stay null.
            if (isInitPositionEqualsTotalSizeW)
            {
                IsFinished = true;
                return;
            }

            var (rs, total, isInitPositionEqualsTotalSizeR) = _getReader.GetReadStream(writePosition);
            WriteStream = ws;
            ReadStream = rs;
            TotalSize = total;
            InitPosition = writePosition;
            IsFinished = isInitPositionEqualsTotalSizeR;
        }

        public Stream ReadStream { get; private set; }
        public Stream WriteStream { get; private set; }
        public long TotalSize { get; private set; }
        public long InitPosition { get; private set; }
        public bool IsFinished { get; private set; }
        public int ReadBuffSize { get; }

        public ReaderWriter(IGetReader getReader, IGetWriter getWriter)
        {
            _getReader = getReader;
            ReadBuffSize = getReader.ReadBufferSize;
            _getWriter = getWriter;
        }

        public void Dispose()
        {
            ReadStream?.Dispose();
            WriteStream?.Dispose();

            _getReader?.Dispose();
            _getWriter?.Dispose();
        }
    }
}
