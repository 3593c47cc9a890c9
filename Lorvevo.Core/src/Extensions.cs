/*
 * Extension methods shared by the desktop core and both apps; the apps also call some of them in
 * static form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Lorvevo
{
    public static class Extensions
    {
        /// <summary>
        /// Runs the task without waiting for it; an exception it throws is only written to the
        /// debug output.
        /// </summary>
        public static async void SafeFireAndForget(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Debug.WriteLine($"SafeFireAndForget: {e}");
            }
        }

        public static string GetResponseErrorMessage<T>(this Models.ResponseResultGeneric<T> response)
        {
            return Utils.GetResponseErrorMessage(response);
        }

        public static string GetMd5Checksum(this Stream stream)
        {
            return Utils.GetMd5Checksum(stream);
        }

        /// <summary>
        /// Lower-case extension of a file name, without the dot ("" when it has none).
        /// </summary>
        public static string GetFileExtension(this string fileName)
        {
            return Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
        }

        public static string ReplaceInvalidFileNameChars(this string fileName)
        {
            return UtilsDesktop.ReplaceInvalidFileNameChars(fileName);
        }

        /// <summary>
        /// Local date and time of a count of seconds since 1970-01-01 UTC.
        /// </summary>
        public static DateTime ToDateTimeFromUnix(this long unixTime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
        }
    }
}
