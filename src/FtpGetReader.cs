/*
 * Supplies the FTP source side of a copy by reporting the remote file's size and opening a binary
 * read stream at a given offset, so a copy can resume where the target ends. The connection used
 * for reading is kept in a field for Dispose to close. The size-only query opens and closes its
 * own connection.
 */
using System;
using System.IO;
using Lib.Base;

namespace Lib.Transfer
{
    public sealed class FtpGetReader : IGetReader, IDisposable
    {
        private readonly FtpPath _path;
        private FluentFTP.FtpClient _client;

        public FtpGetReader(FtpPath path)
        {
            _path = path;
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        public int ReadBufferSize => 8192;

        public (Stream readStream, long total, bool isInitPositionEqualsTotalSize) GetReadStream(
            long initPosition)
        {
            _client = new FluentFTP.FtpClient(_path.Host, _path.UserName, _path.Password);
            var total = _client.GetFileSize(_path.Path);

            // An offset equal to the remote size means the target already holds every byte, so no
            // read stream is opened and the done flag is returned.
            if (initPosition == total) return (null, 0, true);

            var readStream = _client.OpenRead(_path.Path, FluentFTP.FtpDataType.Binary, initPosition);
            return (readStream, readStream.Length, false);
        }

        public long GetFileTotalSize()
        {
            using (var client = new FluentFTP.FtpClient(_path.Host, _path.UserName, _path.Password))
            {
                return client.GetFileSize(_path.Path);
            }
        }
    }
}
