using System;

namespace DradaNo.Models
{
    /// <summary>
    /// Root of the settings object. Every section starts as a fresh instance, so a section absent
    /// from loaded data keeps its defaults instead of being null.
    /// </summary>
    public class AppConfig
    {
        public TransferSettings Transfer { get; set; } = new();
        public ConnectionSettings Connection { get; set; } = new();
        public SecuritySettings Security { get; set; } = new();
        public LoggingSettings Logging { get; set; } = new();
        public UpdateSettings Update { get; set; } = new();

        /// <summary>Trust-on-first-use certificate pins.</summary>
        public CertificatePinStore CertificatePins { get; set; } = new();

        /// <summary>
        /// Static, so it belongs to the type rather than to a settings instance and is never
        /// written to or read from a serialized config.
        /// </summary>
        public static readonly Version Version = new(1, 0, 0);
    }

    public class TransferSettings
    {
        /// <summary>Files transferred concurrently in queue mode.</summary>
        public int Parallelism { get; set; } = 4;
        public int MaxRetries { get; set; } = 3;

        /// <summary>Upload large files as numbered parts.</summary>
        public bool SegmentedUploads { get; set; } = true;

        /// <summary>Only files at least this large (MB) are split; smaller ones use the plain direct path.</summary>
        public int SegmentThresholdMb { get; set; } = 8;

        /// <summary>How many parts a large file is split into when <see cref="SegmentedUploads"/> is on.</summary>
        public int SegmentCount { get; set; } = 4;
    }

    public class ConnectionSettings
    {
        public int ConnectAttempts { get; set; } = 3;
    }
}
