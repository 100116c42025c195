/*
 * Describes one server connection: address, login, protocol, starting remote folder and, for SFTP,
 * an optional key file and passphrase. Each new profile gets a fresh 32-digit hex Id.
 */
using System;

namespace DradaNo.Models
{
    public enum FtpProtocol { Ftp, FtpsExplicit, FtpsImplicit, Sftp }

    public class FtpProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 21;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public FtpProtocol Protocol { get; set; } = FtpProtocol.Ftp;
        public string RemotePath { get; set; } = "/";
        public string SshKeyFilePath { get; set; } = string.Empty;
        public string SshKeyPassphrase { get; set; } = string.Empty;

        /// <summary>
        /// The usual port per protocol: 990 for implicit FTPS, 22 for SFTP, and 21 for plain FTP
        /// and explicit FTPS, which share the control port.
        /// </summary>
        public static int DefaultPort(FtpProtocol protocol) => protocol switch
        {
            FtpProtocol.FtpsImplicit => 990,
            FtpProtocol.Sftp => 22,
            _ => 21,
        };
    }
}
