/*
 * Holds the source and target pairs that describe a copy job and prepares them before it runs.
 * TransferPaths can be built from several sources sharing one directory target, with each pair
 * getting its own cloned target, or from ready-made pairs. Only Paths is serialized to JSON.
 * Format returns a deep copy in which each directory target is extended with the source's name,
 * and optionally a shared timestamp folder, so each pair points at its final location.
 * TaskException couples an error with its pair.
 */
using System;
using System.Collections.Generic;
using Lib.Base;
using Newtonsoft.Json;

namespace Lib.Transfer
{
    public class TaskException
    {
        public Exception Exception { get; }
        public TransferPath TransferPath { get; }

        public TaskException(Exception exception, TransferPath transferPath)
        {
            Exception = exception;
            TransferPath = transferPath;
        }
    }

    /// <summary>
    ///     传输一组Path(比如:文件夹下)
    /// </summary>
    public class TransferPath
    {
        public TransferPath(SourcePath sourcePath, TargetPath targetPath)
        {
            SourcePath = sourcePath;
            TargetPath = targetPath;
        }

        public SourcePath SourcePath { get; set; }

        public TargetPath TargetPath { get; set; }

        public override string ToString()
        {
            // Each part is added only when present, so a pair with only a target prints just the
            // target.
            var content = "";
            if (SourcePath != null) content += "SourcePath:" + SourcePath + ", ";
            if (TargetPath != null) content += "TargetPath:" + TargetPath;
            return content;
        }
    }

    /// <summary>
    ///     传输一组Path(比如:文件夹下)
    /// </summary>
    public class TransferPaths
    {
        /// <summary>
        ///     序列化JSON要用,渣
        /// </summary>
        public TransferPaths()
        {
        }

        /// <summary>
        /// The computed properties below are JsonIgnore and derived from this list; FirstTargetPath
        /// and FirstSourcePath need at least one pair.
        /// </summary>
        public List<TransferPath> Paths { get; set; }

        /// <summary>
        ///     分析Path
        /// </summary>
        [JsonIgnore]
        public List<SourcePath> SourcePaths => Paths.ConvertAll(i => i.SourcePath);

        /// <summary>
        ///     分析Path
        /// </summary>
        [JsonIgnore]
        public TargetPath FirstTargetPath => Paths[0].TargetPath;

        /// <summary>
        ///     分析Path
        /// </summary>
        [JsonIgnore]
        public SourcePath FirstSourcePath => Paths[0].SourcePath;

        /// <summary>
        ///     构建传输任务的方法之一,此方法适用JSON back
        /// </summary>
        /// <param name="sourcePaths">来源path</param>
        /// <param name="targetPath">目标path</param>
        /// <returns>用于传输的path</returns>
        public TransferPaths(List<SourcePath> sourcePaths, TargetPath targetPath)
        {
            // The shared target must be a directory because several sources land inside it, and
            // each pair gets its own JSON clone so Format can rewrite one target's path without
            // touching the others.
            if (!targetPath.IsDir) throw new ArgumentException(@"targetPath is not a dir.", nameof(targetPath));
            Paths = sourcePaths.ConvertAll(i => new TransferPath(i, targetPath.JsonClone())
            );
        }

        /// <summary>
        ///     构建传输任务的方法之一,此方法适用JSON back
        /// </summary>
        /// <returns>用于传输的path</returns>
        public TransferPaths(List<TransferPath> paths)
        {
            Paths = paths;
        }

        public static void TryNetworkConnectForNasPath()
        {
        }

        public bool IsInstanceIdPath()
        {
            // Only the first source decides, and an empty list gives false; a path not starting
            // with http in any letter case counts as an instance id.
            if (SourcePaths.Count == 0) return false;
            return IsInstanceIdPath(SourcePaths[0].HttpPath.Path);
        }

        /// <summary>
        /// Needs at least one source, and the id is the first source's HTTP path string as it
        /// stands.
        /// </summary>
        public string GetInstanceId()
        {
            return SourcePaths[0].HttpPath.Path;
        }

        public TransferPaths Format()
        {
            return new TransferPaths(FormatPaths(Paths));
        }

        public override string ToString()
        {
            var content = "";
            Paths.ForEach(i => { content += i + "\r\n"; });

            content = content.TrimEndString("\r\n");
            return content;
        }

        /// <summary>
        ///     为path加上一层文件夹,当文件夹的path结尾时(如果是文件,则path不变)
        ///     比如将:加上timestamp 然后 进一步将来源的名字加到目标结尾
        /// </summary>
        /// <param name="paths">需要加wrapper的path</param>
        private static List<TransferPath> FormatPaths(List<TransferPath> paths)
        {
            // Works on a JSON deep copy so the caller's pairs keep their original targets; the
            // timestamp is taken once, so every pair in one call shares the same folder.
            var newpaths = paths.JsonClone();
            var timestamp = OtherExtensions.GetTimeStampString();
            foreach (var path in newpaths)
            {
                // File targets are left unchanged; only directory targets get the source name
                // appended.
                if (!path.TargetPath.IsDir) continue;
                string name;
                // The name comes from the URL for HTTP sources, the last path segment for Linux
                // and FTP sources, and the whole path otherwise; for example, an FTP source
                // /data/a.bin yields a.bin, which is combined onto the target path after the
                // timestamp folder when that flag is set.
                if (path.SourcePath.Type == SourcePathType.HttpPath)
                    name = path.SourcePath.HttpPath.GetFileName();
                else if (path.SourcePath.Type == SourcePathType.LinuxPath ||
                         path.SourcePath.Type == SourcePathType.FtpPath)
                    name = System.IO.Path.GetFileName(path.SourcePath.Path);
                else
                    name = path.SourcePath.Path;

                string newtargetpath;
                if (path.TargetPath.AddTimeStampFolderWhenTaskStart)
                    newtargetpath = path.TargetPath.Path.PathCombine(timestamp, name);
                else
                    newtargetpath = path.TargetPath.Path.PathCombine(name);

                path.TargetPath.Path = newtargetpath;
                // The target now names the item itself, so it takes the source's directory flag,
                // and the timestamp flag is cleared so a later Format adds no second timestamp
                // folder.
                path.TargetPath.IsDir = path.SourcePath.IsDir;
                path.TargetPath.AddTimeStampFolderWhenTaskStart = false;
            }

            return newpaths;
        }

        private static bool IsInstanceIdPath(string path)
        {
            return !path.ToLower().StartsWith("http");
        }
    }
}
