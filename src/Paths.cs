using System;
using System.IO;
using Newtonsoft.Json;

namespace Lib.Transfer
{
    public enum SourcePathType
    {
        HttpPath,
        LinuxPath,
        FtpPath,
        StreamPath
    }

    public class FtpPath
    {
        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        ///     Remote path, '/'-separated.
        /// </summary>
        public string Path { get; set; }

        public bool IsDir { get; set; }
        public bool IsFileOverride { get; set; }
    }

    public class HttpPath
    {
        /// <summary>
        ///     The URL, or the instance id of an instance id source.
        /// </summary>
        public string Path { get; set; }

        public string GetFileName()
        {
            var path = Path.Split('?', '#')[0];
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    public class StreamPath
    {
        // A live stream cannot travel as JSON.
        [JsonIgnore]
        public Stream Stream { get; set; }

        public int BufferSize { get; set; } = 8192;
        public long StreamLength { get; set; }
    }

    public class SourcePath
    {
        public SourcePathType Type { get; set; }

        /// <summary>
        ///     The source's own path (FTP, Linux); for a stream, the name it gets on the target.
        /// </summary>
        public string Path { get; set; }

        public bool IsDir { get; set; }
        public HttpPath HttpPath { get; set; }
        public FtpPath FtpPath { get; set; }
        public StreamPath StreamPath { get; set; }

        public IGetReader GetGetReadSteam()
        {
            switch (Type)
            {
                case SourcePathType.HttpPath:
                    return new HttpGetReader(HttpPath);
                case SourcePathType.FtpPath:
                    return new FtpGetReader(FtpPath);
                case SourcePathType.StreamPath:
                    return new StreamGetReader(StreamPath);
                default:
                    throw new NotSupportedException($"No reader for a {Type} source.");
            }
        }

        public override string ToString()
        {
            return Type + ":" + (Type == SourcePathType.HttpPath ? HttpPath?.Path : Path);
        }
    }

    /// <summary>
    ///     An FTP target; Format rewrites the very Path and IsDir that its writer uses.
    /// </summary>
    public class TargetPath : FtpPath
    {
        public bool AddTimeStampFolderWhenTaskStart { get; set; }

        public IGetWriter GetGetWriteSteam()
        {
            return new FtpGetWriter(this);
        }

        public override string ToString()
        {
            return $"FtpPath:{Host}:{Path}";
        }
    }
}
