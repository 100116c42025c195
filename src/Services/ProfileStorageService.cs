using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Reads and writes profiles.json under LocalApplicationData. The folder is created on
    /// construction.
    /// </summary>
    public class ProfileStorageService
    {
        private readonly string _filePath;

        public ProfileStorageService()
        {
            var directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DradaNo");
            Directory.CreateDirectory(directory);
            _filePath = Path.Combine(directory, "profiles.json");
        }

        /// <summary>
        /// A missing file or JSON null yields an empty list. Returned profiles hold plain-text
        /// secrets.
        /// </summary>
        public async Task<List<FtpProfile>> LoadProfilesAsync()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return GetDefaultProfiles();

                var json = await File.ReadAllTextAsync(_filePath);
                var profiles = JsonSerializer.Deserialize(json, AppJsonContext.Default.ListFtpProfile);
                if (profiles is null)
                    return GetDefaultProfiles();

                // Credentials persist DPAPI-sealed; plain text reaching this point is a legacy profile
                // that the next save rewrites sealed.
                foreach (var p in profiles)
                {
                    // Unprotect returns "" for values sealed on another account or machine, so
                    // those profiles load with blank credentials.
                    p.Password = SecretProtector.Unprotect(p.Password);
                    p.SshKeyPassphrase = SecretProtector.Unprotect(p.SshKeyPassphrase);
                }

                return profiles;
            }
            catch
            {
                // Keep the unreadable file aside so the next save doesn't destroy the saved servers.
                try { File.Copy(_filePath, _filePath + ".bak", true); } catch { }
                // Each failed load overwrites the .bak, so only the latest unreadable file is
                // kept.
                return GetDefaultProfiles();
            }
        }

        /// <summary>
        /// Saves copies, so the caller's objects keep plain text. Any FtpProfile property not
        /// listed below is dropped from the file.
        /// </summary>
        public async Task SaveProfilesAsync(List<FtpProfile> profiles)
        {
            try
            {
                // Persist credentials sealed to this user/machine; the caller's list keeps the live plain text.
                var sealedProfiles = profiles.Select(p => new FtpProfile
                {
                    Id = p.Id,
                    Name = p.Name,
                    Host = p.Host,
                    Port = p.Port,
                    Username = p.Username,
                    Password = SecretProtector.Protect(p.Password),
                    Protocol = p.Protocol,
                    RemotePath = p.RemotePath,
                    SshKeyFilePath = p.SshKeyFilePath,
                    SshKeyPassphrase = SecretProtector.Protect(p.SshKeyPassphrase)
                }).ToList();

                var json = JsonSerializer.Serialize(sealedProfiles, AppJsonContext.Default.ListFtpProfile);
                // Any error is swallowed, so the caller is never told a save failed.
                await File.WriteAllTextAsync(_filePath, json);
            }
            catch
            {
            }
        }

        private static List<FtpProfile> GetDefaultProfiles()
        {
            // Saved servers belong to the user, not the installer — nothing is pre-populated.
            return new List<FtpProfile>();
        }
    }
}
