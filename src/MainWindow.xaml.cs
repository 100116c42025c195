/*
 * Builds the whole main window in code. The top rows hold connection fields and saved profiles,
 * the middle is a three-column browser (local pane, transfer buttons, remote pane), and transfer
 * progress and a collapsible log/queue panel sit below. InitializeComponent creates each control,
 * stores it in the matching field so the class's handlers can reach it, and wires its events. Row,
 * CreateMenuFlyout and the two template builders are the shared helpers it calls while composing
 * the tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
#nullable enable
namespace DradaNo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// These non-nullable fields are set only by InitializeComponent, so it must run before any
    /// handler reads them.
    /// </summary>
    private InfoBar NotificationBar;
    private Expander QueueExpander;
    private ListView LogListView;
    private TextBox RawCommandTextBox;
    private TextBlock QueueSummaryText;
    private ListView QueueListView;
    private TextBlock TransferStatusLabel;
    private ProgressBar TransferProgressBar;
    private TextBlock TransferProgressText;
    private ComboBox ParallelTransfersComboBox;
    private Button CancelTransferButton;
    private ListView RemoteListView;
    private StackPanel RemoteEmptyState;
    private Button DownloadSelectedButton;
    private Button NewRemoteFolderButton;
    private Button RenameRemoteSelectedButton;
    private Button PermissionsRemoteSelectedButton;
    private Button DeleteRemoteSelectedButton;
    private TextBox RemotePathTextBox;
    private Button RemoteGoButton;
    private Button RemoteUpButton;
    private Button RemoteRefreshButton;
    private Border ConnectionStatusBadge;
    private TextBlock ConnectionStatusText;
    private Button CenterUploadButton;
    private Button CenterDownloadButton;
    private Button SyncUpButton;
    private Button SyncDownButton;
    private ListView LocalListView;
    private Button UploadSelectedButton;
    private Button PickAndUploadFilesButton;
    private Button LocalRefreshButton;
    private TextBox LocalPathTextBox;
    private Button LocalGoButton;
    private Button LocalUpButton;
    private Button LocalBrowseButton;
    private Button LocalDesktopButton;
    private Button LocalDocumentsButton;
    private Button LocalDownloadsButton;
    private TextBox HostTextBox;
    private TextBox PortTextBox;
    private TextBox UsernameTextBox;
    private PasswordBox PasswordBox;
    private ComboBox EncryptionComboBox;
    private Button ConnectButton;
    private ProgressRing ConnectingProgressRing;
    private FontIcon ConnectButtonIcon;
    private TextBlock ConnectButtonText;
    private Button AddServerButton;
    private Button SiteManagerButton;
    private Button SettingsButton;
    private Button AboutButton;
    private ComboBox ProfileComboBox;
    private Button SaveProfileButton;
    private Button DeleteProfileButton;

    /// <summary>
    /// Several controls share one handler: the side Download button, the center Download button and
    /// the remote menu item all call DownloadSelectedButton_Click, and upload works the same way.
    /// Handlers therefore can't rely on sender being a particular button. The remote flyout is
    /// built before the remote buttons exist, which works because it captures handler methods
    /// rather than button fields.
    /// </summary>
    private void InitializeComponent()
    {
        NotificationBar = new InfoBar();

        var copyLogButton = new Button { Content = "Copy log" };
        copyLogButton.Click += CopyLogButton_Click;
        var clearLogButton = new Button { Content = "Clear log" };
        clearLogButton.Click += ClearLogButton_Click;

        LogListView = new ListView { ItemTemplate = CreateLogEntryTemplate() };

        RawCommandTextBox = new TextBox { PlaceholderText = "Raw command" };
        RawCommandTextBox.KeyDown += RawCommandTextBox_KeyDown;
        var sendRawCommandButton = new Button { Content = "Send" };
        sendRawCommandButton.Click += SendRawCommandButton_Click;

        QueueSummaryText = new TextBlock();
        QueueListView = new ListView();

        var logAndQueue = new StackPanel();
        logAndQueue.Children.Add(Row(copyLogButton, clearLogButton));
        logAndQueue.Children.Add(LogListView);
        logAndQueue.Children.Add(Row(RawCommandTextBox, sendRawCommandButton));
        logAndQueue.Children.Add(QueueSummaryText);
        logAndQueue.Children.Add(QueueListView);
        QueueExpander = new Expander { Content = logAndQueue };

        TransferStatusLabel = new TextBlock();
        TransferProgressBar = new ProgressBar();
        TransferProgressText = new TextBlock();
        ParallelTransfersComboBox = new ComboBox { ItemsSource = new[] { 1, 2, 3, 4, 5 } };
        CancelTransferButton = new Button { Content = "Cancel" };
        CancelTransferButton.Click += CancelTransferButton_Click;

        RemoteListView = new ListView { ItemTemplate = CreateFtpItemTemplate() };
        RemoteListView.DoubleTapped += RemoteListView_DoubleTapped;
        RemoteEmptyState = new StackPanel { Children = { new TextBlock { Text = "Nothing to show" } } };
        RemoteListView.ContextFlyout = CreateMenuFlyout(
            ("Download", DownloadSelectedButton_Click),
            ("Rename", RenameRemoteSelectedButton_Click),
            ("Permissions", PermissionsRemoteSelectedButton_Click),
            ("Change owner", ChangeOwnerRemoteSelectedButton_Click),
            ("Delete", DeleteRemoteSelectedButton_Click),
            ("New folder", NewRemoteFolderButton_Click),
            ("Refresh", RemoteRefreshButton_Click));

        DownloadSelectedButton = new Button { Content = "Download" };
        DownloadSelectedButton.Click += DownloadSelectedButton_Click;
        NewRemoteFolderButton = new Button { Content = "New folder" };
        NewRemoteFolderButton.Click += NewRemoteFolderButton_Click;
        RenameRemoteSelectedButton = new Button { Content = "Rename" };
        RenameRemoteSelectedButton.Click += RenameRemoteSelectedButton_Click;
        PermissionsRemoteSelectedButton = new Button { Content = "Permissions" };
        PermissionsRemoteSelectedButton.Click += PermissionsRemoteSelectedButton_Click;
        DeleteRemoteSelectedButton = new Button { Content = "Delete" };
        DeleteRemoteSelectedButton.Click += DeleteRemoteSelectedButton_Click;

        RemotePathTextBox = new TextBox { PlaceholderText = "Remote path" };
        RemotePathTextBox.KeyDown += RemotePathTextBox_KeyDown;
        RemoteGoButton = new Button { Content = "Go" };
        RemoteGoButton.Click += RemoteGoButton_Click;
        RemoteUpButton = new Button { Content = "Up" };
        RemoteUpButton.Click += RemoteUpButton_Click;
        RemoteRefreshButton = new Button { Content = "Refresh" };
        RemoteRefreshButton.Click += RemoteRefreshButton_Click;

        ConnectionStatusText = new TextBlock();
        ConnectionStatusBadge = new Border { Child = ConnectionStatusText };

        CenterUploadButton = new Button { Content = "Upload →" };
        CenterUploadButton.Click += UploadSelectedButton_Click;
        CenterDownloadButton = new Button { Content = "← Download" };
        CenterDownloadButton.Click += DownloadSelectedButton_Click;
        SyncUpButton = new Button { Content = "Sync up →" };
        SyncUpButton.Click += SyncUpButton_Click;
        SyncDownButton = new Button { Content = "← Sync down" };
        SyncDownButton.Click += SyncDownButton_Click;

        LocalListView = new ListView { ItemTemplate = CreateFtpItemTemplate() };
        LocalListView.DoubleTapped += LocalListView_DoubleTapped;
        LocalListView.ContextFlyout = CreateMenuFlyout(
            ("Upload", UploadSelectedButton_Click),
            ("Refresh", LocalRefreshButton_Click));

        UploadSelectedButton = new Button { Content = "Upload selected" };
        UploadSelectedButton.Click += UploadSelectedButton_Click;
        PickAndUploadFilesButton = new Button { Content = "Pick and upload" };
        PickAndUploadFilesButton.Click += PickAndUploadFilesButton_Click;
        LocalRefreshButton = new Button { Content = "Refresh" };
        LocalRefreshButton.Click += LocalRefreshButton_Click;

        LocalPathTextBox = new TextBox { PlaceholderText = "Local path" };
        LocalPathTextBox.KeyDown += LocalPathTextBox_KeyDown;
        LocalGoButton = new Button { Content = "Go" };
        LocalGoButton.Click += LocalGoButton_Click;
        LocalUpButton = new Button { Content = "Up" };
        LocalUpButton.Click += LocalUpButton_Click;
        LocalBrowseButton = new Button { Content = "Browse" };
        LocalBrowseButton.Click += LocalBrowseButton_Click;
        LocalDesktopButton = new Button { Content = "Desktop" };
        LocalDesktopButton.Click += LocalDesktopButton_Click;
        LocalDocumentsButton = new Button { Content = "Documents" };
        LocalDocumentsButton.Click += LocalDocumentsButton_Click;
        LocalDownloadsButton = new Button { Content = "Downloads" };
        LocalDownloadsButton.Click += LocalDownloadsButton_Click;

        HostTextBox = new TextBox { PlaceholderText = "Host" };
        PortTextBox = new TextBox { PlaceholderText = "Port" };
        UsernameTextBox = new TextBox { PlaceholderText = "Username" };
        PasswordBox = new PasswordBox { PlaceholderText = "Password" };
        EncryptionComboBox = new ComboBox { ItemsSource = new[] { "FTP", "FTPS (explicit)", "FTPS (implicit)", "SFTP" } };
        EncryptionComboBox.SelectionChanged += EncryptionComboBox_SelectionChanged;
        var clearConnectionFieldsButton = new Button { Content = "Clear" };
        clearConnectionFieldsButton.Click += ClearConnectionFieldsButton_Click;

        ConnectingProgressRing = new ProgressRing();
        ConnectButtonIcon = new FontIcon();
        ConnectButtonText = new TextBlock();
        ConnectButton = new Button { Content = Row(ConnectingProgressRing, ConnectButtonIcon, ConnectButtonText) };
        ConnectButton.Click += ConnectButton_Click;

        AddServerButton = new Button { Content = "Add server" };
        AddServerButton.Click += AddServerButton_Click;
        SiteManagerButton = new Button { Content = "Site manager" };
        SiteManagerButton.Click += SiteManagerButton_Click;
        SettingsButton = new Button { Content = "Settings" };
        SettingsButton.Click += SettingsButton_Click;
        AboutButton = new Button { Content = "About" };
        AboutButton.Click += AboutButton_Click;

        ProfileComboBox = new ComboBox { PlaceholderText = "Saved servers" };
        ProfileComboBox.SelectionChanged += ProfileComboBox_SelectionChanged;
        SaveProfileButton = new Button { Content = "Save" };
        SaveProfileButton.Click += SaveProfileButton_Click;
        DeleteProfileButton = new Button { Content = "Delete" };
        DeleteProfileButton.Click += DeleteProfileButton_Click;

        var remoteListHost = new Grid();
        remoteListHost.Children.Add(RemoteListView);
        remoteListHost.Children.Add(RemoteEmptyState);

        var remotePane = new StackPanel();
        remotePane.Children.Add(Row(DownloadSelectedButton, NewRemoteFolderButton, RenameRemoteSelectedButton, PermissionsRemoteSelectedButton, DeleteRemoteSelectedButton));
        remotePane.Children.Add(Row(RemotePathTextBox, RemoteGoButton, RemoteUpButton, RemoteRefreshButton));
        remotePane.Children.Add(ConnectionStatusBadge);
        remotePane.Children.Add(remoteListHost);

        var centerPane = new StackPanel();
        centerPane.Children.Add(CenterUploadButton);
        centerPane.Children.Add(CenterDownloadButton);
        centerPane.Children.Add(SyncUpButton);
        centerPane.Children.Add(SyncDownButton);

        var localPane = new StackPanel();
        localPane.Children.Add(LocalListView);
        localPane.Children.Add(Row(UploadSelectedButton, PickAndUploadFilesButton, LocalRefreshButton));
        localPane.Children.Add(Row(LocalPathTextBox, LocalGoButton, LocalUpButton, LocalBrowseButton, LocalDesktopButton, LocalDocumentsButton, LocalDownloadsButton));

        var browserGrid = new Grid();
        browserGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        browserGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        browserGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(localPane, 0);
        Grid.SetColumn(centerPane, 1);
        Grid.SetColumn(remotePane, 2);
        browserGrid.Children.Add(localPane);
        browserGrid.Children.Add(centerPane);
        browserGrid.Children.Add(remotePane);

        var root = new StackPanel();
        root.Children.Add(Row(HostTextBox, PortTextBox, UsernameTextBox, PasswordBox, EncryptionComboBox, clearConnectionFieldsButton, ConnectButton, AddServerButton, SiteManagerButton, SettingsButton, AboutButton));
        root.Children.Add(Row(ProfileComboBox, SaveProfileButton, DeleteProfileButton));
        root.Children.Add(NotificationBar);
        root.Children.Add(browserGrid);
        root.Children.Add(Row(TransferStatusLabel, TransferProgressBar, TransferProgressText, ParallelTransfersComboBox, CancelTransferButton));
        root.Children.Add(QueueExpander);

        Content = root;
    }

    /// <summary>
    /// Children are added left to right in argument order. A WinUI element can have only one
    /// parent, so each control passed here must not already sit in another panel.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Each tuple becomes one menu item, in the order given. Calling it with no tuples yields an
    /// empty flyout.
    /// </summary>
    private static MenuFlyout CreateMenuFlyout(params (string Text, RoutedEventHandler Handler)[] handlers)
    {
        var flyout = new MenuFlyout();
        foreach (var (text, handler) in handlers)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += handler;
            flyout.Items.Add(item);
        }
        return flyout;
    }

    private static DataTemplate CreateLogEntryTemplate()
    {
        // The bindings resolve by property name at runtime, so renaming FormattedTimestamp,
        // Message or Tag on the log entry type leaves that column blank without a compile error.
        // The default xmlns is required for XamlReader to recognise the element names.
        const string xaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid>" +
            "<Grid.ColumnDefinitions>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"*\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "</Grid.ColumnDefinitions>" +
            "<TextBlock Grid.Column=\"0\" Text=\"{Binding FormattedTimestamp}\"/>" +
            "<TextBlock Grid.Column=\"1\" Text=\"{Binding Message}\"/>" +
            "<TextBlock Grid.Column=\"2\" Text=\"{Binding Tag}\"/>" +
            "</Grid>" +
            "</DataTemplate>";
        // Each call parses a fresh template, so every list view gets its own instance.
        return (DataTemplate)XamlReader.Load(xaml);
    }

    private static DataTemplate CreateFtpItemTemplate()
    {
        // Binds FtpItem's display properties by name, as the log template does.
        const string xaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid ColumnSpacing=\"12\">" +
            "<Grid.ColumnDefinitions>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"*\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "<ColumnDefinition Width=\"Auto\"/>" +
            "</Grid.ColumnDefinitions>" +
            "<FontIcon Grid.Column=\"0\" Glyph=\"{Binding Glyph}\"/>" +
            "<TextBlock Grid.Column=\"1\" Text=\"{Binding Name}\"/>" +
            "<TextBlock Grid.Column=\"2\" Text=\"{Binding FormattedSize}\"/>" +
            "<TextBlock Grid.Column=\"3\" Text=\"{Binding FormattedModified}\"/>" +
            "<TextBlock Grid.Column=\"4\" Text=\"{Binding Permissions}\"/>" +
            "</Grid>" +
            "</DataTemplate>";
        // LocalListView and RemoteListView each call this separately and so get separate template
        // objects, although they show the same five columns.
        return (DataTemplate)XamlReader.Load(xaml);
    }
}
