using System;
using System.Collections.Generic;
using System.Threading;
using Lib.Base;
using Lib.Tasks;
using Microsoft.Extensions.Logging;

namespace Lib.Transfer.Example
{
    /// <summary>
    ///     Copies a source (an HTTP URL or ftp://USER:PASS@HOST/PATH) into an FTP folder
    ///     (ftp://USER:PASS@HOST/FOLDER/) and prints each Progress and status.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Example SOURCE ftp://USER:PASS@HOST/FOLDER/");
                return 2;
            }

            var source = args[0].StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
                ? new SourcePath
                {
                    Type = SourcePathType.FtpPath, Path = new Uri(args[0]).AbsolutePath, FtpPath = Ftp<FtpPath>(args[0])
                }
                : new SourcePath { Type = SourcePathType.HttpPath, HttpPath = new HttpPath { Path = args[0] } };
            var folder = Ftp<TargetPath>(args[1]);
            folder.IsDir = true;
            // The target becomes FOLDER/<source's file name>.
            var path = new TransferPaths(new List<SourcePath> { source }, folder).Format().Paths[0];

            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole()))
            {
                var task = new TransferTask(new Dispatcher(), path, loggerFactory.CreateLogger("Example"), 1);
                var ended = new ManualResetEventSlim();
                task.Progress += (s, e) => Console.WriteLine(
                    $"{e.Progress}% {e.CurrSize}/{e.TotalSize} bytes, {e.Speed / 1024:F0} KiB/s, " +
                    (e.LeftTime == TimeSpan.MaxValue ? "?" : $"{e.LeftTime.TotalSeconds:F0} s") + " left");
                task.StatusChanged += (s, e) =>
                {
                    Console.WriteLine($"Status: {e.NewStatus}");
                    if (e.NewStatus == TaskState.Finished || e.NewStatus == TaskState.Faulted) ended.Set();
                };

                Console.WriteLine(path);
                task.StartAsync().Wait();
                ended.Wait();
                return task.Status == TaskState.Finished ? 0 : 1;
            }
        }

        private static T Ftp<T>(string url) where T : FtpPath, new()
        {
            var uri = new Uri(url);
            var user = uri.UserInfo.Split(':');
            return new T
            {
                Host = uri.Host, UserName = Uri.UnescapeDataString(user[0]),
                Password = Uri.UnescapeDataString(user[1]), Path = uri.AbsolutePath
            };
        }
    }
}
