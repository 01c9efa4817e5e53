using System;
using System.IO;

namespace Lib.Transfer
{
    public interface IGetReader : IDisposable
    {
        int ReadBufferSize { get; }

        (Stream readStream, long total, bool isInitPositionEqualsTotalSize) GetReadStream(long initPosition);

        long GetFileTotalSize();
    }

    public interface IGetWriter : IDisposable
    {
        (Stream writeStream, long startPosition, bool isInitPositionEqualsTotalSize) GetWriteStream();
    }
}
