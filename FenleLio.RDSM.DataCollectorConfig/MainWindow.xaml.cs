/*
 * Provides the desktop configuration window for a Windows service: settings and the group and user
 * lists are read and written through DatabaseService, the service is controlled through
 * ServiceManager, and live state comes from the service's local HTTP API on the configured
 * HttpPort. The constructor fills every tab from the stored settings, then starts a four-second
 * timer that calls UpdateServiceStatusAsync. That method gathers the service state and the admin
 * status JSON and pushes them to the controls on the dispatcher. Most button handlers change
 * something and then reload the affected list or refresh the status. A one-time update check at
 * startup can show a banner, and dismissing it records the skipped version.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using FenleLio.RDSM.DataCollectorConfig.Services;
using FenleLio.RDSM.DataCollectorConfig.Views;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollectorConfig;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persistence layer shared by the group list, the allowed-user list and settings saves; every
    /// change is written here immediately.
    /// </summary>
    private readonly DatabaseService _db;
    /// <summary>
    /// The one in-memory settings object that handlers change and pass back to SaveSettings; each
    /// HTTP call reads HttpPort from it at call time, so a saved port change is used by the next
    /// request.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// UseDefaultCredentials sends the current Windows identity with every request, which the admin
    /// endpoints need for polling control and cache flushes; the timeout stops a stalled service
    /// from holding a status refresh or command for long.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseDefaultCredentials = true })
        { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set only when the startup check finds a newer build; the download and dismiss handlers read
    /// it.
    /// </summary>
    private UpdateCheckService.ManifestInfo? _pendingUpdate;
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;

    public MainWindow(DatabaseService db, AppSettings settings)
    {
        InitializeComponent();
        _db       = db;
        _settings = settings;

        // LoadSettings runs first so the text boxes show stored values before the other loaders
        // and the URL label use _settings.
        LoadSettings();
        LoadGroups();
        LoadAllowedUsers();
        UpdateBrowserUrl();
        LoadCertThumbprint();

        TxtVersion.Text                        = $"v{App.Version}";
        TxtSvcExePath.Text = $"Service executable: {ServiceManager.ServiceExePath}";

        _statusTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(4) };
        _statusTimer.Tick += async (_, _) => await UpdateServiceStatusAsync();
        _statusTimer.Start();
        // Runs one refresh straight away so the status panel does not wait four seconds for the
        // first tick; the task is discarded on purpose.
        _ = UpdateServiceStatusAsync();

        // Started without awaiting, so the window opens at once; the method catches its own
        // exceptions, and a failure leaves the banner hidden.
        _ = CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Passes the running version and the last dismissed version; a null result means there
            // is nothing to offer.
            var info = await UpdateCheckService.CheckForUpdateAsync(App.Version, _settings.UpdateDismissedVersion);
            // The check time is stored and saved even when no update is found, but not when the
            // check throws, because the catch skips these lines.
            _settings.UpdateLastCheck = DateTime.UtcNow;
            _db.SaveSettings(_settings);

            if (info is null) return;

            // Kept so the download button can use the manifest's link and the dismiss button can
            // record this exact version.
            _pendingUpdate = info;
            TxtUpdateMessage.Text = $"A newer Special Edition build is available: {info.Version}. Download it to stay current.";
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch { }
    }

    private void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to a fixed download link when no manifest was received, for example if the
        // button is clicked before the check finishes.
        var url = _pendingUpdate?.DcConfigUrl
                  ?? "https://downloads.example/noncore/RDSM-SE/SE-FenleLio-RDSM-DC-Config.exe";
        // UseShellExecute hands the URL to the shell, which opens the default browser; failures to
        // launch are ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    private void BtnDismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingUpdate is not null)
        {
            // Saving the offered version lets later startup checks pass it as dismissed, so the
            // same build is not announced again.
            _settings.UpdateDismissedVersion = _pendingUpdate.Version;
            _db.SaveSettings(_settings);
        }
        // The banner is hidden even when no update was pending.
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    // ---- Service Status ----

    private async Task UpdateServiceStatusAsync()
    {
        // Read on each call without caching, so the buttons follow changes made in Services.msc
        // within one timer tick.
        bool installed = ServiceManager.IsInstalled();
        var status     = ServiceManager.GetStatus();
        // Only Running counts; StartPending, Paused and the rest are treated as not running, so no
        // HTTP request is made.
        bool running   = status == System.ServiceProcess.ServiceControllerStatus.Running;
        // These defaults stay in place when the service is not running or both endpoints fail, and
        // the else branch below then shows dashes.
        bool isPolling = false;

        // Dashboard live data
        DateTime lastRefresh     = DateTime.MinValue;
        int connectedClients     = 0;
        int totalComputers = 0, onlineComputers = 0, offlineComputers = 0;
        int totalSessions  = 0, activeSessions  = 0, idleSessions = 0, disconnectedSessions = 0;
        var adminNames           = new List<string>();

        if (running)
        {
            try
            {
                var adminUrl = $"http://localhost:{_settings.HttpPort}/api/admin/status";
                // Parsing is strict: a missing property or wrong type throws into the fallback.
                // Fields already read are kept, so if isPolling parses but lastRefresh is missing,
                // the polling flag stays true while the counts remain 0.
                using var doc = JsonDocument.Parse(await _http.GetStringAsync(adminUrl));
                isPolling        = doc.RootElement.GetProperty("isPolling").GetBoolean();
                lastRefresh      = doc.RootElement.GetProperty("lastRefresh").GetDateTime();
                connectedClients = doc.RootElement.GetProperty("connectedClients").GetInt32();

                totalComputers   = doc.RootElement.GetProperty("totalComputers").GetInt32();
                onlineComputers  = doc.RootElement.GetProperty("onlineComputers").GetInt32();
                offlineComputers = doc.RootElement.GetProperty("offlineComputers").GetInt32();

                totalSessions        = doc.RootElement.GetProperty("totalSessions").GetInt32();
                activeSessions       = doc.RootElement.GetProperty("activeSessions").GetInt32();
                idleSessions         = doc.RootElement.GetProperty("idleSessions").GetInt32();
                disconnectedSessions = doc.RootElement.GetProperty("disconnectedSessions").GetInt32();

                // connectedAdmins is optional; a null entry is listed as an empty string.
                if (doc.RootElement.TryGetProperty("connectedAdmins", out var adminsEl))
                    foreach (var a in adminsEl.EnumerateArray())
                        adminNames.Add(a.GetString() ?? "");
            }
            catch
            {
                // Admin endpoint unavailable: fall back to the public /api/status
                // so the Polling Status indicators remain accurate.
                try
                {
                    // The public endpoint is only asked for isPolling, so the dashboard counters
                    // stay at their defaults in this case.
                    var statusUrl = $"http://localhost:{_settings.HttpPort}/api/status";
                    using var doc = JsonDocument.Parse(await _http.GetStringAsync(statusUrl));
                    isPolling = doc.RootElement.GetProperty("isPolling").GetBoolean();
                }
                catch { /* service not exposing polling flag — ok */ }
            }
        }

        // Control updates are posted to the window's dispatcher so they run on the UI thread.
        await Dispatcher.InvokeAsync(() =>
        {
            // A null status from GetStatus shows as "Unknown"; an uninstalled service always shows
            // "Not installed".
            var svcText = installed
                ? (status?.ToString() ?? "Unknown")
                : "Not installed";
            TxtSvcStatus.Text    = $"Service status: {svcText}";
            TxtHeaderStatus.Text = svcText;

            BtnInstall.IsEnabled   = !installed;
            // Uninstall is allowed only when the service is neither running nor changing state.
            // For example, when Paused, Uninstall and Start are enabled and Stop is disabled.
            BtnUninstall.IsEnabled = installed
                && status != System.ServiceProcess.ServiceControllerStatus.Running
                && status != System.ServiceProcess.ServiceControllerStatus.StartPending
                && status != System.ServiceProcess.ServiceControllerStatus.StopPending;
            BtnStartService.IsEnabled = installed
                && status != System.ServiceProcess.ServiceControllerStatus.Running
                && status != System.ServiceProcess.ServiceControllerStatus.StartPending;
            BtnStopService.IsEnabled  = installed
                && status == System.ServiceProcess.ServiceControllerStatus.Running;

            // The two polling buttons always mirror the reported flag, and both are disabled
            // whenever the service is not running.
            BtnStartPolling.IsEnabled = running && !isPolling;
            BtnStopPolling.IsEnabled  = running &&  isPolling;
            TxtPollingStatus.Text = running
                ? (isPolling
                    ? "Polling: ACTIVE — collecting RDS data from managed computers"
                    : "Polling: STOPPED — service running but not collecting data")
                : "Polling status unavailable — service is not running";

            if (running)
            {
                DashStatusPill.Background  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
                TxtDashServiceStatus.Text  = "Running";
                TxtDashPolling.Text        = isPolling ? "Polling: ACTIVE" : "Polling: STOPPED";
                // MinValue marks "never polled". Otherwise the age is UtcNow minus lastRefresh in
                // whole seconds, so a refresh 90 seconds ago reads "(90s ago)".
                TxtDashLastPoll.Text       = lastRefresh > DateTime.MinValue
                    ? $"Last poll: {lastRefresh.ToLocalTime():HH:mm:ss} ({(int)(DateTime.UtcNow - lastRefresh).TotalSeconds}s ago)"
                    : "Last poll: not yet";
                TxtDashTotalComputers.Text = totalComputers.ToString();
                TxtDashComputerDetail.Text = $"{onlineComputers} online, {offlineComputers} offline";
                TxtDashTotalSessions.Text  = totalSessions.ToString();
                TxtDashSessionDetail.Text  = $"{activeSessions} active, {idleSessions} idle, {disconnectedSessions} disc.";
                TxtDashClients.Text        = connectedClients.ToString();
                // Connected admin names are joined with commas; an empty or absent list shows
                // "(none)".
                TxtDashClientList.Text     = adminNames.Count > 0 ? string.Join(", ", adminNames) : "(none)";
            }
            else
            {
                DashStatusPill.Background  = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
                // This branch also covers a missing service, told apart by the installed flag.
                TxtDashServiceStatus.Text  = installed ? "Stopped" : "Not Installed";
                TxtDashPolling.Text        = "";
                TxtDashLastPoll.Text       = "";
                TxtDashTotalComputers.Text = "–";
                TxtDashComputerDetail.Text = "";
                TxtDashTotalSessions.Text  = "–";
                TxtDashSessionDetail.Text  = "";
                TxtDashClients.Text        = "–";
                TxtDashClientList.Text     = "";
            }

            // ── Data Collector software version ──────────────────────────────
            var installedVersion = ServiceManager.GetInstalledVersion();
            TxtDcInstalledVersion.Text = installedVersion;
            TxtDcEmbeddedVersion.Text  = App.Version;
            // The literal "(not installed)" is treated as no installation. Any other value that
            // differs from App.Version as a string, older or newer, counts as upgradable, so
            // "1.2.0" against "1.3.0" enables the button.
            bool upgradeAvail = installedVersion != "(not installed)" && installedVersion != App.Version;
            TxtDcUpgradeStatus.Text    = upgradeAvail ? "⚠ Upgrade available" : "✓ Up to date";
            TxtDcUpgradeStatus.Foreground = upgradeAvail
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x50, 0x00))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
            // This recomputation is what re-enables or keeps disabled the upgrade button after
            // BtnUpgradeDc_Click.
            BtnUpgradeDc.IsEnabled = upgradeAvail;
        });
    }

    // ---- Data Collector Software Upgrade ----

    private async void BtnUpgradeDc_Click(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second click cannot start another upgrade; the next timer tick
        // decides whether it comes back.
        BtnUpgradeDc.IsEnabled  = false;
        TxtDcUpgradeStatus.Text = "Upgrading…";

        // The upgrade runs on a worker thread so the window stays responsive; a null result means
        // success and any string is shown as the error.
        var error = await Task.Run(ServiceManager.UpgradeServiceExe);

        TxtDcUpgradeStatus.Text = error is null
            ? "✓ Software upgraded"
            : $"Error: {error}";
    }

    // ---- Service Control ----

    private void UpdateBrowserUrl()
    {
        // Same URL the Open Browser button launches; called again after a settings save so the
        // label shows the new port.
        string url = $"http://localhost:{_settings.HttpPort}/api/status";
        TxtBrowserUrl.Text = url;
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        // Checks for the executable at the resolved path before installing, so a missing file
        // gives a clear message instead of an install attempt.
        if (!File.Exists(ServiceManager.ServiceExePath))
        {
            MessageBox.Show(
                $"Service executable not found:\n{ServiceManager.ServiceExePath}\n\n" +
                "Please reinstall the Config app to restore the embedded service exe, or copy " +
                "SE-FenleLio-RDSM-DC.exe to the path shown above.",
                "File Missing", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // After installing, the user is told to set the log-on account in Services.msc before
        // starting the service.
        ServiceManager.Install();
        MessageBox.Show(
            "Service installed successfully.\n\n" +
            "Open Services.msc and set the Log On account to the domain service account,\n" +
            "then click 'Start Service'.",
            "Installed", MessageBoxButton.OK, MessageBoxImage.Information);
        // Refreshes right away so the install and start buttons change state without waiting for
        // the timer.
        _ = UpdateServiceStatusAsync();
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes continues; closing the dialog cancels.
        if (MessageBox.Show(
                "This will stop and uninstall the FenleLio-RDSM-DC service.\nContinue?",
                "Confirm Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        ServiceManager.Uninstall();
        _ = UpdateServiceStatusAsync();
    }

    private void BtnStartService_Click(object sender, RoutedEventArgs e)
    {
        // Start errors are shown in a dialog, and the status is refreshed whether or not the start
        // succeeded.
        try { ServiceManager.Start(); }
        catch (Exception ex) { MessageBox.Show($"Could not start service:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        _ = UpdateServiceStatusAsync();
    }

    private void BtnStopService_Click(object sender, RoutedEventArgs e)
    {
        // Asks first because stopping disconnects connected clients.
        if (MessageBox.Show(
                "Stop the FenleLio-RDSM-DC service?\nConnected Enterprise Clients will disconnect.",
                "Confirm Stop", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        ServiceManager.Stop();
        _ = UpdateServiceStatusAsync();
    }

    private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo($"http://localhost:{_settings.HttpPort}/api/status") { UseShellExecute = true });
    }

    private void BtnAbout_Click(object sender, RoutedEventArgs e)
    {
        new Views.AboutDialog { Owner = this }.ShowDialog();
    }

    private async void BtnStartPolling_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the request to prevent repeat posts; the closing refresh re-enables the
        // buttons from the service's reported state.
        BtnStartPolling.IsEnabled = false;
        try
        {
            var url = $"http://localhost:{_settings.HttpPort}/api/admin/polling/start";
            // An empty POST; a non-success code such as 403 is shown with a hint about domain
            // administrator rights.
            var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
                MessageBox.Show($"The service returned an error: {resp.StatusCode}\n\n" +
                    "Ensure you are running this Config app as a domain administrator.",
                    "Start Polling Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not reach the service:\n{ex.Message}\n\n" +
                "Make sure the service is running and the HTTP port is correct.",
                "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Awaited so the polling buttons and text match the new state once the handler ends, even
        // after an error.
        await UpdateServiceStatusAsync();
    }

    private async void BtnStopPolling_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as starting polling: disable, post, report, then refresh from the service.
        BtnStopPolling.IsEnabled = false;
        try
        {
            var url = $"http://localhost:{_settings.HttpPort}/api/admin/polling/stop";
            var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
                MessageBox.Show($"The service returned an error: {resp.StatusCode}\n\n" +
                    "Ensure you are running this Config app as a domain administrator.",
                    "Stop Polling Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not reach the service:\n{ex.Message}",
                "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        await UpdateServiceStatusAsync();
    }

    // ---- Groups ----

    private void LoadGroups()
    {
        // Replaces the whole item source, so the grid shows the current database rows after each
        // add or remove.
        GridGroups.ItemsSource = _db.GetGroups();
    }

    private void BtnBrowseGroup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Views.BrowseGroupDialog(_db) { Owner = this };
        // Nothing is added if the dialog is cancelled or closed without a selection.
        if (dlg.ShowDialog() != true || dlg.SelectedGroup is null) return;

        var group = dlg.SelectedGroup;
        _db.AddGroup(group.DisplayName, group.DistinguishedName);
        LoadGroups();
    }

    private void BtnRemoveGroup_Click(object sender, RoutedEventArgs e)
    {
        // The pattern check both makes sure a row is selected and gets it typed as AdGroup for the
        // name and Id.
        if (GridGroups.SelectedItem is not AdGroup group)
        {
            MessageBox.Show("Please select a group from the list first.",
                "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(
                $"Remove group '{group.DisplayName}'?\n\nThe service will stop monitoring computers in this group.",
                "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Removal is by Id, not by name, so two groups with the same display name do not
            // clash.
            _db.RemoveGroup(group.Id);
            LoadGroups();
        }
    }

    // ---- Users ----

    private void LoadAllowedUsers()
    {
        LstAllowedUsers.ItemsSource = _db.GetAllowedUsers();
    }

    private async void BtnBrowseAdObject_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Views.BrowseAdObjectDialog { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedKey is null) return;

        // After the database change, the service's authorization cache is flushed so the new user
        // takes effect without a restart.
        _db.AddAllowedUser(dlg.SelectedKey);
        LoadAllowedUsers();
        await FlushAuthCacheAsync();
    }

    private async void BtnRemoveUser_Click(object sender, RoutedEventArgs e)
    {
        // List items are plain strings; with nothing selected the click does nothing and no flush
        // is sent.
        if (LstAllowedUsers.SelectedItem is not string key) return;
        _db.RemoveAllowedUser(key);
        LoadAllowedUsers();
        await FlushAuthCacheAsync();
    }

    /// <summary>
    /// Reports only in the status bar, so a stopped service does not interrupt add or remove with a
    /// dialog.
    /// </summary>
    private async Task FlushAuthCacheAsync()
    {
        try
        {
            var url = $"http://localhost:{_settings.HttpPort}/api/admin/auth-cache/flush";
            var resp = await _http.PostAsync(url, null);
            TxtStatusBar.Text = resp.IsSuccessStatusCode
                ? "Authorization cache cleared — changes take effect immediately."
                : $"Cache flush returned {resp.StatusCode}.";
        }
        catch
        {
            TxtStatusBar.Text = "Could not flush authorization cache (service may not be running).";
        }
    }

    // ---- Settings ----

    private void LoadSettings()
    {
        TxtHttpPort.Text           = _settings.HttpPort.ToString();
        TxtHttpsPort.Text          = _settings.HttpsPort.ToString();
        ChkHttps.IsChecked         = _settings.UseHttps;
        TxtRefreshInterval.Text    = _settings.RefreshIntervalSeconds.ToString();
        ChkDarkMode.IsChecked      = _settings.IsDarkMode;
        ChkAutoStart.IsChecked     = _settings.AutoStart;
        // A null custom path shows the default, so the box is never empty on load.
        TxtDbPath.Text             = _settings.CustomDatabasePath ?? DatabaseService.DefaultDbPath;
        TxtServiceExePathSetting.Text = _settings.CustomServiceExePath ?? ServiceManager.DefaultServiceExePath;
    }

    private void LoadCertThumbprint()
    {
        // The certificate is read from a fixed location under the machine-wide application data
        // folder; the install handler builds the same path.
        var pfxPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "FenleLio RDS Manager Enterprise", "FenleLio-RDSM-DC.pfx");

        if (!File.Exists(pfxPath))
        {
            TxtCertThumbprint.Text = "(no certificate — enable HTTPS and start the service to generate)";
            return;
        }

        try
        {
            // Loaded only to read the thumbprint; the using disposes the certificate right after.
            using var cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, "PFX_PASSWORD_PLACEHOLDER",
                X509KeyStorageFlags.DefaultKeySet);
            TxtCertThumbprint.Text = cert.Thumbprint;
        }
        catch
        {
            TxtCertThumbprint.Text = "(could not read certificate)";
        }
    }

    private void BtnInstallCert_Click(object sender, RoutedEventArgs e)
    {
        var pfxPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "FenleLio RDS Manager Enterprise", "FenleLio-RDSM-DC.pfx");

        if (!File.Exists(pfxPath))
        {
            MessageBox.Show(
                "No certificate found. Enable HTTPS in Settings, save, then start the service to generate a certificate.",
                "Certificate Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, "PFX_PASSWORD_PLACEHOLDER",
                X509KeyStorageFlags.DefaultKeySet);
            // LocalMachine Root is the machine-wide trusted root store; writing to it needs
            // administrator rights, which the error message mentions.
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();

            MessageBox.Show(
                $"Certificate installed to Local Machine\\Trusted Root Certification Authorities.\n\n" +
                $"Thumbprint: {cert.Thumbprint}",
                "Certificate Installed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to install certificate:\n{ex.Message}\n\nThis operation requires administrator privileges.",
                "Install Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Nothing happens here; UseHttps is stored only when settings are saved.
    /// </summary>
    private void ChkHttps_Changed(object sender, RoutedEventArgs e)
    {
        // No in-app side-effect needed; HTTPS change is applied when the service is restarted.
    }

    private void ChkDarkMode_Changed(object sender, RoutedEventArgs e)
    {
        // The theme changes at once, but IsDarkMode is saved only by Save Settings.
        App.SetTheme(ChkDarkMode.IsChecked == true);
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // All three fields are checked before anything is written, so one bad value saves nothing.
        // For example, port 0, port 70000 or a refresh of 5 seconds is rejected.
        if (!int.TryParse(TxtHttpPort.Text, out int httpPort) || httpPort is < 1 or > 65535 ||
            !int.TryParse(TxtHttpsPort.Text, out int httpsPort) || httpsPort is < 1 or > 65535 ||
            !int.TryParse(TxtRefreshInterval.Text, out int refresh) || refresh < 10)
        {
            MessageBox.Show("Please enter valid values:\n• HTTP/HTTPS ports: 1–65535\n• Refresh interval: ≥ 10 seconds",
                "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _settings.HttpPort              = httpPort;
        _settings.HttpsPort             = httpsPort;
        _settings.UseHttps              = ChkHttps.IsChecked == true;
        _settings.RefreshIntervalSeconds = refresh;
        _settings.IsDarkMode            = ChkDarkMode.IsChecked == true;
        _settings.AutoStart = ChkAutoStart.IsChecked == true;
        // Saved to the database; the service reads the new ports and interval only after a
        // restart, as the message says.
        _db.SaveSettings(_settings);
        // Refreshes the URL label so it shows the new HTTP port straight away.
        UpdateBrowserUrl();

        MessageBox.Show("Settings saved.\nRestart the service to apply port and interval changes.",
            "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- Path Configuration ----

    private void BtnPathsHelp_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "To change file paths safely:\n\n" +
            "1. Stop and uninstall the service (Windows Service tab).\n" +
            "2. Move all files to the new location.\n" +
            "3. Use Browse to select the new location below.\n" +
            "4. Click Save Path Settings, then restart this Config app.\n" +
            "5. Reinstall the service.",
            "How to Change Paths",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void BtnBrowseDbPath_Click(object sender, RoutedEventArgs e)
    {
        // CheckFileExists is false so a file that does not exist yet can be chosen as the new
        // location, while CheckPathExists still requires an existing folder.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title            = "Select Database File Location",
            Filter           = "SQLite Database|*.db|All Files|*.*",
            FileName         = "FenleLio-RDSM-DC.db",
            CheckFileExists  = false,
            CheckPathExists  = true,
            InitialDirectory = Path.GetDirectoryName(TxtDbPath.Text) ?? DatabaseService.DefaultDataDir
        };

        // Only the text box changes here; nothing is stored until Save Path Settings.
        if (dlg.ShowDialog() == true)
            TxtDbPath.Text = dlg.FileName;
    }

    private void BtnBrowseExePath_Click(object sender, RoutedEventArgs e)
    {
        // InitialDirectory falls back to the default data folder when GetDirectoryName of the
        // current text yields null.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title            = "Select Service Executable Location",
            Filter           = "Executable|*.exe|All Files|*.*",
            FileName         = "SE-FenleLio-RDSM-DC.exe",
            CheckFileExists  = false,
            CheckPathExists  = true,
            InitialDirectory = Path.GetDirectoryName(TxtServiceExePathSetting.Text) ?? DatabaseService.DefaultDataDir
        };

        if (dlg.ShowDialog() == true)
            TxtServiceExePathSetting.Text = dlg.FileName;
    }

    private void BtnSavePathSettings_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so stray spaces neither fail the empty check nor end up in the stored path.
        var dbPath  = TxtDbPath.Text.Trim();
        var exePath = TxtServiceExePathSetting.Text.Trim();

        if (string.IsNullOrEmpty(dbPath) || string.IsNullOrEmpty(exePath))
        {
            MessageBox.Show("Database path and service executable path cannot be empty.",
                "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A path equal to the default, ignoring case, is stored as null. This keeps the setting
        // following the default rather than pinning today's value, and a path differing from
        // DefaultDbPath only in case counts as default.
        _settings.CustomDatabasePath  = string.Equals(dbPath,  DatabaseService.DefaultDbPath,         StringComparison.OrdinalIgnoreCase) ? null : dbPath;
        _settings.CustomServiceExePath = string.Equals(exePath, ServiceManager.DefaultServiceExePath,  StringComparison.OrdinalIgnoreCase) ? null : exePath;
        // Saved immediately, but as the message explains, the new paths are used only after the
        // app restarts and the service is reinstalled.
        _db.SaveSettings(_settings);

        MessageBox.Show(
            "Path settings saved.\n\n" +
            "Please restart the Config app for the new paths to take effect.\n" +
            "The Windows Service must also be stopped, uninstalled, and reinstalled\n" +
            "at the new executable location.",
            "Paths Saved",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
