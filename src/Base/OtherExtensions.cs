using System;
using Newtonsoft.Json;

namespace Lib.Base
{
    public static class OtherExtensions
    {
        /// <summary>
        ///     A deep copy through Newtonsoft JSON; what JSON leaves out is not copied.
        /// </summary>
        public static T JsonClone<T>(this T source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }

        public static string TrimEndString(this string source, string end)
        {
            return source.EndsWith(end, StringComparison.Ordinal)
                ? source.Substring(0, source.Length - end.Length)
                : source;
        }

        /// <summary>
        ///     Joins FTP path segments with one '/' between each two.
        /// </summary>
        public static string PathCombine(this string path, params string[] parts)
        {
            var result = path.TrimEnd('/');
            foreach (var part in parts) result += "/" + part.Trim('/');
            return result;
        }

        /// <summary>
        ///     A time stamp that can serve as one folder name.
        /// </summary>
        public static string GetTimeStampString()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }
    }
}
