/*
 * Helpers shared by the desktop core and both apps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Lorvevo
{
    public static class Utils
    {
        /// <summary>
        /// Lower-case extensions, with the dot, of the files that are backed up.
        /// </summary>
        public static readonly List<string> ImageExtensions = new List<string> {".jpg", ".jpeg", ".png", ".gif", ".tiff", ".tif", ".pdf", ".psd", ".eps", ".ai", ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".raw", ".tif", ".raf", ".crw", ".cr2", ".k25", ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos", ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3gp", ".mts", ".m2ts", ".flv", ".3fr", ".heic", ".cr3" };

        /// <summary>
        /// Lower-case hex MD5 of the stream from its position to its end; empty when it cannot be
        /// read.
        /// </summary>
        public static string GetMd5Checksum(Stream stream)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Text for a failed REST answer: the string of its error code ("error_82") when there is
        /// one, else the server's message, else a generic text.
        /// </summary>
        public static string GetResponseErrorMessage<T>(Models.ResponseResultGeneric<T> response)
        {
            if (response?.ErrorCode == (int)Models.Rest.LorvevoStatusCode.MISSING_INTERNET_CONNECTION)
            {
                return Desktop.Resources.DesktopStrings.error_internet_connection;
            }
            var text = response == null ? null : Core.Resources.Errors.ResourceManager.GetString("error_" + response.ErrorCode, Core.Resources.Errors.Culture);
            return text ?? (string.IsNullOrEmpty(response?.ErrorMessage) ? Core.Resources.CommonStrings.toast_error_something_wrong : response.ErrorMessage);
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Cuts text longer than maxLength and marks the cut with "...".
        /// </summary>
        public static string TruncateText(string text, int maxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }
    }
}
