using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lib.Transfer.Tests
{
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }

    /// <summary>
    ///     A real FTP server (Debian's python3-pyftpdlib) on 127.0.0.1:21, serving FtpRoot, and an
    ///     HTTP server on 127.0.0.1 that honours Range requests, serving Files. Paths under /slow/
    ///     are sent slowly; under /drop/, a request without Range loses its connection halfway.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        public const string User = "user";
        public const string Pass = "pass";
        private const int Chunk = 65536;

        private readonly Process _ftp;
        private readonly HttpListener _http = new HttpListener();

        public Servers()
        {
            FtpRoot = Directory.CreateTempSubdirectory("ftp").FullName;
            _ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -d {FtpRoot} -u {User} -P {Pass}")
            {
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            _ftp.OutputDataReceived += (s, e) => { };
            _ftp.ErrorDataReceived += (s, e) => { };
            _ftp.BeginOutputReadLine();
            _ftp.BeginErrorReadLine();
            WaitForFtp();

            var port = FreePort();
            HttpUrl = $"http://127.0.0.1:{port}";
            _http.Prefixes.Add(HttpUrl + "/");
            _http.Start();
            Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var context = await _http.GetContextAsync();
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public string FtpRoot { get; }
        public string HttpUrl { get; }
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public static ILogger Log => NullLogger.Instance;

        public void Dispose()
        {
            _http.Close();
            _ftp.Kill(true);
            _ftp.WaitForExit();
            Directory.Delete(FtpRoot, true);
        }

        public static byte[] Bytes(int count, int seed)
        {
            var data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }

        public string Local(string ftpPath)
        {
            return Path.Combine(FtpRoot, ftpPath.TrimStart('/'));
        }

        public static TargetPath Target(string path, bool isDir = false)
        {
            return new TargetPath { Host = "127.0.0.1", UserName = User, Password = Pass, Path = path, IsDir = isDir };
        }

        public SourcePath HttpSource(string urlPath)
        {
            return new SourcePath { Type = SourcePathType.HttpPath, HttpPath = new HttpPath { Path = HttpUrl + urlPath } };
        }

        public static SourcePath FtpSource(string path)
        {
            return new SourcePath
            {
                Type = SourcePathType.FtpPath, Path = path,
                FtpPath = new FtpPath { Host = "127.0.0.1", UserName = User, Password = Pass, Path = path }
            };
        }

        public static SourcePath StreamSource(byte[] data)
        {
            return new SourcePath
            {
                Type = SourcePathType.StreamPath, Path = "a.bin",
                StreamPath = new StreamPath { Stream = new MemoryStream(data), StreamLength = data.Length }
            };
        }

        /// <summary>
        ///     Runs a RawTransfer until Finished or Faulted, calling midway (if given) after the
        ///     first Progress: the fault (null when finished) and every Progress.
        /// </summary>
        public static (Exception fault, List<TwoSizesEventArgs> progress) Copy(SourcePath source, TargetPath target,
            Action<RawTransfer> midway = null)
        {
            using (var raw = new RawTransfer(new TransferPath(source, target), Log, 1))
            {
                var progress = new List<TwoSizesEventArgs>();
                var progressed = new ManualResetEventSlim();
                var done = new TaskCompletionSource<Exception>();
                raw.Progress += (s, e) =>
                {
                    progress.Add(e);
                    progressed.Set();
                };
                raw.Finished += (s, e) => done.TrySetResult(null);
                raw.Faulted += (s, e) => done.TrySetResult(e.Exception);
                raw.Start();
                if (midway != null)
                {
                    Assert.True(progressed.Wait(10000), "No progress came.");
                    midway(raw);
                }

                Assert.True(done.Task.Wait(60000), "The copy did not end.");
                return (done.Task.Result, progress);
            }
        }

        private void WaitForFtp()
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 21)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new InvalidOperationException("The FTP server did not start.");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var response = context.Response;
            try
            {
                if (!Files.TryGetValue(path, out var data))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }

                // Only the form that HttpWebRequest.AddRange(from) sends: "bytes=from-".
                var range = context.Request.Headers["Range"];
                var from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                if (range != null)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
                }

                response.ContentLength64 = data.Length - from;
                var drop = path.StartsWith("/drop/") && range == null;
                var end = drop ? data.Length / 2 : data.Length;
                for (var i = from; i < end; i += Chunk)
                {
                    response.OutputStream.Write(data, (int)i, (int)Math.Min(Chunk, end - i));
                    if (path.StartsWith("/slow/")) Thread.Sleep(10);
                }

                if (drop) response.Abort();
                else response.Close();
            }
            catch (Exception)
            {
                // The client went away.
                response.Abort();
            }
        }
    }
}
