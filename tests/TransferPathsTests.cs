using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace Lib.Transfer.Tests
{
    public class TransferPathsTests
    {
        private static SourcePath Http(string url)
        {
            return new SourcePath { Type = SourcePathType.HttpPath, HttpPath = new HttpPath { Path = url } };
        }

        private static TransferPaths Batch(bool stamp)
        {
            var sources = new List<SourcePath>
            {
                Http("http://h/a/b.bin?x=1"),
                new SourcePath
                {
                    Type = SourcePathType.FtpPath, Path = "/in/c.bin",
                    FtpPath = new FtpPath { Host = "h", UserName = "u", Password = "secret", Path = "/in/c.bin" }
                },
                new SourcePath { Type = SourcePathType.LinuxPath, Path = "/home/d", IsDir = true }
            };
            var target = new TargetPath
            {
                Host = "t", UserName = "u", Password = "secret", Path = "/out/", IsDir = true,
                AddTimeStampFolderWhenTaskStart = stamp
            };
            return new TransferPaths(sources, target);
        }

        [Fact]
        public void EachSourceGetsItsOwnTargetAndAFileTargetIsRefused()
        {
            var paths = Batch(false);

            Assert.Equal(3, paths.Paths.Count);
            paths.Paths[0].TargetPath.Path = "/changed";
            Assert.Equal("/out/", paths.Paths[1].TargetPath.Path);
            Assert.Throws<ArgumentException>(() =>
                new TransferPaths(new List<SourcePath> { Http("http://h/a") }, new TargetPath { Path = "/f.bin" }));
        }

        [Fact]
        public void FormatPutsTheBatchUnderOneStampAndLeavesTheOriginal()
        {
            var paths = Batch(true);

            var formatted = paths.Format();

            var stamp = formatted.Paths[0].TargetPath.Path.Split('/')[2];
            Assert.Equal(new[] { $"/out/{stamp}/b.bin", $"/out/{stamp}/c.bin", $"/out/{stamp}/d" },
                formatted.Paths.Select(p => p.TargetPath.Path));
            Assert.Equal(new[] { false, false, true }, formatted.Paths.Select(p => p.TargetPath.IsDir));
            Assert.Equal("/out/", paths.Paths[0].TargetPath.Path);
            Assert.True(paths.Paths[0].TargetPath.AddTimeStampFolderWhenTaskStart);
            // Again: the file targets stay as given, the folder gets its name but no second stamp.
            Assert.Equal(new[] { $"/out/{stamp}/b.bin", $"/out/{stamp}/c.bin", $"/out/{stamp}/d/d" },
                formatted.Format().Paths.Select(p => p.TargetPath.Path));
            Assert.Equal("/out/b.bin", Batch(false).Format().Paths[0].TargetPath.Path);
        }

        [Fact]
        public void FirstSourceNotStartingWithHttpIsAnInstanceId()
        {
            Assert.False(new TransferPaths(new List<SourcePath> { Http("HTTP://h/a") }, new TargetPath { IsDir = true })
                .IsInstanceIdPath());
            var instance = new TransferPaths(new List<SourcePath> { Http("i-0123") }, new TargetPath { IsDir = true });
            Assert.True(instance.IsInstanceIdPath());
            Assert.Equal("i-0123", instance.GetInstanceId());
            Assert.False(new TransferPaths(new List<TransferPath>()).IsInstanceIdPath());
        }

        [Fact]
        public void ToStringPrintsOneLinePerPathWithoutPasswords()
        {
            var lines = Batch(false).ToString().Split("\r\n");

            Assert.Equal(3, lines.Length);
            Assert.Equal("SourcePath:HttpPath:http://h/a/b.bin?x=1, TargetPath:FtpPath:t:/out/", lines[0]);
            Assert.Equal("SourcePath:FtpPath:/in/c.bin, TargetPath:FtpPath:t:/out/", lines[1]);
            Assert.DoesNotContain(lines, l => l.Contains("secret") || l.EndsWith("\n"));
        }

        [Fact]
        public void BatchTravelsAsJson()
        {
            var paths = Batch(true);
            paths.Paths.Add(new TransferPath(new SourcePath
            {
                Type = SourcePathType.StreamPath, Path = "s.bin",
                StreamPath = new StreamPath { Stream = new MemoryStream(new byte[3]), BufferSize = 100, StreamLength = 3 }
            }, new TargetPath { Path = "/s.bin" }));

            var json = JsonConvert.SerializeObject(paths);
            var back = JsonConvert.DeserializeObject<TransferPaths>(json);

            Assert.Equal(json, JsonConvert.SerializeObject(back));
            Assert.Equal("secret", back.Paths[1].SourcePath.FtpPath.Password);
            Assert.Equal(100, back.Paths[3].SourcePath.StreamPath.BufferSize);
            Assert.Null(back.Paths[3].SourcePath.StreamPath.Stream);
        }
    }
}
