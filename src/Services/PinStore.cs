/*
 * Keeps string-to-string certificate pins in memory and mirrors them to certpins.json under
 * LocalApplicationData\DradaNo, reading the file lazily on first use. Each of the four public
 * methods takes one lock and loads the file once through EnsureLoaded. Set and Clear then rewrite
 * the whole file through SaveUnsafe while still holding that lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Persisted certificate pin store, keyed by a caller-supplied string.
    /// </summary>
    public sealed class PinStore
    {
        private readonly string _filePath;
        private Dictionary<string, string> _pins;
        /// <summary>
        /// This flag is set before the file is read, so a failed load is never retried and the
        /// store simply starts empty.
        /// </summary>
        private bool _loaded;
        private readonly object _lock = new();

        public PinStore()
        {
            var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DradaNo");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "certpins.json");
            _pins = new Dictionary<string, string>();
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // A file that parses to null or has null Pins gives an empty dictionary. Any
                    // read or parse error also gives an empty dictionary, and the next Set or
                    // Clear overwrites the file.
                    _pins = JsonSerializer.Deserialize(json, AppJsonContext.Default.CertificatePinStore)?.Pins ?? new();
                }
            }
            catch
            {
                _pins = new();
            }
        }

        public string Get(string key)
        {
            lock (_lock) { EnsureLoaded(); return _pins.TryGetValue(key, out var fp) ? fp : null; }
        }

        public void Set(string key, string fingerprint)
        {
            lock (_lock) { EnsureLoaded(); _pins[key] = fingerprint; SaveUnsafe(); }
        }

        public Dictionary<string, string> GetAll()
        {
            // Returns a copy so callers can iterate it without holding the lock or seeing later
            // changes.
            lock (_lock) { EnsureLoaded(); return new Dictionary<string, string>(_pins); }
        }

        public int Clear()
        {
            // Returns the number of pins removed, for example 3 when three hosts were pinned, and
            // 0 on an empty store, which still rewrites the file.
            lock (_lock) { EnsureLoaded(); var count = _pins.Count; _pins.Clear(); SaveUnsafe(); return count; }
        }

        /// <summary>
        /// Must be called with _lock held, since it serializes the live dictionary.
        /// </summary>
        private void SaveUnsafe()
        {
            try
            {
                var store = new CertificatePinStore { Pins = _pins };
                var json = JsonSerializer.Serialize(store, AppJsonContext.Default.CertificatePinStore);
                File.WriteAllText(_filePath, json);
            }
            catch
            {
                // A failed save is ignored; never block on it.
            }
        }
    }
}
