using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
#nullable enable
namespace DradaNo;

public sealed partial class MainWindow : Window
{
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

    private sealed class SyncIndex
    {
        /// <summary>
        /// Ordinal comparison keeps paths that differ only in case as separate entries.
        /// </summary>
        public Dictionary<string, long> Files { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Dirs { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Children are added in display order, so reordering the Add calls moves the controls on
    /// screen.
    /// </summary>
    private void InitializeComponent()
    {
        NotificationBar = new InfoBar();

        var copyLogButton = new Button();
        copyLogButton.Click += CopyLogButton_Click;
        var clearLogButton = new Button();
        clearLogButton.Click += ClearLogButton_Click;

        LogListView = new ListView { ItemTemplate = CreateLogEntryTemplate() };

        RawCommandTextBox = new TextBox();
        RawCommandTextBox.KeyDown += RawCommandTextBox_KeyDown;
        var sendRawCommandButton = new Button();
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
        ParallelTransfersComboBox = new ComboBox();
        CancelTransferButton = new Button();
        CancelTransferButton.Click += CancelTransferButton_Click;

        RemoteListView = new ListView();
        RemoteListView.DoubleTapped += RemoteListView_DoubleTapped;
        RemoteEmptyState = new StackPanel();
        RemoteListView.ContextFlyout = CreateMenuFlyout(
            DownloadSelectedButton_Click,
            RenameRemoteSelectedButton_Click,
            PermissionsRemoteSelectedButton_Click,
            ChangeOwnerRemoteSelectedButton_Click,
            DeleteRemoteSelectedButton_Click,
            NewRemoteFolderButton_Click,
            RemoteRefreshButton_Click);

        DownloadSelectedButton = new Button();
        DownloadSelectedButton.Click += DownloadSelectedButton_Click;
        NewRemoteFolderButton = new Button();
        NewRemoteFolderButton.Click += NewRemoteFolderButton_Click;
        RenameRemoteSelectedButton = new Button();
        RenameRemoteSelectedButton.Click += RenameRemoteSelectedButton_Click;
        PermissionsRemoteSelectedButton = new Button();
        PermissionsRemoteSelectedButton.Click += PermissionsRemoteSelectedButton_Click;
        DeleteRemoteSelectedButton = new Button();
        DeleteRemoteSelectedButton.Click += DeleteRemoteSelectedButton_Click;

        RemotePathTextBox = new TextBox();
        RemotePathTextBox.KeyDown += RemotePathTextBox_KeyDown;
        RemoteGoButton = new Button();
        RemoteGoButton.Click += RemoteGoButton_Click;
        RemoteUpButton = new Button();
        RemoteUpButton.Click += RemoteUpButton_Click;
        RemoteRefreshButton = new Button();
        RemoteRefreshButton.Click += RemoteRefreshButton_Click;

        ConnectionStatusText = new TextBlock();
        ConnectionStatusBadge = new Border { Child = ConnectionStatusText };

        CenterUploadButton = new Button();
        CenterUploadButton.Click += UploadSelectedButton_Click;
        CenterDownloadButton = new Button();
        CenterDownloadButton.Click += DownloadSelectedButton_Click;
        SyncUpButton = new Button();
        SyncUpButton.Click += SyncUpButton_Click;
        SyncDownButton = new Button();
        SyncDownButton.Click += SyncDownButton_Click;

        LocalListView = new ListView();
        LocalListView.DoubleTapped += LocalListView_DoubleTapped;
        LocalListView.ContextFlyout = CreateMenuFlyout(
            UploadSelectedButton_Click,
            LocalRefreshButton_Click);

        UploadSelectedButton = new Button();
        UploadSelectedButton.Click += UploadSelectedButton_Click;
        PickAndUploadFilesButton = new Button();
        PickAndUploadFilesButton.Click += PickAndUploadFilesButton_Click;
        LocalRefreshButton = new Button();
        LocalRefreshButton.Click += LocalRefreshButton_Click;

        LocalPathTextBox = new TextBox();
        LocalPathTextBox.KeyDown += LocalPathTextBox_KeyDown;
        LocalGoButton = new Button();
        LocalGoButton.Click += LocalGoButton_Click;
        LocalUpButton = new Button();
        LocalUpButton.Click += LocalUpButton_Click;
        LocalBrowseButton = new Button();
        LocalBrowseButton.Click += LocalBrowseButton_Click;
        LocalDesktopButton = new Button();
        LocalDesktopButton.Click += LocalDesktopButton_Click;
        LocalDocumentsButton = new Button();
        LocalDocumentsButton.Click += LocalDocumentsButton_Click;
        LocalDownloadsButton = new Button();
        LocalDownloadsButton.Click += LocalDownloadsButton_Click;

        HostTextBox = new TextBox();
        PortTextBox = new TextBox();
        UsernameTextBox = new TextBox();
        PasswordBox = new PasswordBox();
        EncryptionComboBox = new ComboBox();
        EncryptionComboBox.SelectionChanged += EncryptionComboBox_SelectionChanged;
        var clearConnectionFieldsButton = new Button();
        clearConnectionFieldsButton.Click += ClearConnectionFieldsButton_Click;

        ConnectingProgressRing = new ProgressRing();
        ConnectButtonIcon = new FontIcon();
        ConnectButtonText = new TextBlock();
        ConnectButton = new Button { Content = Row(ConnectingProgressRing, ConnectButtonIcon, ConnectButtonText) };
        ConnectButton.Click += ConnectButton_Click;

        AddServerButton = new Button();
        AddServerButton.Click += AddServerButton_Click;
        SiteManagerButton = new Button();
        SiteManagerButton.Click += SiteManagerButton_Click;
        SettingsButton = new Button();
        SettingsButton.Click += SettingsButton_Click;
        AboutButton = new Button();
        AboutButton.Click += AboutButton_Click;

        ProfileComboBox = new ComboBox();
        ProfileComboBox.SelectionChanged += ProfileComboBox_SelectionChanged;
        SaveProfileButton = new Button();
        SaveProfileButton.Click += SaveProfileButton_Click;
        DeleteProfileButton = new Button();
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
    /// An element can belong to only one panel, so passing one that already has a parent throws.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }

    private static MenuFlyout CreateMenuFlyout(params RoutedEventHandler[] handlers)
    {
        var flyout = new MenuFlyout();
        // Menu items follow the order of the handlers given.
        foreach (var handler in handlers)
        {
            var item = new MenuFlyoutItem();
            item.Click += handler;
            flyout.Items.Add(item);
        }
        return flyout;
    }

    private static DataTemplate CreateLogEntryTemplate()
    {
        // The markup needs the default presentation namespace or XamlReader cannot resolve the
        // element names. The bindings are looked up by name at runtime, so each log item must
        // expose FormattedTimestamp, Message and Tag; a renamed property leaves its column blank
        // without a compile error.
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
        // Load returns object and throws on malformed markup.
        return (DataTemplate)XamlReader.Load(xaml);
    }
}
