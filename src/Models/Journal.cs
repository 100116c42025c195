using System;

namespace DradaNo.Models
{
    public enum JobState { Queued, Running, Completed, Failed, Cancelled }

    public class TransferProgressInfo
    {
        public double Progress { get; set; }
        public long TransferredBytes { get; set; }
        public long TotalBytes { get; set; }

        /// <summary>
        /// TotalBytes defaults to 0 when the size is unknown, so callers should not divide by it
        /// without checking.
        /// </summary>
        public TransferProgressInfo(double progress, long transferredBytes, long totalBytes = 0)
        {
            Progress = progress;
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }
    }
}
