/*
 * Models one entry of a remote listing and derives display text from it. The derived text covers
 * size, a formatted timestamp and an icon glyph chosen by the entry's flags or by its file
 * extension.
 */
using System;
using System.IO;

namespace DradaNo.Models
{
    public class FtpItem
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime? Modified { get; set; }
        public string Permissions { get; set; } = string.Empty;
        public bool IsParentDirectory { get; set; }

        /// <summary>
        /// Directories show a fixed marker in place of a size, so Size is ignored for them.
        /// </summary>
        public string FormattedSize => IsDirectory ? "<DIR>" : FormatBytes(Size);
        
        public string FormattedModified => Modified.HasValue ? Modified.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-";

        /// <summary>
        /// The parent flag is checked first, so an entry flagged as both a parent and a directory
        /// gets the parent glyph.
        /// </summary>
        public string Glyph => IsParentDirectory ? "\uE72B" : IsDirectory ? "\uE8B7" : GetFileGlyph(Path.GetExtension(Name));

        private static string GetFileGlyph(string extension)
        {
            // Matching ignores case, since ".PNG" is lowered to ".png". A name with no extension
            // reaches the default arm, which shares its glyph with the plain-text group.
            return extension.ToLowerInvariant() switch
            {
                ".html" or ".aspx" or ".json" or ".htm" or ".php" or ".asp" or ".css" or ".xml" or ".js" or ".ts" => "\uE943",
                ".jpeg" or ".webp" or ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".ico" => "\uEB9F",
                ".zip" or ".tar" or ".rar" or ".gz" or ".7z" => "\uF012",
                ".flac" or ".mp3" or ".m4a" or ".wav" or ".ogg" => "\uEC4F",
                ".avi" or ".mp4" or ".mov" or ".mkv" => "\uE714",
                ".pdf" => "\uEA90",
                ".cfg" or ".ini" or ".txt" or ".log" or ".md" => "\uE8A5",
                _ => "\uE8A5",
            };
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example,
        /// 1536 gives "1.5 KB", 1023 gives "1023 B", and 2^50 stays at "1024 TB". The "0.##" format
        /// drops trailing zeros and uses the current culture's decimal separator.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "0 B";
            string[] suf = { "B", "KB", "MB", "GB", "TB" };
            int place = 0;
            double bcount = bytes;
            while (bcount >= 1024 && place < suf.Length - 1)
            {
                ++place;
                bcount /= 1024;
            }
            return String.Format("{0:0.##} {1}", bcount, suf[place]);
        }
    }
}
