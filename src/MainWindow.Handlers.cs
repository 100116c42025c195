/*
 * Runs the main window of a file client: a remote pane served by a RemoteClient, a local pane over
 * the file system, a transfer queue, saved server profiles, settings, licence unlocking and update
 * notices. The constructor builds the UI and then starts loading config and profiles without
 * awaiting them, so handlers can run while defaults are still in place. Connecting creates one
 * RemoteClient for browsing and a TransferQueue that opens its own clients from the same profile.
 * Both stay null while disconnected, and most handlers return early in that case. Transfers are
 * planned as TransferJob lists, either by hand or by SyncService, and run through
 * RunTransfersAsync; the caller then refreshes the affected pane. Log entries and queue events
 * reach the bound controls through DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DradaNo.Helpers;
using DradaNo.Models;
using DradaNo.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
#nullable enable
namespace DradaNo;

/// <summary>
/// The window's state and handlers; the work itself is done by the services.
/// </summary>
public sealed partial class MainWindow
{
    private readonly ConfigService _configService = new();
    private readonly ProfileStorageService _profileStorage = new();
    private readonly PinStore _pins = new();
    private readonly UpdateService _updates = new();
    private readonly ObservableCollection<LogEntry> _logEntries = new();
    /// <summary>
    /// LoadAsync replaces this object. Log and the settings handler read its sections, so until
    /// loading finishes they see the defaults of a new AppConfig.
    /// </summary>
    private AppConfig _config = new();
    private List<FtpProfile> _profiles = new();
    /// <summary>
    /// The browsing connection. It is non-null only after a successful connect and until
    /// disconnect, and it is the check most handlers make before touching the remote side.
    /// </summary>
    private RemoteClient? _client;
    /// <summary>
    /// Created alongside _client on connect and dropped with it; it opens its own connections
    /// through the factory it is given.
    /// </summary>
    private TransferQueue? _queue;
    /// <summary>
    /// Path of the remote listing on screen. It changes only after a listing succeeds, so a failed
    /// navigation leaves both the pane and this value unchanged.
    /// </summary>
    private string _remotePath = "/";
    /// <summary>
    /// Set by ShowLocal to the full path of the last folder listed successfully; empty until then.
    /// </summary>
    private string _localPath = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        Title = "DradaNo";
        LogListView.ItemsSource = _logEntries;
        RemoteListView.SelectionMode = ListViewSelectionMode.Extended;
        LocalListView.SelectionMode = ListViewSelectionMode.Extended;
        // Starts on the first protocol entry, which SelectedProtocol maps to FtpProtocol value 0.
        EncryptionComboBox.SelectedIndex = 0;
        UpdateConnectionState(false, false);
        // The local pane is listed synchronously, before LoadAsync begins.
        ShowLocal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // The constructor cannot await, so the window appears with a default config and no
        // profiles until this completes.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        _config = await _configService.LoadAsync();
        // Maps parallelism to a combo index: the value is clamped to 1..5 and reduced by one. For
        // example, 3 selects index 2, and 9 is clamped to 5 and selects index 4.
        ParallelTransfersComboBox.SelectedIndex = Math.Clamp(_config.Transfer.Parallelism, 1, 5) - 1;
        _profiles = await _profileStorage.LoadProfilesAsync();
        // Fills the saved-server list with nothing selected.
        RefreshProfiles(null);
        // The update check runs only when it is enabled and a manifest address is set; any failure
        // is reported inside CheckForUpdateAsync itself.
        if (_config.Update.CheckAtStartup && !string.IsNullOrWhiteSpace(_config.Update.ManifestUrl))
            await CheckForUpdateAsync();
    }

    // ---------------------------------------------------------------- log

    /// <summary>Called from any thread; entries below the Settings log level are dropped.</summary>
    private void Log(LogEntry entry)
    {
        // Turns the configured level name into a minimum rank. An unknown or missing name gives 0,
        // which lets every entry through. With "warn" the threshold is 2, so an entry whose
        // LevelOf rank is 1 is dropped.
        var threshold = _config.Logging.Level switch { "info" => 1, "warn" or "warning" => 2, "error" => 3, _ => 0 };
        // The add is queued through DispatcherQueue because _logEntries is bound to LogListView
        // and this method may run off the UI thread.
        if (LogEntry.LevelOf(entry.Type) >= threshold)
            DispatcherQueue.TryEnqueue(() => _logEntries.Add(entry));
    }

    private void Log(LogType type, string message) => Log(new LogEntry { Type = type, Message = message });

    private void CopyLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies one line per stored entry: timestamp, tag and message separated by spaces.
        // Entries filtered out by level were never stored and are not copied.
        var package = new DataPackage();
        package.SetText(string.Join(Environment.NewLine, _logEntries.Select(l => $"{l.FormattedTimestamp} {l.Tag} {l.Message}")));
        Clipboard.SetContent(package);
    }

    /// <summary>
    /// Clears only the displayed list; the level setting is unaffected.
    /// </summary>
    private void ClearLogButton_Click(object sender, RoutedEventArgs e) => _logEntries.Clear();

    private async void RawCommandTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
            await SendRawCommandAsync();
    }

    private async void SendRawCommandButton_Click(object sender, RoutedEventArgs e) => await SendRawCommandAsync();

    private async Task SendRawCommandAsync()
    {
        // Trimmed so that a line of spaces counts as empty and is never sent.
        var command = RawCommandTextBox.Text.Trim();
        // While disconnected nothing is sent, and the box keeps its text because it is cleared
        // only after this check.
        if (_client == null || command.Length == 0) return;
        // Cleared before the await so the next command can be typed while this one runs.
        RawCommandTextBox.Text = string.Empty;
        try
        {
            // The client logs the command and its reply.
            await _client.ExecuteAsync(command);
        }
        catch (Exception ex)
        {
            // The error is logged with the command as a prefix; the typed text is not put back.
            Log(LogType.Error, $"{command}: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------- connection

    private void EncryptionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        PortTextBox.Text = FtpProfile.DefaultPort(SelectedProtocol).ToString();

    /// <summary>
    /// Casts the combo index straight to FtpProtocol, so the combo's item order must match the enum
    /// order. Math.Max turns the -1 of an empty selection into 0.
    /// </summary>
    private FtpProtocol SelectedProtocol => (FtpProtocol)Math.Max(0, EncryptionComboBox.SelectedIndex);

    private void ClearConnectionFieldsButton_Click(object sender, RoutedEventArgs e)
    {
        // Deselecting the saved server first stops SelectedProfile from supplying a key file or
        // start folder on the next connect.
        ProfileComboBox.SelectedIndex = -1;
        HostTextBox.Text = UsernameTextBox.Text = PasswordBox.Password = string.Empty;
        EncryptionComboBox.SelectedIndex = 0;
        // Resets the port to the first protocol's default, matching the reset combo.
        PortTextBox.Text = FtpProfile.DefaultPort(FtpProtocol.Ftp).ToString();
    }

    /// <summary>
    /// A single button toggles the connection. If a client exists it disconnects. Otherwise it
    /// builds a profile from the fields and connects, and it keeps the client and creates the queue
    /// only if that succeeds.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_client != null)
        {
            await DisconnectAsync();
            return;
        }

        // Key file, passphrase and start folder come from the chosen saved server.
        var chosen = SelectedProfile;
        // Host, protocol, port, user and password come from the fields, so edits made after
        // picking a server take effect without saving. With no server picked, the start folder is
        // "/" and the key fields are empty.
        var profile = ReadFields(new FtpProfile
        {
            RemotePath = chosen?.RemotePath ?? "/",
            SshKeyFilePath = chosen?.SshKeyFilePath ?? string.Empty,
            SshKeyPassphrase = chosen?.SshKeyPassphrase ?? string.Empty,
        });
        // Shows the spinner and disables the button, so a second click cannot start another
        // attempt while ConnectAsync runs.
        UpdateConnectionState(true, false);
        var client = new RemoteClient(profile, _config, _pins, Log);
        try
        {
            await client.ConnectAsync();
        }
        catch (Exception ex)
        {
            Log(LogType.Error, $"Connection failed: {ex.Message}");
            // _client stays null, so the next click tries to connect again.
            UpdateConnectionState(false, false);
            return;
        }
        // Stored only after ConnectAsync returns, so a non-null _client always means a session
        // that connected.
        _client = client;
        // The factory captures this profile, so every queue connection uses the same host,
        // credentials and key even if the fields are edited later.
        _queue = new TransferQueue(() => new RemoteClient(profile, _config, _pins, Log), _config, Log);
        // Both events are posted through DispatcherQueue, so the queue and progress controls are
        // only updated on the UI thread.
        _queue.JobChanged += _ => DispatcherQueue.TryEnqueue(ShowQueue);
        _queue.ProgressChanged += progress => DispatcherQueue.TryEnqueue(() => ShowProgress(progress));
        UpdateConnectionState(false, true);
        // An empty saved folder falls back to the root.
        await ShowRemoteAsync(string.IsNullOrEmpty(profile.RemotePath) ? "/" : profile.RemotePath);
    }

    private async Task DisconnectAsync()
    {
        // Cancels queued and running transfers before the client is released.
        _queue?.CancelAll();
        if (_client != null)
            await _client.DisposeAsync();
        // Clearing both references puts every handler back into its disconnected behaviour.
        _client = null;
        _queue = null;
        Log(LogType.Info, "Disconnected");
        UpdateConnectionState(false, false);
        RemoteListView.ItemsSource = null;
        RemoteEmptyState.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Drives the spinner, button and status badge from two flags. For the button text, connecting
    /// takes priority over connected, and the button is disabled only while connecting.
    /// </summary>
    private void UpdateConnectionState(bool connecting, bool connected)
    {
        ConnectingProgressRing.IsActive = connecting;
        ConnectingProgressRing.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
        ConnectButtonIcon.Glyph = connected ? "\uE711" : "\uE703";
        ConnectButtonText.Text = connecting ? "Connecting..." : connected ? "Disconnect" : "Connect";
        ConnectButton.IsEnabled = !connecting;
        // The status text reads the host box at the moment of the call, not the profile used to
        // connect.
        ConnectionStatusText.Text = connected ? $"Connected to {HostTextBox.Text}" : "Not connected";
        ConnectionStatusBadge.Background = new SolidColorBrush(connected ? Colors.SeaGreen : Colors.Gray);
    }

    private FtpProfile ReadFields(FtpProfile profile)
    {
        profile.Host = HostTextBox.Text.Trim();
        profile.Protocol = SelectedProtocol;
        // A port that does not parse falls back to the selected protocol's default. So "abc" gives
        // the default, while "0" or "-1" parse and are kept as typed.
        profile.Port = int.TryParse(PortTextBox.Text, out var port) ? port : FtpProfile.DefaultPort(profile.Protocol);
        profile.Username = UsernameTextBox.Text.Trim();
        profile.Password = PasswordBox.Password;
        // A name is generated only when the profile has none, so updating a saved server keeps its
        // name; a new one is named in the form Username@Host.
        if (string.IsNullOrEmpty(profile.Name))
            profile.Name = $"{profile.Username}@{profile.Host}";
        return profile;
    }

    // ---------------------------------------------------------------- remote pane

    private async Task ShowRemoteAsync(string path)
    {
        if (_client == null) return;
        try
        {
            var items = await _client.ListAsync(path);
            // Checked before the parent row is added, so a folder whose only row is ".." still
            // shows the empty-state panel.
            RemoteEmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Every folder except "/" gets a ".." row pointing at its parent. The row is marked
            // IsParentDirectory so that selection-based actions skip it.
            if (path != "/")
                items.Insert(0, new FtpItem { Name = "..", FullPath = RemoteClient.ParentOf(path), IsDirectory = true, IsParentDirectory = true });
            _remotePath = path;
            RemotePathTextBox.Text = path;
            RemoteListView.ItemsSource = items;
        }
        catch (Exception ex)
        {
            // On failure the previous listing, path and path box remain.
            Log(LogType.Error, $"Listing {path} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Leaves out the ".." row, so no operation can target the parent folder through it.
    /// </summary>
    private List<FtpItem> SelectedRemote() => RemoteListView.SelectedItems.OfType<FtpItem>().Where(i => !i.IsParentDirectory).ToList();

    /// <summary>
    /// Reads the item from the data context of the element under the tap; the result is null when
    /// the tap is outside a row.
    /// </summary>
    private static FtpItem? TappedItem(DoubleTappedRoutedEventArgs e) => (e.OriginalSource as FrameworkElement)?.DataContext as FtpItem;

    private async void RemotePathTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
            await ShowRemoteAsync(RemotePathTextBox.Text.Trim());
    }

    private async void RemoteGoButton_Click(object sender, RoutedEventArgs e) => await ShowRemoteAsync(RemotePathTextBox.Text.Trim());

    private async void RemoteUpButton_Click(object sender, RoutedEventArgs e) => await ShowRemoteAsync(RemoteClient.ParentOf(_remotePath));

    private async void RemoteRefreshButton_Click(object sender, RoutedEventArgs e) => await ShowRemoteAsync(_remotePath);

    private async void RemoteListView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Taps outside a row, and any tap while disconnected, are ignored.
        if (TappedItem(e) is not FtpItem item || _client == null) return;
        // Folders, including the ".." row, are opened; files are offered for download.
        if (item.IsDirectory)
        {
            await ShowRemoteAsync(item.FullPath);
            return;
        }
        // Asks where to save the single file, suggesting its name and extension. If the picker
        // returns null, nothing is queued.
        var file = await StoragePickerHelper.PickSaveFileAsync(this, item.Name, Path.GetExtension(item.Name));
        if (file != null)
            await RunTransfersAsync(new List<TransferJob> { new() { Direction = TransferDirection.Download, RemotePath = item.FullPath, LocalPath = file.Path, Size = item.Size } });
    }

    private async void DownloadSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null) return;
        var jobs = new List<TransferJob>();
        try
        {
            foreach (var item in SelectedRemote())
            {
                // Each selected item is placed under the current local folder with its own name.
                var localPath = Path.Combine(_localPath, item.Name);
                // Folders are expanded by SyncService into jobs. The false passed here differs
                // from the true that SyncAsync passes for whole-folder mirroring.
                if (item.IsDirectory)
                    jobs.AddRange(await SyncService.PlanDownloadAsync(_client, item.FullPath, localPath, false));
                else
                    jobs.Add(new TransferJob { Direction = TransferDirection.Download, RemotePath = item.FullPath, LocalPath = localPath, Size = item.Size });
            }
        }
        catch (Exception ex)
        {
            // The only handling is this log entry, so any jobs planned before the exception still
            // run below.
            Log(LogType.Error, $"Download failed: {ex.Message}");
        }
        await RunTransfersAsync(jobs);
        // Refreshes the local pane to show the downloaded files.
        ShowLocal(_localPath);
    }

    private async void NewRemoteFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs only while connected. AskAsync returns null for Cancel or blank input, which ends
        // it here. The folder is created inside the current remote folder.
        if (_client != null && await AskAsync("New folder", string.Empty) is string name)
            await RemoteOperationAsync($"Created folder {name}", c => c.CreateFolderAsync(RemoteClient.Combine(_remotePath, name)));
    }

    private async void RenameRemoteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the first selected item is renamed, and it stays in the same parent folder under
        // the new name.
        if (SelectedRemote().FirstOrDefault() is FtpItem item && await AskAsync($"Rename {item.Name}", item.Name) is string name)
            await RemoteOperationAsync($"Renamed {item.Name} to {name}", c => c.RenameAsync(item.FullPath, RemoteClient.Combine(RemoteClient.ParentOf(item.FullPath), name)));
    }

    private async void PermissionsRemoteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedRemote();
        // The suggested mode follows the first selected item: 755 for a folder, 644 for a file.
        if (items.Count == 0 || await AskAsync("Permissions (octal, e.g. 755)", items[0].IsDirectory ? "755" : "644") is not string text) return;
        // int.TryParse reads the digits as a decimal number, so "755" becomes the int 755 and
        // "rwx" is rejected; ChmodAsync receives that value unchanged.
        if (!int.TryParse(text, out var mode))
        {
            Log(LogType.Error, $"Not a permission mode: {text}");
            return;
        }
        await RemoteOperationAsync($"Changed permissions to {text}", async c =>
        {
            // Items are changed in turn. The first exception ends the loop, so later items are not
            // changed, and RemoteOperationAsync logs the error.
            foreach (var item in items)
                await c.ChmodAsync(item.FullPath, mode);
        });
    }

    private async void ChangeOwnerRemoteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedRemote();
        // The owner text is passed unchanged to the call for each item.
        if (items.Count == 0 || await AskAsync("New owner (user id on SFTP)", string.Empty) is not string owner) return;
        await RemoteOperationAsync($"Asked to change the owner to {owner}", async c =>
        {
            foreach (var item in items)
                await c.ChownAsync(item.FullPath, owner);
        });
    }

    private async void DeleteRemoteSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        var items = SelectedRemote();
        // The confirmation lists every selected name. IsDirectory is passed on so DeleteAsync can
        // treat folders differently from files.
        if (items.Count == 0 || !await ConfirmAsync("Delete", $"Delete {string.Join(", ", items.Select(i => i.Name))} and everything inside?")) return;
        await RemoteOperationAsync($"Deleted {items.Count} item(s)", async c =>
        {
            foreach (var item in items)
                await c.DeleteAsync(item.FullPath, item.IsDirectory);
        });
    }

    /// <summary>
    /// Runs one action on the browsing client and logs either the success text or the exception
    /// message. In both cases it then reloads the current folder, so the pane shows any changes
    /// made before a failure.
    /// </summary>
    private async Task RemoteOperationAsync(string done, Func<RemoteClient, Task> operation)
    {
        if (_client == null) return;
        try
        {
            await operation(_client);
            Log(LogType.Success, done);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, ex.Message);
        }
        await ShowRemoteAsync(_remotePath);
    }

    // ---------------------------------------------------------------- local pane and transfers

    private void ShowLocal(string path)
    {
        try
        {
            // Lists first, so _localPath changes only on success. GetFullPath normalises relative
            // or dotted input; for example "C:\Temp\.." is stored as "C:\".
            var items = LocalFileService.List(path);
            _localPath = Path.GetFullPath(path);
            LocalPathTextBox.Text = _localPath;
            LocalListView.ItemsSource = items;
        }
        catch (Exception ex)
        {
            Log(LogType.Error, $"Listing {path} failed: {ex.Message}");
        }
    }

    private void LocalPathTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
            ShowLocal(LocalPathTextBox.Text.Trim());
    }

    private void LocalGoButton_Click(object sender, RoutedEventArgs e) => ShowLocal(LocalPathTextBox.Text.Trim());

    private void LocalUpButton_Click(object sender, RoutedEventArgs e)
    {
        // GetParent returns null at a drive root, where the button does nothing.
        if (Directory.GetParent(_localPath) is DirectoryInfo parent)
            ShowLocal(parent.FullName);
    }

    private void LocalRefreshButton_Click(object sender, RoutedEventArgs e) => ShowLocal(_localPath);

    private async void LocalBrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (await StoragePickerHelper.PickFolderAsync(this) is { } folder)
            ShowLocal(folder.Path);
    }

    private void LocalDesktopButton_Click(object sender, RoutedEventArgs e) => ShowLocal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

    private void LocalDocumentsButton_Click(object sender, RoutedEventArgs e) => ShowLocal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// Environment.SpecialFolder has no Downloads entry, so the path is built from the user profile
    /// folder.
    /// </summary>
    private void LocalDownloadsButton_Click(object sender, RoutedEventArgs e) =>
        ShowLocal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

    private void LocalListView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Only folders navigate; double-tapping a local file does nothing.
        if (TappedItem(e) is { IsDirectory: true } item)
            ShowLocal(item.FullPath);
    }

    /// <summary>
    /// Passes full local paths and leaves out any parent row, as the remote side does.
    /// </summary>
    private async void UploadSelectedButton_Click(object sender, RoutedEventArgs e) =>
        await UploadAsync(LocalListView.SelectedItems.OfType<FtpItem>().Where(i => !i.IsParentDirectory).Select(i => i.FullPath));

    private async void PickAndUploadFilesButton_Click(object sender, RoutedEventArgs e)
    {
        // The file picker opens only while connected.
        if (_client != null)
            await UploadAsync((await StoragePickerHelper.PickFilesAsync(this)).Select(f => f.Path));
    }

    private async Task UploadAsync(IEnumerable<string> paths)
    {
        if (_client == null) return;
        var jobs = new List<TransferJob>();
        try
        {
            foreach (var path in paths)
            {
                // Each path goes into the current remote folder under its own file name.
                var remotePath = RemoteClient.Combine(_remotePath, Path.GetFileName(path));
                // Folders are planned by SyncService. Anything else is treated as a file, and its
                // FileInfo length becomes the job size; that call throws if the file no longer
                // exists.
                if (Directory.Exists(path))
                    jobs.AddRange(await SyncService.PlanUploadAsync(_client, path, remotePath, false));
                else
                    jobs.Add(new TransferJob { Direction = TransferDirection.Upload, LocalPath = path, RemotePath = remotePath, Size = new FileInfo(path).Length });
            }
        }
        catch (Exception ex)
        {
            // Jobs planned before the failure still run below.
            Log(LogType.Error, $"Upload failed: {ex.Message}");
        }
        await RunTransfersAsync(jobs);
        await ShowRemoteAsync(_remotePath);
    }

    private async void SyncUpButton_Click(object sender, RoutedEventArgs e) => await SyncAsync(true);

    private async void SyncDownButton_Click(object sender, RoutedEventArgs e) => await SyncAsync(false);

    /// <summary>Mirrors the current local folder to the current remote folder (up) or back.</summary>
    private async Task SyncAsync(bool up)
    {
        if (_client == null) return;
        try
        {
            // The direction decides which planner runs. The true argument marks this as a
            // whole-folder mirror, unlike the false used for selected items.
            await RunTransfersAsync(up
                ? await SyncService.PlanUploadAsync(_client, _localPath, _remotePath, true)
                : await SyncService.PlanDownloadAsync(_client, _remotePath, _localPath, true));
        }
        catch (Exception ex)
        {
            Log(LogType.Error, $"Sync failed: {ex.Message}");
        }
        // Refreshes the side that was written to, even after a failure.
        if (up) await ShowRemoteAsync(_remotePath);
        else ShowLocal(_localPath);
    }

    private async Task RunTransfersAsync(List<TransferJob> jobs)
    {
        // An empty plan, or no queue, returns before any status text changes.
        if (_queue == null || jobs.Count == 0) return;
        // The combo index is one less than the worker count, so the third entry runs 3 transfers
        // at once. It is read on every run, so a change applies to the next batch.
        _queue.Parallelism = ParallelTransfersComboBox.SelectedIndex + 1;
        TransferStatusLabel.Text = $"Transferring {jobs.Count} file(s)";
        await _queue.RunAsync(jobs);
        // Shows "Done" only when every job in this batch ended Completed; a failed or cancelled
        // job gives the second text.
        TransferStatusLabel.Text = jobs.All(j => j.State == JobState.Completed) ? "Done" : "Finished; see the queue";
        ShowQueue();
    }

    private void ShowQueue()
    {
        if (_queue == null) return;
        // Copies the jobs to strings while holding a lock on the job list, so the binding gets a
        // separate snapshot rather than the live list.
        lock (_queue.Jobs)
            QueueListView.ItemsSource = _queue.Jobs.Select(j => j.ToString()).ToList();
        QueueSummaryText.Text = _queue.Summary;
    }

    private void ShowProgress(TransferProgressInfo progress)
    {
        TransferProgressBar.Value = progress.Progress;
        TransferProgressText.Text = $"{FtpItem.FormatBytes(progress.TransferredBytes)} of {FtpItem.FormatBytes(progress.TotalBytes)}";
    }

    private void CancelTransferButton_Click(object sender, RoutedEventArgs e)
    {
        _queue?.CancelAll();
        // Set at once, before cancellation completes. When its await returns, RunTransfersAsync
        // overwrites this with its final text.
        TransferStatusLabel.Text = "Cancelled";
    }

    // ---------------------------------------------------------------- saved servers

    private FtpProfile? SelectedProfile =>
        ProfileComboBox.SelectedIndex >= 0 && ProfileComboBox.SelectedIndex < _profiles.Count ? _profiles[ProfileComboBox.SelectedIndex] : null;

    /// <summary>
    /// Rebuilds the combo from _profiles in the same order, so a combo index is also a _profiles
    /// index. IndexOf returns -1 for a profile that is not in the list, which leaves nothing
    /// selected.
    /// </summary>
    private void RefreshProfiles(FtpProfile? select)
    {
        ProfileComboBox.ItemsSource = _profiles.Select(p => p.Name).ToList();
        ProfileComboBox.SelectedIndex = select == null ? -1 : _profiles.IndexOf(select);
    }

    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedProfile is not FtpProfile profile) return;
        HostTextBox.Text = profile.Host;
        // If this raises EncryptionComboBox_SelectionChanged, that handler writes the default
        // port, so the saved port is set afterwards.
        EncryptionComboBox.SelectedIndex = (int)profile.Protocol;
        PortTextBox.Text = profile.Port.ToString();
        UsernameTextBox.Text = profile.Username;
        // Key file, passphrase and folder stay in the profile; ConnectButton_Click reads them
        // through SelectedProfile.
        PasswordBox.Password = profile.Password;
    }

    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // With a server selected, its entry is overwritten in place; with none, a new entry is
        // appended. The whole list is then saved.
        var profile = SelectedProfile;
        if (profile == null)
            _profiles.Add(profile = new FtpProfile());
        ReadFields(profile);
        await _profileStorage.SaveProfilesAsync(_profiles);
        RefreshProfiles(profile);
        Log(LogType.Success, $"Saved {profile.Name}");
    }

    private async void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile is not FtpProfile profile) return;
        // Removed by reference, then the remaining list is saved.
        _profiles.Remove(profile);
        await _profileStorage.SaveProfilesAsync(_profiles);
        RefreshProfiles(null);
    }

    private async void AddServerButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = new FtpProfile();
        // A cancelled dialog adds nothing; the profile is appended only after Save.
        if (!await EditProfileAsync(profile, "Add server")) return;
        _profiles.Add(profile);
        await _profileStorage.SaveProfilesAsync(_profiles);
        RefreshProfiles(profile);
    }

    private async void SiteManagerButton_Click(object sender, RoutedEventArgs e)
    {
        // A local function so the list can be rebuilt from the current _profiles after a deletion.
        List<string> Names() => _profiles.Select(p => $"{p.Name}  ({p.Protocol}, {p.Host}:{p.Port})").ToList();
        var list = new ListView { ItemsSource = Names() };
        var delete = new Button { Content = "Delete" };
        // Delete works inside the open dialog. It removes by list index, which matches _profiles
        // because Names keeps the same order, then saves and rebuilds both lists.
        delete.Click += async (s, args) =>
        {
            if (list.SelectedIndex < 0) return;
            _profiles.RemoveAt(list.SelectedIndex);
            await _profileStorage.SaveProfilesAsync(_profiles);
            list.ItemsSource = Names();
            RefreshProfiles(null);
        };
        var panel = new StackPanel();
        panel.Children.Add(list);
        panel.Children.Add(delete);
        // Primary is Use, Secondary is Edit and None is Close; the result decides what happens to
        // the selected entry.
        var result = await Dialog("Site manager", panel, "Use", "Close", "Edit").ShowAsync();
        // Close, or no selection, leaves the main window unchanged.
        if (result == ContentDialogResult.None || list.SelectedIndex < 0) return;
        var profile = _profiles[list.SelectedIndex];
        // Edit saves all profiles only if its dialog was saved. Use only selects the profile in
        // the main combo, and its selection handler then fills the fields.
        if (result == ContentDialogResult.Secondary)
        {
            if (!await EditProfileAsync(profile, "Edit server")) return;
            await _profileStorage.SaveProfilesAsync(_profiles);
        }
        RefreshProfiles(profile);
    }

    /// <summary>
    /// Changes the profile only when Save is chosen, so Cancel leaves it untouched. Returns whether
    /// it was saved.
    /// </summary>
    private async Task<bool> EditProfileAsync(FtpProfile profile, string title)
    {
        var name = new TextBox { Header = "Name", Text = profile.Name };
        var host = new TextBox { Header = "Host", Text = profile.Host };
        // Shares the items of the main protocol combo, so the same index-to-FtpProtocol mapping
        // applies.
        var protocol = new ComboBox { Header = "Protocol", ItemsSource = EncryptionComboBox.ItemsSource, SelectedIndex = (int)profile.Protocol };
        var port = new TextBox { Header = "Port", Text = profile.Port.ToString() };
        // Changing the protocol rewrites the port with that protocol's default, as in the main
        // window.
        protocol.SelectionChanged += (s, e) => port.Text = FtpProfile.DefaultPort((FtpProtocol)protocol.SelectedIndex).ToString();
        var user = new TextBox { Header = "Username", Text = profile.Username };
        var password = new PasswordBox { Header = "Password", Password = profile.Password };
        var remotePath = new TextBox { Header = "Remote folder", Text = profile.RemotePath };
        var keyFile = new TextBox { Header = "SSH key file", Text = profile.SshKeyFilePath };
        var browse = new Button { Content = "Browse" };
        browse.Click += async (s, e) =>
        {
            if (await StoragePickerHelper.PickKeyFileAsync(this) is { } file)
                keyFile.Text = file.Path;
        };
        var passphrase = new PasswordBox { Header = "Key passphrase", Password = profile.SshKeyPassphrase };
        var panel = new StackPanel();
        foreach (var child in new UIElement[] { name, host, protocol, port, user, password, remotePath, Row(keyFile, browse), passphrase })
            panel.Children.Add(child);

        if (await Dialog(title, new ScrollViewer { Content = panel }, "Save", "Cancel").ShowAsync() != ContentDialogResult.Primary)
            return false;
        // Math.Max turns no selection (-1) into protocol 0.
        profile.Protocol = (FtpProtocol)Math.Max(0, protocol.SelectedIndex);
        profile.Host = host.Text.Trim();
        profile.Port = int.TryParse(port.Text, out var number) ? number : FtpProfile.DefaultPort(profile.Protocol);
        profile.Username = user.Text.Trim();
        profile.Password = password.Password;
        // A blank folder becomes the root.
        profile.RemotePath = string.IsNullOrWhiteSpace(remotePath.Text) ? "/" : remotePath.Text.Trim();
        profile.SshKeyFilePath = keyFile.Text.Trim();
        profile.SshKeyPassphrase = passphrase.Password;
        // A blank name is generated as Username@Host from the values just read.
        profile.Name = string.IsNullOrWhiteSpace(name.Text) ? $"{profile.Username}@{profile.Host}" : name.Text.Trim();
        return true;
    }

    // ---------------------------------------------------------------- settings, about, updates

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = new SettingsWindow(_pins);
        settings.Closed += (s, args) =>
        {
            // If the Saved flag is false, nothing is copied.
            if (!settings.Saved) return;
            // Copied into the live config, which the connections and the queue read as they go.
            _config.Transfer = settings.Config.Transfer;
            _config.Connection = settings.Config.Connection;
            _config.Security = settings.Config.Security;
            _config.Logging = settings.Config.Logging;
            _config.Update = settings.Config.Update;
            // The parallel combo is set from the new settings, and the next RunTransfersAsync
            // reads it.
            ParallelTransfersComboBox.SelectedIndex = Math.Clamp(_config.Transfer.Parallelism, 1, 5) - 1;
        };
        settings.Activate();
    }

    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var unlocked = PayPalPaymentService.IsUnlocked();
        var text = $"DradaNo {UpdateService.CurrentVersion}\nAn FTP, FTPS and SFTP client.\n\nLicence: {(unlocked ? "full version" : "not unlocked")}";
        // Once unlocked the primary text is empty, and ContentDialog hides a button with empty
        // text, so only Close remains.
        if (await Dialog("About", text, unlocked ? string.Empty : "Unlock", "Close").ShowAsync() == ContentDialogResult.Primary)
            await UnlockAsync();
    }

    private async Task UnlockAsync()
    {
        var clientId = Environment.GetEnvironmentVariable("DRADANO_PAYPAL_CLIENT_ID");
        // Without a client id in the environment, purchasing is not offered.
        if (string.IsNullOrEmpty(clientId))
        {
            await Dialog("Unlock", "Purchasing is not available in this build.", string.Empty, "Close").ShowAsync();
            return;
        }
        string message;
        try
        {
            // The service fetches its token synchronously in its constructor: keep that off the UI thread.
            var payments = await Task.Run(() => new PayPalPaymentService(clientId, Environment.GetEnvironmentVariable("DRADANO_PAYPAL_CLIENT_SECRET") ?? string.Empty));
            var orderId = await payments.CreateOrderAsync();
            // A null order id is reported as a failed order, and the browser is not opened.
            if (orderId == null)
            {
                message = "The order could not be created. Try again later.";
            }
            else
            {
                // Checkout opens in the default browser. The app then waits for the user to
                // confirm before capturing, and Cancel returns without any message.
                await Launcher.LaunchUriAsync(new Uri(payments.GetCheckoutUrl(orderId)));
                if (await Dialog("Unlock", "Complete the payment in your browser, then choose \"I have paid\".", "I have paid", "Cancel").ShowAsync() != ContentDialogResult.Primary)
                    return;
                // && skips SaveLicense when CaptureOrderAsync returns false, so the licence is
                // saved only after a successful capture.
                message = await payments.CaptureOrderAsync(orderId) && payments.SaveLicense(string.Empty, orderId)
                    ? "Thank you. DradaNo is unlocked."
                    : "The payment is not complete.";
            }
        }
        catch (Exception ex)
        {
            // An exception from creating the service, ordering, launching or capturing ends in
            // this one message.
            message = $"The purchase failed: {ex.Message}";
        }
        await Dialog("Unlock", message, string.Empty, "Close").ShowAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var manifest = await _updates.CheckAsync(_config.Update.ManifestUrl);
            // A null manifest means there is no update to offer, and nothing is shown.
            if (manifest == null) return;
            var install = new Button { Content = "Download and install" };
            install.Click += async (s, e) =>
            {
                // Disabled on the first click so the download cannot start twice; it stays
                // disabled after a failure.
                install.IsEnabled = false;
                try
                {
                    NotificationBar.Message = $"Downloading version {manifest.Version}...";
                    // Downloads the update, starts the installer and closes this window. A failure
                    // is reported in the same bar and the window stays open.
                    UpdateService.StartInstaller(await _updates.DownloadAsync(manifest));
                    Close();
                }
                catch (Exception ex)
                {
                    Notify(InfoBarSeverity.Error, "Update failed", ex.Message, null);
                }
            };
            Notify(InfoBarSeverity.Informational, "Update available", $"Version {manifest.Version} is available (installed {UpdateService.CurrentVersion}).", install);
        }
        catch (Exception ex)
        {
            Notify(InfoBarSeverity.Warning, "Update check failed", ex.Message, null);
        }
    }

    private void Notify(InfoBarSeverity severity, string title, string message, ButtonBase? action)
    {
        // Reuses the single notification bar and replaces whatever it showed; a null action
        // removes any earlier button.
        NotificationBar.Severity = severity;
        NotificationBar.Title = title;
        NotificationBar.Message = message;
        NotificationBar.ActionButton = action;
        NotificationBar.IsOpen = true;
    }

    // ---------------------------------------------------------------- dialogs

    private ContentDialog Dialog(string title, object content, string primary, string close, string secondary = "") => new()
    {
        Title = title,
        Content = content,
        PrimaryButtonText = primary,
        SecondaryButtonText = secondary,
        CloseButtonText = close,
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = this.Content.XamlRoot,
    };

    /// <summary>The text typed, or null when cancelled or left empty.</summary>
    private async Task<string?> AskAsync(string title, string initial)
    {
        // The dialog's content is the text box itself. Whitespace-only input counts as cancelled,
        // and the returned text is trimmed.
        var box = new TextBox { Text = initial };
        var answer = await Dialog(title, box, "OK", "Cancel").ShowAsync();
        return answer == ContentDialogResult.Primary && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }

    /// <summary>
    /// The confirm button is labelled with the dialog's title, for example "Delete".
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string question) =>
        await Dialog(title, question, title, "Cancel").ShowAsync() == ContentDialogResult.Primary;
}
