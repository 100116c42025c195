using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    public class ConfigService
    {
        private static readonly SemaphoreSlim SaveLock = new(1, 1);

        public string ConfigPath { get; }

        public ConfigService()
        {
            var directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DradaNo");
            Directory.CreateDirectory(directory);
            ConfigPath = Path.Combine(directory, "config.json");
        }

        /// <summary>The saved config, or defaults when there is none or it can't be read.</summary>
        public async Task<AppConfig> LoadAsync()
        {
            try
            {
                // ConfigureAwait(false): the settings window waits on this from the UI thread.
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize(await File.ReadAllTextAsync(ConfigPath).ConfigureAwait(false), AppJsonContext.Default.AppConfig) ?? new AppConfig();
            }
            catch
            {
            }
            return new AppConfig();
        }

        public async Task SaveAsync(AppConfig config)
        {
            // One write at a time: the settings window saves on every change and again on Save.
            await SaveLock.WaitAsync();
            try { await File.WriteAllTextAsync(ConfigPath, JsonSerializer.Serialize(config, AppJsonContext.Default.AppConfig)); }
            finally { SaveLock.Release(); }
        }
    }
}
