using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DradaNo
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Set true only by Save; Cancel leaves it false, so the opener can tell whether to read
        /// Config.
        /// </summary>
        private bool _settingsSaved;
        public bool Saved { get => _settingsSaved; set => _settingsSaved = value; }

        private readonly Services.ConfigService _configService = new();
        private Models.AppConfig _config = new();
        private readonly Models.AppConfig _openedConfig;
        private List<Models.CertificatePin> _pinnedCerts = new();
        private readonly Services.PinStore _pinStore;

        public Models.AppConfig Config => _config;

        public SettingsWindow(Services.PinStore pinStore)
        {
            InitializeComponent();
            _pinStore = pinStore;
            // ApplyConfig writes into _config's sections in place, so the snapshot for Cancel
            // comes from a second load rather than a reference to _config.
            _config = _configService.LoadAsync().GetAwaiter().GetResult();
            _openedConfig = _configService.LoadAsync().GetAwaiter().GetResult();
            ParallelismCombo.Items.Add(new ComboBoxItem { Content = "1", Tag = 1 });
            ParallelismCombo.Items.Add(new ComboBoxItem { Content = "2", Tag = 2 });
            ParallelismCombo.Items.Add(new ComboBoxItem { Content = "3", Tag = 3 });
            ParallelismCombo.Items.Add(new ComboBoxItem { Content = "4", Tag = 4 });
            ParallelismCombo.Items.Add(new ComboBoxItem { Content = "5", Tag = 5 });

            // Items run 1 to 5 at indices 0 to 4: Parallelism 3 selects index 2, and 9 is capped
            // at index 4 ("5"). A value below 1 gives -1, no selection, and ApplyConfig then falls
            // back to 4.
            ParallelismCombo.SelectedIndex = Math.Min(_config.Transfer.Parallelism - 1, 4);

            // Retries
            RetriesCombo.Items.Add(new ComboBoxItem { Content = "0", Tag = 0 });
            RetriesCombo.Items.Add(new ComboBoxItem { Content = "1", Tag = 1 });
            RetriesCombo.Items.Add(new ComboBoxItem { Content = "2", Tag = 2 });
            RetriesCombo.Items.Add(new ComboBoxItem { Content = "3", Tag = 3 });
            // Items run 0 to 3, so the retry count is its own index.
            RetriesCombo.SelectedIndex = _config.Transfer.MaxRetries;

            // Segmented uploads
            SegmentedToggle.IsOn = _config.Transfer.SegmentedUploads;

            // Connection attempts
            ConnectAttemptsCombo.Items.Add(new ComboBoxItem { Content = "3", Tag = 3 });
            ConnectAttemptsCombo.SelectedIndex = Math.Min(_config.Connection.ConnectAttempts - 1, 0);

            // Cert validation
            CertValidationCombo.Items.Add(new ComboBoxItem { Content = "Trust on first use (recommended)", Tag = "tofu" });
            CertValidationCombo.Items.Add(new ComboBoxItem { Content = "Strict", Tag = "strict" });
            CertValidationCombo.Items.Add(new ComboBoxItem { Content = "Accept all (testing only)", Tag = "accept-all" });
            // Lower-cased so "Strict" or "ACCEPT-ALL" in the file still match; any other mode
            // selects index 0, trust on first use.
            string certMode = _config.Security.CertificateValidation.ToLowerInvariant();
            int certIndex = certMode == "accept-all" ? 2 : (certMode == "strict" ? 1 : 0);
            CertValidationCombo.SelectedIndex = certIndex;

            // Restrict algorithms
            RestrictAlgorithmsToggle.IsOn = _config.Security.RestrictAlgorithms;

            LogLevelCombo.Items.Add(new ComboBoxItem { Content = "Debug", Tag = "debug" });
            LogLevelCombo.Items.Add(new ComboBoxItem { Content = "Info", Tag = "info" });
            LogLevelCombo.Items.Add(new ComboBoxItem { Content = "Warning", Tag = "warn" });
            LogLevelCombo.Items.Add(new ComboBoxItem { Content = "Error", Tag = "error" });
            string logLevel = _config.Logging.Level.ToLowerInvariant();
            // "warning" is taken as another spelling of "warn"; an unknown level selects Debug.
            int logIndex = logLevel == "debug" ? 0 : logLevel == "info" ? 1 : logLevel == "warn" || logLevel == "warning" ? 2 : logLevel == "error" ? 3 : 0;
            LogLevelCombo.SelectedIndex = logIndex;

            // Segment counts 2 to 8 sit at indices 0 to 6, so the index is count minus 2: 4
            // selects index 2, and 12 is clamped to index 6 ("8").
            SegmentThresholdBox.Minimum = 1;
            SegmentThresholdBox.Value = _config.Transfer.SegmentThresholdMb;
            for (int segments = 2; segments <= 8; segments++)
                SegmentsCombo.Items.Add(new ComboBoxItem { Content = segments.ToString(), Tag = segments });
            SegmentsCombo.SelectedIndex = Math.Clamp(_config.Transfer.SegmentCount - 2, 0, 6);

            UpdateStartupToggle.IsOn = _config.Update.CheckAtStartup;
            UpdateUrlBox.Text = _config.Update.ManifestUrl;
            ConfigPathText.Text = _configService.ConfigPath;
            LoadPins();

            // Handlers are attached only after every control holds its loaded value, so setting up
            // the window does not trigger ApplyConfig and a save.
            ParallelismCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            RetriesCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            SegmentedToggle.Toggled += (s, e) => { ApplyConfig(); };
            SegmentThresholdBox.ValueChanged += (s, e) => { ApplyConfig(); };
            SegmentsCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            ConnectAttemptsCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            CertValidationCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            RestrictAlgorithmsToggle.Toggled += (s, e) => { ApplyConfig(); };
            LogLevelCombo.SelectionChanged += (s, e) => { ApplyConfig(); };
            UpdateStartupToggle.Toggled += (s, e) => { ApplyConfig(); };
        }

        /// <summary>
        /// Copies every control into _config and queues a save, so each change reaches the file at
        /// once. With nothing selected, the fallbacks are parallelism 4, retries 3, segments 4,
        /// attempts 3, "tofu" and "debug".
        /// </summary>
        private void ApplyConfig()
        {
            var parItem = ParallelismCombo.SelectedItem as ComboBoxItem;
            _config.Transfer.Parallelism = parItem?.Tag as int? ?? 4;

            var retItem = RetriesCombo.SelectedItem as ComboBoxItem;
            _config.Transfer.MaxRetries = retItem?.Tag as int? ?? 3;
            _config.Transfer.SegmentedUploads = SegmentedToggle.IsOn;
            // An empty NumberBox reports NaN; the previous threshold is kept then. The cast
            // truncates, so 2.7 becomes 2.
            if (!double.IsNaN(SegmentThresholdBox.Value)) _config.Transfer.SegmentThresholdMb = (int)SegmentThresholdBox.Value;
            _config.Transfer.SegmentCount = (SegmentsCombo.SelectedItem as ComboBoxItem)?.Tag as int? ?? 4;
            _config.Update.CheckAtStartup = UpdateStartupToggle.IsOn;
            // The URL box has no change handler, so its text is only picked up when some other
            // control changes or Save is pressed.
            _config.Update.ManifestUrl = UpdateUrlBox.Text.Trim();

            var ccItem = ConnectAttemptsCombo.SelectedItem as ComboBoxItem;
            _config.Connection.ConnectAttempts = ccItem?.Tag as int? ?? 3;

            string certTag = "tofu";
            if (CertValidationCombo.SelectedItem is ComboBoxItem cv) certTag = cv.Tag?.ToString() ?? "tofu";
            // Only the three known modes are stored; any other tag becomes "tofu".
            _config.Security.CertificateValidation = certTag switch { "accept-all" => "accept-all", "strict" => "strict", _ => "tofu" };
            _config.Security.RestrictAlgorithms = RestrictAlgorithmsToggle.IsOn;

            string logTag = "debug";
            if (LogLevelCombo.SelectedItem is ComboBoxItem logItem && logItem.Tag?.ToString() is { Length: > 0 } l) logTag = l;
            if (logTag != null)
            {
                _config.Logging.Level = logTag switch
                {
                    "debug" => "debug",
                    "info" => "info",
                    "warn" or "warning" => "warn",
                    "error" => "error",
                    _ => "debug"
                };
            }

            // ApplyConfig runs synchronously from event handlers, so the save is queued on the UI
            // dispatcher rather than awaited. Each change queues its own save.
            DispatcherQueue.TryEnqueue(async () => await UpdateConfigAndSaveAsync());
        }

        private void LoadButtonClick(object sender, RoutedEventArgs e)
        {
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            _config = await _configService.LoadAsync();
        }

        /// <summary>
        /// A failed save is reported in a dialog rather than thrown, so callers always carry on
        /// after it.
        /// </summary>
        private async Task UpdateConfigAndSaveAsync()
        {
            try
            {
                await _configService.SaveAsync(_config);
            }
            catch (Exception ex)
            {
                await new ContentDialog
                {
                    Title = "Error",
                    Content = "Failed to save settings: " + ex.Message,
                    PrimaryButtonText = "OK",
                    XamlRoot = this.Content?.XamlRoot,
                }.ShowAsync();
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Applying first also picks up the update URL, which has no handler of its own.
            ApplyConfig();
            await UpdateConfigAndSaveAsync();
            Saved = true;
            Close();
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Changes were saved as they were made; put back what was saved when the window opened.
            _config = _openedConfig;
            // The opening values are written back to disk, then read again into _config.
            await UpdateConfigAndSaveAsync();
            await LoadAsync();
            Saved = false;
            Close();
        }

        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateStatusText.Text = "Checking...";
            // The status text is set before the check is queued, so "Checking..." is shown while
            // the request runs.
            DispatcherQueue.TryEnqueue(async () =>
            {
                string url = UpdateUrlBox.Text.Trim();
                if (string.IsNullOrEmpty(url))
                {
                    UpdateStatusText.Text = "Update checking disabled (URL not set).";
                    return;
                }

                try
                {
                    using var client = new HttpClient();
                    client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("DradaNo", Models.AppConfig.Version.ToString()));
                    var json = await client.GetStringAsync(url);
                    // A null manifest, or a version string Version cannot parse, throws and ends
                    // in the catch below with its message shown.
                    var manifest = System.Text.Json.JsonSerializer.Deserialize<Models.UpdateManifest>(json);
                    if (string.IsNullOrEmpty(manifest.Version))
                    {
                        UpdateStatusText.Text = "Invalid update manifest format.";
                        return;
                    }

                    var current = Models.AppConfig.Version;
                    var latest = new Version(manifest.Version);
                    // Equal versions count as up to date. Version compares unset parts as lower,
                    // so "1.2" is older than "1.2.0".
                    if (current >= latest)
                    {
                        UpdateStatusText.Text = $"You are running version {Models.AppConfig.Version} - up to date.";
                        return;
                    }

                    UpdateStatusText.Text = $"New release available: {latest}!" +
                        "\nClick below for release notes and update options." +
                        $"\n(Installed: {current})";
                }
                catch (Exception ex)
                {
                    UpdateStatusText.Text = "Failed to check for updates: " + ex.Message;
                }
            });
        }

        private void ClearPinsButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the store the connections read as well as this window's list, so the next
            // connection to any server pins afresh.
            _pinStore.Clear();
            _pinnedCerts.Clear();
            PinsStatusText.Text = "No pinned certificates.";
        }

        private void LoadPins()
        {
            // Populate certificate pins from the store the connections use
            foreach (var kvp in _pinStore.GetAll())
            {
                _pinnedCerts.Add(new Models.CertificatePin
                {
                    ServerIdentifier = keyToServerId(kvp.Key),
                    Hash = kvp.Value,
                    Algorithm = "sha256",
                });
            }

            // With no pins, the status keeps whatever text it already had.
            if (_pinnedCerts.Count > 0)
                PinsStatusText.Text = $"Pinned: {_pinnedCerts.Count} trusted servers";
        }

        /// <summary>
        /// A bracketed key keeps its brackets and gets a single colon before the port:
        /// "[fe80::1]::22" becomes "[fe80::1]:22", and "[fe80::1]" stays as it is. Other keys, and
        /// a bracket that is never closed, are returned unchanged.
        /// </summary>
        private static string keyToServerId(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key.StartsWith("["))
            {
                int idx = key.IndexOf(']');
                if (idx > 0)
                {
                    var host = key.Substring(0, idx + 1);
                    var portStr = key.Substring(idx + 1).TrimStart(':');
                    return portStr.Length > 0 ? host + ":" + portStr : host;
                }
            }
            return key;
        }
    }
}
