/*
 * Supplies an HTTP source. The total size comes from one request's Content-Length, and the read
 * stream comes from a second request that asks for a byte range starting at the resume offset. The
 * second response is kept so Dispose can close it after reading.
 */
using System;
using System.IO;
using System.Net;

namespace Lib.Transfer
{
    public sealed class HttpGetReader : IGetReader, IDisposable
    {
        private readonly HttpPath _path;
        private WebResponse _response;

        public HttpGetReader(HttpPath path)
        {
            _path = path;
        }

        public void Dispose()
        {
            _response?.Dispose();
        }

        public int ReadBufferSize => 1024;

        public (Stream readStream, long total, bool isInitPositionEqualsTotalSize) GetReadStream(
            long initPosition)
        {
            var total = GetFileTotalSize();
            if (initPosition == total) return (null, 0, true);

            var httpReq = (HttpWebRequest)WebRequest.Create(_path.Path);
            // The Range header is added only for a non-zero offset, so a fresh copy requests the
            // whole body.
            if (initPosition > 0) httpReq.AddRange(initPosition);
            _response = httpReq.GetResponse();
            // 在某些系统中 ContentLength 似乎是-1
            return (_response.GetResponseStream(), total, false);
        }

        public long GetFileTotalSize()
        {
            using (var response = WebRequest.Create(_path.Path).GetResponse())
            {
                return response.ContentLength;
            }
        }
    }
}
