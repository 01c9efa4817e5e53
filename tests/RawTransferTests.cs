using System.IO;
using System.Net;
using FluentFTP;
using Xunit;

namespace Lib.Transfer.Tests
{
    [Collection("servers")]
    public class RawTransferTests
    {
        private readonly Servers _servers;

        public RawTransferTests(Servers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void HttpSourceIsCopiedToFtpAndTheLastProgressCarriesTheFullSize()
        {
            var data = Servers.Bytes(3_000_000, 1);
            _servers.Files["/http.bin"] = data;

            var (fault, progress) = Servers.Copy(_servers.HttpSource("/http.bin"), Servers.Target("/http/copy.bin"));

            Assert.Null(fault);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/http/copy.bin")));
            Assert.Equal(data.Length, progress[^1].CurrSize);
            Assert.Equal(data.Length, progress[^1].TotalSize);
        }

        [Fact]
        public void FtpAndStreamSourcesAreCopiedToFtp()
        {
            var data = Servers.Bytes(500_000, 2);
            Directory.CreateDirectory(_servers.Local("/ftpsource"));
            File.WriteAllBytes(_servers.Local("/ftpsource/a.bin"), data);

            Assert.Null(Servers.Copy(Servers.FtpSource("/ftpsource/a.bin"), Servers.Target("/ftpcopy/a.bin")).fault);
            Assert.Null(Servers.Copy(Servers.StreamSource(data), Servers.Target("/streamcopy/a.bin")).fault);

            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/ftpcopy/a.bin")));
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/streamcopy/a.bin")));
        }

        [Fact]
        public void PauseThenStartResumesToAnIdenticalTarget()
        {
            var data = Servers.Bytes(4_000_000, 3);
            _servers.Files["/slow/pause.bin"] = data;
            long paused = -1;

            var (fault, _) = Servers.Copy(_servers.HttpSource("/slow/pause.bin"), Servers.Target("/pause/a.bin"), raw =>
            {
                raw.Pause();
                // A pause that comes before the copy has begun stops it quietly too.
                raw.Start();
                raw.Pause();
                paused = new FileInfo(_servers.Local("/pause/a.bin")).Length;
                raw.Start();
            });

            Assert.Null(fault);
            Assert.InRange(paused, 0, data.Length - 1);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/pause/a.bin")));
        }

        [Fact]
        public void TargetHoldingTheFirstPartReceivesOnlyTheRest()
        {
            var data = Servers.Bytes(100_000, 4);
            Directory.CreateDirectory(_servers.Local("/part"));
            File.WriteAllBytes(_servers.Local("/part/a.bin"), data[..40_000]);

            var (fault, progress) = Servers.Copy(Servers.StreamSource(data), Servers.Target("/part/a.bin"));

            Assert.Null(fault);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/part/a.bin")));
            Assert.All(progress, p => Assert.InRange(p.CurrSize, 40_000, data.Length));
        }

        [Fact]
        public void ConnectionDroppedMidwayIsRetriedAndCompletes()
        {
            var data = Servers.Bytes(4_000_000, 5);
            _servers.Files["/drop/a.bin"] = data;

            var (fault, _) = Servers.Copy(_servers.HttpSource("/drop/a.bin"), Servers.Target("/drop/a.bin"));

            Assert.Null(fault);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/drop/a.bin")));
        }

        [Fact]
        public void FinishedCopyRunAgainFinishesAtFullSizeAndLeavesTheTarget()
        {
            var data = Servers.Bytes(200_000, 6);
            _servers.Files["/again.bin"] = data;
            Assert.Null(Servers.Copy(_servers.HttpSource("/again.bin"), Servers.Target("/again/a.bin")).fault);

            var (fault, progress) = Servers.Copy(_servers.HttpSource("/again.bin"), Servers.Target("/again/a.bin"));

            Assert.Null(fault);
            var last = Assert.Single(progress);
            Assert.Equal((data.Length, data.Length), (last.CurrSize, last.TotalSize));
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/again/a.bin")));
        }

        [Fact]
        public void DirectoryTargetIsCreatedWithoutReadingAndOverrideReplacesAFile()
        {
            // The source does not exist: reading it would fault.
            var (fault, _) = Servers.Copy(_servers.HttpSource("/none.bin"), Servers.Target("/made/dir", true));
            Assert.Null(fault);
            Assert.True(Directory.Exists(_servers.Local("/made/dir")));

            var data = Servers.Bytes(50_000, 7);
            _servers.Files["/override.bin"] = data;
            File.WriteAllBytes(_servers.Local("/made/dir/a.bin"), Servers.Bytes(60_000, 8));
            var target = Servers.Target("/made/dir/a.bin");
            target.IsFileOverride = true;
            Assert.Null(Servers.Copy(_servers.HttpSource("/override.bin"), target).fault);
            Assert.Equal(data, File.ReadAllBytes(_servers.Local("/made/dir/a.bin")));
        }

        [Fact]
        public void MissingSourceFaultsWithItsException()
        {
            var http = Servers.Copy(_servers.HttpSource("/missing.bin"), Servers.Target("/missing/a.bin")).fault;
            var ftp = Servers.Copy(Servers.FtpSource("/missing.bin"), Servers.Target("/missing/b.bin")).fault;

            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Assert.IsType<WebException>(http).Response).StatusCode);
            Assert.IsType<FtpCommandException>(ftp);
        }

        [Fact]
        public void EachReaderGivesTheSourceSize()
        {
            var data = Servers.Bytes(30_000, 9);
            _servers.Files["/size.bin"] = data;
            Directory.CreateDirectory(_servers.Local("/size"));
            File.WriteAllBytes(_servers.Local("/size/a.bin"), data);

            Assert.Equal(data.Length, _servers.HttpSource("/size.bin").GetGetReadSteam().GetFileTotalSize());
            Assert.Equal(data.Length, Servers.FtpSource("/size/a.bin").GetGetReadSteam().GetFileTotalSize());
            Assert.Equal(data.Length, new StreamGetReader(new StreamPath { StreamLength = data.Length }).GetFileTotalSize());
        }
    }
}
