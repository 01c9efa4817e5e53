/*
 * Prepares the FTP target side of a copy and reports where the copy should resume. For a directory
 * target it only makes sure the directory exists and reports the job as done. For a file it can
 * delete an existing file, makes sure the parent directory exists, then opens a fresh write or an
 * append depending on the current remote size. Dispose closes the upload stream, reads the
 * server's final reply and then closes the connection.
 */
using System;
using System.IO;
using FluentFTP;

namespace Lib.Transfer
{
    public sealed class FtpGetWriter : IGetWriter, IDisposable
    {
        private FtpClient _client;
        private readonly FtpPath _path;
        private Stream _writeStream;

        public FtpGetWriter(FtpPath path)
        {
            _path = path;
        }

        public void Dispose()
        {
            if (_writeStream != null)
            {
                // Closing the stream (if not yet closed) ends the upload; the server's reply comes
                // once the file is whole.
                _writeStream.Dispose();
                _client.GetReply();
            }

            _client?.Dispose();
        }

        public (Stream writeStream, long startPosition, bool isInitPositionEqualsTotalSize) GetWriteStream()
        {
            // The upload runs on this connection, so its reply can be read here.
            _client = new FtpClient(_path.Host, _path.UserName, _path.Password)
                { EnableThreadSafeDataConnections = false };

            if (_path.IsDir)
            {
                if (!_client.DirectoryExists(_path.Path))
                    try
                    {
                        _client.CreateDirectory(_path.Path);
                    }
                    catch (FtpCommandException)
                    {
                        // ignored exist directory 550
                    }

                return (null, -1, true);
            }

            if (_path.IsFileOverride)
                if (_client.FileExists(_path.Path))
                    _client.DeleteFile(_path.Path);

            // This size is both the resume offset and the branch selector: -1 leads to a fresh
            // write below, and any other value leads to an append at that offset.
            var size = _client.GetFileSize(_path.Path);

            var parent = Path.GetDirectoryName(_path.Path);
            // Path.GetDirectoryName gives backslashes on Windows while FTP paths use forward
            // slashes, so they are swapped back; for example /a/b/c.bin gives \a\b on Windows,
            // which becomes /a/b.
            parent = parent.Replace("\\", "/");
            if (!_client.DirectoryExists(parent))
                try
                {
                    _client.CreateDirectory(parent);
                }
                catch (FtpCommandException)
                {
                    // ignored exist directory 550        
                }

            var startPosition = size;
            // Clamped so the caller never gets a negative resume offset; a -1 size becomes 0 for a
            // new file.
            if (startPosition < 0) startPosition = 0;

            if (size == -1)
                return (_writeStream = _client.OpenWrite(_path.Path, FtpDataType.Binary), startPosition, false);

            try
            {
                // Appends, so the bytes already there stay and the copy resumes at their end.
                return (_writeStream = _client.OpenAppend(_path.Path, FtpDataType.Binary), startPosition, false);
            }
            catch (FtpCommandException e)
            {
                if (e.CompletionCode != "550") // 该target是文件夹,而string是文件名(我真没啥词了,是从文件夹开始下载文件),那么需要将string整个的覆盖掉
                    throw;
                // After a 550 reply the append is dropped and the file is written anew, so the
                // reported resume offset goes back to 0; any other reply code is rethrown.
                startPosition = 0;
                return (_writeStream = _client.OpenWrite(_path.Path, FtpDataType.Binary), startPosition, false);
            }
        }
    }
}
