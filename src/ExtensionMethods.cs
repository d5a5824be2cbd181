/*
 * Time and hash helpers: Unix seconds as text, lowercase MD5 hex, and millisecond stamps turned
 * back into local time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Brineren.Commons
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// 秒级时间戳
        /// </summary>
        public static string GetSecondsTimeStamp(this DateTime time)
        {
            // A DateTime of Local or Unspecified kind is taken as local time, and a Utc one as
            // UTC, before conversion.
            return new DateTimeOffset(time).ToUnixTimeSeconds().ToString();
        }

        /// <summary>
        /// UTF-8字节的MD5，小写十六进制
        /// </summary>
        public static string ToMD5(this string text)
        {
            // The result is always 32 lowercase hex characters.
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// 毫秒级时间戳转本地时间
        /// </summary>
        public static DateTime StampToDateTime(this long stamp)
        {
            // For example, 1000 gives one second past the Unix epoch, shown in the machine's time
            // zone.
            return DateTimeOffset.FromUnixTimeMilliseconds(stamp).LocalDateTime;
        }
    }
}
