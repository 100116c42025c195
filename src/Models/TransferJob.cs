/*
 * Describes queued upload and download jobs along with their state, and carries progress figures
 * for a transfer.
 */
using System;
using System.IO;

namespace DradaNo.Models
{
    public enum JobState { Queued, Running, Completed, Failed, Cancelled }

    public enum TransferDirection { Upload, Download }

    public class TransferJob
    {
        public TransferDirection Direction { get; set; }
        public string LocalPath { get; set; } = string.Empty;
        public string RemotePath { get; set; } = string.Empty;
        public long Size { get; set; }
        public long TransferredBytes { get; set; }
        public JobState State { get; set; } = JobState.Queued;
        /// <summary>
        /// A null Error leaves the suffix off ToString.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Uses an up or down arrow for the direction and shows only the file name. For example, a
        /// failed upload of "C:\a\b.txt" with Error "timeout" gives "↑ b.txt  Failed: timeout",
        /// with two spaces before the state.
        /// </summary>
        public override string ToString() =>
            $"{(Direction == TransferDirection.Upload ? "\u2191" : "\u2193")} {Path.GetFileName(LocalPath)}  {State}" + (Error != null ? $": {Error}" : string.Empty);
    }

    public class TransferProgressInfo
    {
        public double Progress { get; set; }
        public long TransferredBytes { get; set; }
        public long TotalBytes { get; set; }

        /// <summary>
        /// TotalBytes is 0 when the caller omits it.
        /// </summary>
        public TransferProgressInfo(double progress, long transferredBytes, long totalBytes = 0)
        {
            Progress = progress;
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }
    }
}
