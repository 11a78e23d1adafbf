/*
 * Hosts the main dashboard around one collector connection: it builds the client, an audit service
 * bound to that client and a view model sharing both, then connects once the window has loaded.
 * After loading, a background loop pushes pending audit records every 30 seconds and an update
 * check may reveal a download banner. Switching collectors cancels the loop, disconnects, swaps
 * the client and audit service into the view model, and restarts the loop only if the new
 * connection succeeds. _syncCts is the token source the loop, the switch and the closing handler
 * coordinate through.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenleLio.RDSM.EnterpriseClient.ViewModels;
using FenleLio.RDSM.EnterpriseClient.Services;
using FenleLio.RDSM.EnterpriseClient.Views;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.EnterpriseClient;

public partial class MainWindow : Window
{
    public MainViewModel VM { get; }
    /// <summary>
    /// Replaced on every collector switch, so other code should read this field rather than keep
    /// the instance.
    /// </summary>
    internal DataCollectorClient _client;
    private ClientAuditService _audit;
    /// <summary>
    /// Null until an update check returns a build; both banner buttons read it.
    /// </summary>
    private UpdateCheckService.ManifestInfo? _pendingUpdate;
    /// <summary>
    /// Cancelled before each disconnect and recreated after a successful reconnect, so a new loop
    /// never gets an already-cancelled token.
    /// </summary>
    private CancellationTokenSource _syncCts = new CancellationTokenSource();

    public MainWindow(string collectorUrl)
    {
        InitializeComponent();
        
        _client = new DataCollectorClient();
        _audit = new ClientAuditService(_client);
        VM = new MainViewModel(_client, _audit);
        DataContext = VM;

        TxtVersion.Text = $"v{App.Version}";
        TxtSecureRdpTagline.Text = "Powered by FenleLio SecureRDP — Simplify and secure your RDS Environment with Zero Trust security  ↗";

        Loaded += async (_, _) =>
        {
            bool connected = await _client.ConnectAsync(collectorUrl);
            // A failed connect only warns: the window stays open and the sync loop and update
            // check still start.
            if (!connected)
            {
                MessageBox.Show(
                    $"Failed to connect to the Data Collector at:\n{collectorUrl}\n\nThe window will remain open but data will not update.",
                    "Connection Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Started without awaiting, so cancellation ends as a task nobody observes rather than
            // an error in this handler.
            _ = RunAuditSyncLoopAsync(_syncCts.Token);
            _ = CheckForUpdateAsync();
        };
    }

    private async Task CheckForUpdateAsync()
    {
        // Any exception is swallowed, so a failed check just means no banner.
        try
        {
            // A null result leaves the banner hidden.
            var info = await UpdateCheckService.CheckForUpdateAsync(App.Version, App.Settings.UpdateDismissedVersion);
            if (info == null) return;
            _pendingUpdate = info;
            TxtUpdateMessage.Text = $"A newer Special Edition build is available: {info.Version}. Download it to stay current.";
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch { }
    }

    private void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // With no pending update a fixed fallback address is opened.
        var url = _pendingUpdate?.ClientUrl ?? "https://downloads.vendor.example/noncore/RDSM-SE/SE-FenleLio-RDSM-Enterprise.exe";
        // UseShellExecute hands the address to the shell's default handler; launch failures are
        // ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    private void BtnDismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate != null)
        {
            // Saved immediately instead of waiting for the save on exit.
            App.Settings.UpdateDismissedVersion = _pendingUpdate.Version;
            SettingsService.Save(App.Settings);
        }
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void TxtSecureRdpTagline_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo { FileName = "https://www.vendor.example/partners/scale", UseShellExecute = true }); }
        catch { }
    }

    private async Task RunAuditSyncLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // ConfigureAwait(false) lets the loop resume off the UI thread, and it touches no
        // controls; cancelling the token makes the wait throw and ends the loop.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            // Each sync is awaited before the next wait, so syncs never overlap.
            await _audit.SyncPendingAsync().ConfigureAwait(false);
        }
    }

    private void CboGroupFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // If the selection is cleared while items exist, the first item is reselected so the
        // filter always has a value.
        if (CboGroupFilter.SelectedIndex < 0 && CboGroupFilter.Items.Count > 0)
            CboGroupFilter.SelectedIndex = 0;
    }

    private async void BtnSwitchDc_Click(object sender, RoutedEventArgs e)
    {
        var switchDialog = new ConnectDialog { Owner = this };
        // A null URL is treated like cancellation, leaving the current connection untouched.
        if (switchDialog.ShowDialog() != true || switchDialog.CollectorUrl == null)
            return;

        string newUrl = switchDialog.CollectorUrl;

        // The old loop is cancelled before disconnecting so it stops syncing through the client
        // being torn down.
        _syncCts.Cancel();
        await _client.DisconnectAsync();

        _client = new DataCollectorClient();
        _audit = new ClientAuditService(_client);
        // The view model is moved to the new client before connecting.
        VM.SwitchClient(_client, _audit);

        bool connected = await _client.ConnectAsync(newUrl);
        if (!connected)
        {
            MessageBox.Show(
                $"Could not connect to:\n{newUrl}\n\nCheck the URL, ensure the Data Collector is running, and verify you are authorized.",
                "Connection Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the new client stays in place, but no sync loop runs and the last saved
            // URL is unchanged.
            return;
        }

        // Only the in-memory setting changes here; OnExit writes it to disk.
        App.Settings.LastCollectorUrl = newUrl;
        _syncCts = new CancellationTokenSource();
        _ = RunAuditSyncLoopAsync(_syncCts.Token);
    }

    private void BtnAbout_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AboutDialog { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Closing is not cancelled, so the window can close before the awaited disconnect finishes.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        _syncCts.Cancel();
        await _client.DisconnectAsync();
    }
}
