/*
 * Acts as the top-level WPF view model for monitoring computers and user sessions. It receives
 * snapshots, status and info pushed by a DataCollectorClient, keeps the latest unfiltered computer
 * and session lists, and projects them through a group filter into the bound Computers and
 * Sessions collections. Client events are marshalled onto the UI dispatcher before any state
 * changes, and each snapshot replaces the stored lists, reapplies the filter and re-raises the
 * derived counters. Administrative commands go through LocalCommandService or the client, write a
 * ClientAuditService record and show a message box on failure. SwitchClient unwires the old
 * client, empties all state and wires the new one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using FenleLio.RDSM.EnterpriseClient.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.EnterpriseClient.ViewModels;

/// <summary>
/// Derived properties have no backing fields, so each setter and NotifyTotals must raise
/// PropertyChanged for every dependent name, or bound views keep showing stale values.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{

    private DataCollectorClient _client;
    private ClientAuditService _audit;
    private AppPage _currentPage = AppPage.Sessions;
    private bool _isConnected;
    private CollectorInfo? _collectorInfo;
    private CollectorStatus? _collectorStatus;
    private string? _groupFilter;
    /// <summary>
    /// The starting theme comes from the persisted settings, and the IsDarkMode setter writes
    /// changes back to them.
    /// </summary>
    private bool _isDarkMode = App.Settings.IsDarkMode;



    public AppPage CurrentPage
    {
        get => _currentPage;
        // PageTitle is computed from CurrentPage, so it is raised here alongside it.
        set { _currentPage = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageTitle)); }
    }

    public string PageTitle => CurrentPage.ToString();

    public bool IsConnected
    {
        get => _isConnected;
        set { _isConnected = value; OnPropertyChanged(); }
    }

    public CollectorInfo? CollectorInfo
    {
        get => _collectorInfo;
        // CollectorSummary, DataCollectorName and GroupCount all read _collectorInfo, so each is
        // re-raised whenever the info object is replaced, including when SwitchClient sets it to
        // null.
        set { _collectorInfo = value; OnPropertyChanged(); OnPropertyChanged(nameof(CollectorSummary)); OnPropertyChanged(nameof(DataCollectorName)); OnPropertyChanged(nameof(GroupCount)); }
    }

    /// <summary>
    /// For a collector on HOST-A with 3 groups, this reads "Connected to HOST-A — 3 groups".
    /// </summary>
    public string CollectorSummary => _collectorInfo == null
        ? "Not connected"
        : $"Connected to {_collectorInfo.MachineName} — {_collectorInfo.Groups.Count} groups";

    public string DataCollectorName => _collectorInfo?.MachineName ?? "–";
    public int GroupCount => _collectorInfo?.Groups.Count ?? 0;

    public CollectorStatus? CollectorStatus
    {
        get => _collectorStatus;
        // These three names read _collectorStatus. LastRefreshDisplay is raised only here, because
        // NotifyTotals does not include it.
        set { _collectorStatus = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusBarText)); OnPropertyChanged(nameof(ConnectedClients)); OnPropertyChanged(nameof(LastRefreshDisplay)); }
    }

    /// <summary>
    /// The admin list is shown only when at least two admins are connected. This is not a setter,
    /// so OnStatus raises it by hand after rebuilding ConnectedAdmins.
    /// </summary>
    public bool ShowOnlineAdmins => ConnectedAdmins.Count > 1;

    /// <summary>
    /// With 8 of 10 computers online and 42 sessions, this gives "8/10 online | 42 sessions |
    /// Refreshed " followed by the refresh time converted to local HH:mm:ss.
    /// </summary>
    public string StatusBarText => _collectorStatus == null
        ? "Connecting…"
        : $"{_collectorStatus.OnlineComputers}/{_collectorStatus.TotalComputers} online" +
          $" | {_collectorStatus.TotalSessions} sessions" +
          $" | Refreshed {_collectorStatus.LastRefresh.ToLocalTime():HH:mm:ss}";

    public int ConnectedClients => _collectorStatus?.ConnectedClients ?? 0;
    public string LastRefreshDisplay => _collectorStatus?.LastRefresh.ToLocalTime().ToString("HH:mm:ss") ?? "–";

    public string? GroupFilter
    {
        get => _groupFilter;
        // Changing the filter reprojects the stored lists at once, then re-raises the counters
        // because they count the filtered collections.
        set { _groupFilter = value; OnPropertyChanged(); ApplyFilters(); NotifyTotals(); }
    }

    /// <summary>
    /// These counts run over the filtered Computers and Sessions, not the full snapshot, so they
    /// follow the group filter and are recomputed on every read.
    /// </summary>
    public int TotalSessions => Sessions.Count;
    public int ActiveSessionCount => Sessions.Count(s => s.State == SessionState.Active);
    public int IdleSessionCount => Sessions.Count(s => s.State == SessionState.Idle);
    public int DisconnectedCount => Sessions.Count(s => s.State == SessionState.Disconnected);
    public int TotalComputers => Computers.Count;
    public int OnlineComputers => Computers.Count(c => c.IsOnline);
    public int OfflineComputers => Computers.Count(c => !c.IsOnline);
    /// <summary>
    /// For online CPU values 20, 40 and 45 the mean is 35 and the display is "35%". If no computer
    /// is online it shows a dash, which also avoids calling Average on an empty sequence, since
    /// that would throw.
    /// </summary>
    public string AvgCpuDisplay { get {
        var online = Computers.Where(c => c.IsOnline).ToList();
        if (online.Count == 0) return "–";
        return $"{online.Average(c => c.CpuPercent):F0}%";
    } }

    public ObservableCollection<ComputerInfo> Computers { get; } = new();
    public ObservableCollection<UserSession> Sessions { get; } = new();
    public ObservableCollection<string> ConnectedAdmins { get; } = new();
    /// <summary>
    /// _allComputers and _allSessions hold the latest snapshot before filtering. Computers and
    /// Sessions hold only the filtered projection that views bind to.
    /// </summary>
    private List<ComputerInfo> _allComputers = new();
    private List<UserSession> _allSessions = new();
    public ObservableCollection<string> AvailableGroups { get; } = new();


    public bool IsDarkMode
    {
        get => _isDarkMode;
        set
        {
            _isDarkMode = value;
            // The new value is saved to settings, the application theme is applied, and the
            // analytics view model is told to restyle. AnalyticsVM is assigned in the constructor,
            // so this setter relies on construction having finished.
            App.Settings.IsDarkMode = value;
            App.SetTheme(value);
            AnalyticsVM.RefreshTheme(value);
            OnPropertyChanged();
        }
    }

    // Drill-down
    public string? DrillComputer { get; set; }
    /// <summary>
    /// These are plain auto-properties with no change notification. NavigateAnalyticsCommand sets
    /// them before switching to the Analytics page.
    /// </summary>
    public string? DrillUser { get; set; }
    public string? DrillTab { get; set; }

    // Commands
    public ICommand NavigateCommand { get; }
    public ICommand ToggleDarkModeCommand { get; }
    public ICommand LogoffUserCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand ShutdownCommand { get; }
    public ICommand LogoffAllCommand { get; }
    public ICommand SendMessageCommand { get; }
    public ICommand NavigateAnalyticsCommand { get; }
    public ICommand EnableLogonCommand { get; }
    public ICommand DisableLogonCommand { get; }
    public ICommand DrainModeCommand { get; }
    public ICommand SendComputerMessageCommand { get; }
    public ICommand RefreshSelectedCommand { get; }
    public ICommand DisconnectSessionCommand { get; }
    public ICommand ResetSessionCommand { get; }
    public ICommand ShadowSessionCommand { get; }

    public AnalyticsViewModel AnalyticsVM { get; private set; }

    public MainViewModel(DataCollectorClient client, ClientAuditService audit)
    {
        _client = client;
        _audit = audit;

        // The lambdas only capture methods and properties. AnalyticsVM is created after this
        // block, and the drill command reads it only when it executes.
        NavigateCommand = new RelayCommand<AppPage>(p => CurrentPage = p);
        ToggleDarkModeCommand = new RelayCommand(() => IsDarkMode = !IsDarkMode);
        LogoffUserCommand = new RelayCommand<UserSession>(async s => await LogoffAsync(s));
        RestartCommand = new RelayCommand<ComputerInfo>(async c => await RestartAsync(c));
        ShutdownCommand = new RelayCommand<ComputerInfo>(async c => await ShutdownAsync(c));
        LogoffAllCommand = new RelayCommand<ComputerInfo>(async c => await LogoffAllAsync(c));
        // The parameter must be a (session, title, message) tuple, unpacked by position.
        SendMessageCommand = new RelayCommand<(UserSession, string, string)>(async t => await SendMessageAsync(t.Item1, t.Item2, t.Item3));
        EnableLogonCommand = new RelayCommand<ComputerInfo>(async c => await SetLogonAsync(c, true));
        DisableLogonCommand = new RelayCommand<ComputerInfo>(async c => await SetLogonAsync(c, false));
        DrainModeCommand = new RelayCommand<ComputerInfo>(async c => await SetDrainAsync(c));
        SendComputerMessageCommand = new RelayCommand<(ComputerInfo, string)>(async t => await SendComputerMessageAsync(t.Item1, t.Item2));
        RefreshSelectedCommand = new RelayCommand<IEnumerable<ComputerInfo>>(async cs => await RefreshSelectedAsync(cs));
        DisconnectSessionCommand = new RelayCommand<UserSession>(async s => await DisconnectSessionAsync(s));
        ResetSessionCommand = new RelayCommand<UserSession>(async s => await ResetSessionAsync(s));
        ShadowSessionCommand = new RelayCommand<UserSession>(s => ShadowSession(s));
        NavigateAnalyticsCommand = new RelayCommand<string>(drill =>
        {
            // For "bandwidth:user1:HOST-A" the remainder "user1:HOST-A" splits at most once,
            // giving user "user1" and machine "HOST-A". A machine part may therefore contain
            // further colons. For "bandwidth:" alone, user becomes "" and machine null.
            if (drill?.StartsWith("bandwidth:") == true)
            {
                var raw = drill["bandwidth:".Length..];
                var parts = raw.Split(':', 2);
                var user = parts.Length > 0 ? parts[0] : null;
                var machine = parts.Length > 1 ? parts[1] : null;
                DrillUser = user;
                DrillComputer = machine;
                DrillTab = "bandwidth";
                CurrentPage = AppPage.Analytics;
                AnalyticsVM.DrillToUserBandwidth(user, machine);
            }
            else if (drill?.StartsWith("computer:") == true)
            {
                var raw = drill["computer:".Length..];
                DrillComputer = raw;
                CurrentPage = AppPage.Analytics;
                AnalyticsVM.DrillTo(raw);
            }
            else if (drill?.StartsWith("user:") == true)
            {
                var raw = drill["user:".Length..];
                DrillUser = raw;
                // The "user:" prefix records DrillUser and changes page, but does not call into
                // AnalyticsVM.
                CurrentPage = AppPage.Analytics;
            }
            else
            {
                // A null or unrecognised parameter just opens Analytics without changing any drill
                // property.
                CurrentPage = AppPage.Analytics;
            }
        });
        // The analytics view model receives the same Computers collection instance, so it sees the
        // filtered list as ApplyFilters changes it.
        AnalyticsVM = new AnalyticsViewModel(_client,Computers);

        WireClientEvents();
        // IsConnected is set to true right after wiring. Later changes come from the client's
        // Disconnected and Reconnected events.
        IsConnected = true;
    }

    /// <summary>
    /// All event handling is detached before _client is replaced, so the old client's snapshots,
    /// status, info and connection changes stop reaching the emptied state. NotifyTotals runs after
    /// clearing so the counters drop to zero before new data arrives.
    /// </summary>
    public void SwitchClient(DataCollectorClient newClient, ClientAuditService newAudit)
    {
        // Unwiring must happen while _client still points at the old instance. Doing it after the
        // assignment would leave the old client's handlers attached.
        UnwireClientEvents();
        _client = newClient;
        _audit = newAudit;
        // New list instances are assigned rather than cleared, because ApplyFilters may have kept
        // a reference to these lists as its unfiltered result.
        _allComputers = new();
        _allSessions = new();
        Computers.Clear();
        Sessions.Clear();
        AvailableGroups.Clear();
        ConnectedAdmins.Clear();
        CollectorInfo = null;
        CollectorStatus = null;
        IsConnected = false;
        NotifyTotals();
        WireClientEvents();
        // The analytics view model is pointed at the new client after this view model is rewired,
        // and IsConnected returns to true only at the end.
        AnalyticsVM.UpdateClient(newClient);
        IsConnected = true;
    }

    /// <summary>
    /// Handlers must be attached exactly once per client instance. Calling this twice without
    /// UnwireClientEvents would process each event twice.
    /// </summary>
    private void WireClientEvents()
    {
        _client.SnapshotReceived += OnSnapshot;
        _client.StatusReceived += OnStatus;
        _client.InfoReceived += OnInfo;
        _client.Disconnected += OnDisconnected;
        _client.Reconnected += OnReconnected;
    }

    private void UnwireClientEvents()
    {
        _client.SnapshotReceived -= OnSnapshot;
        _client.StatusReceived -= OnStatus;
        _client.InfoReceived -= OnInfo;
        _client.Disconnected -= OnDisconnected;
        _client.Reconnected -= OnReconnected;
    }

    /// <summary>
    /// Client events may arrive on a non-UI thread, and bound ObservableCollections must be changed
    /// on the dispatcher thread. If Application.Current is null, the update is dropped.
    /// </summary>
    private void OnStatus(CollectorStatus s) => Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            CollectorStatus = s;
            ConnectedAdmins.Clear();
            // The admin list is fully rebuilt from each status rather than diffed.
            foreach (var a in s.ConnectedAdmins) ConnectedAdmins.Add(a);
            OnPropertyChanged(nameof(ShowOnlineAdmins));
        });

    private void OnInfo(CollectorInfo info) => Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            CollectorInfo = info;
            // Groups are refreshed after CollectorInfo is set. This may reset GroupFilter, which
            // in turn reprojects the lists.
            UpdateGroups(info.Groups);
        });

    private void OnDisconnected(Exception? _) => Application.Current?.Dispatcher.InvokeAsync(() => IsConnected = false);
    private void OnReconnected() => Application.Current?.Dispatcher.InvokeAsync(() => IsConnected = true);

    private void OnSnapshot(DataSnapshot snap)
    {
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Computers are merged before sessions, so the first ApplyFilters pass runs with the
            // new computers and the previous sessions. The second pass makes both current before
            // the totals are raised.
            MergeComputers(snap.Computers);
            MergeSessions(snap.Sessions);
            NotifyTotals();
        });
    }

    private void MergeComputers(List<ComputerInfo> fresh)
    {
        // The snapshot list is stored as is, not copied. Later filtering reads it directly.
        _allComputers = fresh;
        ApplyFilters();
    }

    private void MergeSessions(List<UserSession> fresh)
    {
        _allSessions = fresh;
        ApplyFilters();
    }

    private void UpdateGroups(List<AdGroup> groups)
    {
        AvailableGroups.Clear();
        // The "(All Groups)" sentinel is always first. ApplyFilters treats it, null and "" as no
        // filter.
        AvailableGroups.Add("(All Groups)");
        foreach (var g in groups) AvailableGroups.Add(g.DisplayName);
        // A filter that no longer exists among the groups (a case-sensitive Contains) is reset
        // through the GroupFilter setter, so the lists are reprojected and the totals raised.
        if (_groupFilter == null || !AvailableGroups.Contains(_groupFilter))
            GroupFilter = "(All Groups)";
    }

    private void ApplyFilters()
    {
        // Group matching ignores case. With filter "sales", a computer whose Groups list holds
        // "Sales" is kept.
        var filteredComputers = string.IsNullOrEmpty(_groupFilter) || _groupFilter == "(All Groups)"
            ? _allComputers
            : _allComputers.Where(c => c.Groups.Contains(_groupFilter, StringComparer.OrdinalIgnoreCase)).ToList();
        var filteredNames = filteredComputers.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When the name set is as large as the full computer list, the whole session list is used
        // without a per-session name lookup. Otherwise a session is kept only if its ComputerName
        // is in the filtered set, ignoring case.
        var filteredSessions = filteredNames.Count == _allComputers.Count
            ? _allSessions
            : _allSessions.Where(s => filteredNames.Contains(s.ComputerName)).ToList();

        // Computers no longer in the filtered set are removed first. The snapshot is materialised
        // with ToList so the collection is not changed while it is being enumerated.
        foreach (var existing in Computers.Where(c => !filteredNames.Contains(c.Name)).ToList())
            Computers.Remove(existing);

        // Computers are updated in place by index, preserving their order and any selection bound
        // to surviving rows. New names are appended. The name match here is an ordinal,
        // case-sensitive comparison, and the search is linear for each computer.
        foreach (var fc in filteredComputers)
        {
            var idx = -1;
            for (var i = 0; i < Computers.Count; i++)
                if (Computers[i].Name == fc.Name) { idx = i; break; }
            if (idx >= 0) Computers[idx] = fc;
            else Computers.Add(fc);
        }

        // Sessions, unlike computers, are rebuilt completely on each pass.
        Sessions.Clear();
        foreach (var fs in filteredSessions) Sessions.Add(fs);
    }

    /// <summary>
    /// Every counter is computed on read, so nothing refreshes in views until these names are
    /// raised. Callers invoke this after the collections change.
    /// </summary>
    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(TotalSessions));
        OnPropertyChanged(nameof(ActiveSessionCount));
        OnPropertyChanged(nameof(IdleSessionCount));
        OnPropertyChanged(nameof(DisconnectedCount));
        OnPropertyChanged(nameof(TotalComputers));
        OnPropertyChanged(nameof(OnlineComputers));
        OnPropertyChanged(nameof(OfflineComputers));
        OnPropertyChanged(nameof(AvgCpuDisplay));
        OnPropertyChanged(nameof(StatusBarText));
        OnPropertyChanged(nameof(ConnectedClients));
    }


    private async Task LogoffAsync(UserSession? session)
    {
        if (session == null) return;
        // User logoff goes through the static LocalCommandService rather than the collector
        // client. The audit record is written whether the call succeeds or fails.
        var result = await LocalCommandService.LogoffUserAsync(session.ComputerName, session.Username, session.SessionId);
        _audit.Record(AuditAction.LogoffUser, session.Username, $"Computer: {session.ComputerName}, Session: {session.SessionId}", result.Success, result.ErrorMessage);
        if (!result.Success)
            MessageBox.Show("Logoff failed: " + result.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task RestartAsync(ComputerInfo? computer)
    {
        if (computer == null) return;
        // The action stops unless the user explicitly chooses Yes. Closing the dialog also cancels
        // it.
        if (MessageBox.Show($"Restart {computer.Name}?", "Confirm Restart", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await LocalCommandService.RestartComputerAsync(computer.Name);
        _audit.Record(AuditAction.RestartComputer, computer.Name, "", result.Success, result.ErrorMessage);
        if (!result.Success)
            MessageBox.Show("Restart failed: " + result.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task ShutdownAsync(ComputerInfo? computer)
    {
        if (computer == null) return;
        if (MessageBox.Show($"Shut down {computer.Name}?", "Confirm Shutdown", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var result = await LocalCommandService.ShutdownComputerAsync(computer.Name);
        _audit.Record(AuditAction.ShutdownComputer, computer.Name, "", result.Success, result.ErrorMessage);
        if (!result.Success)
            MessageBox.Show("Shutdown failed: " + result.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task LogoffAllAsync(ComputerInfo? computer)
    {
        if (computer == null) return;
        if (MessageBox.Show($"Log off ALL users on {computer.Name}?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The list is taken from the filtered Sessions collection, keeping Active, Idle and
        // Disconnected states. It is materialised before the awaits so later snapshot updates
        // cannot change it mid-loop.
        var sessions = Sessions.Where(s => s.ComputerName == computer.Name && s.State is SessionState.Active or SessionState.Idle or SessionState.Disconnected).ToList();
        var errors = new List<string>();
        foreach (var s in sessions)
        {
            // Logoffs run one after another. A failure is collected and does not stop the
            // remaining sessions.
            var r = await LocalCommandService.LogoffUserAsync(computer.Name, s.Username, s.SessionId);
            if (!r.Success) errors.Add($"{s.Username}: {r.ErrorMessage}");
        }
        var ok = errors.Count == 0;
        // The whole batch writes a single audit entry. For example, two failures out of 5 sessions
        // record "5 sessions", false and both errors joined with "; ".
        _audit.Record(AuditAction.LogoffAll, computer.Name, $"{sessions.Count} sessions", ok, ok ? null : string.Join("; ", errors));
        if (!ok)
            MessageBox.Show("Some logoffs failed:\n" + string.Join("\n", errors), "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SendMessageAsync(UserSession? session, string title, string message)
    {
        var result = await LocalCommandService.SendMessageAsync(session.ComputerName, session.SessionId, title, message);
        // Only the first 80 characters of the message go into the audit detail. A 200-character
        // message is recorded as its first 80, and a shorter one in full.
        _audit.Record(AuditAction.SendMessage, session.Username, $"Computer: {session.ComputerName}, Msg: {message[..Math.Min(80,message.Length)]}", result.Success, result.ErrorMessage);
        if (!result.Success)
            MessageBox.Show("Send message failed: " + result.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SetLogonAsync(ComputerInfo? computer, bool enabled)
    {
        if (computer == null) return;
        var mode = enabled ? LogonMode.Enabled : LogonMode.Disabled;
        var r = await LocalCommandService.SetLogonModeAsync(computer.Name, mode);
        _audit.Record(enabled ? AuditAction.EnableLogon : AuditAction.DisableLogon, computer.Name, "", r.Success, r.ErrorMessage);
        // On success the local ComputerInfo is updated without waiting for a snapshot. Enabling
        // also clears drain mode, while disabling leaves DrainMode as it was.
        if (r.Success) { computer.LogonEnabled = enabled; if (enabled) computer.DrainMode = false; }
        else MessageBox.Show((enabled ? "Enable" : "Disable") + " Logon failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SetDrainAsync(ComputerInfo? computer)
    {
        if (computer == null) return;
        var r = await LocalCommandService.SetLogonModeAsync(computer.Name, LogonMode.Drain);
        _audit.Record(AuditAction.DrainMode, computer.Name, "", r.Success, r.ErrorMessage);
        // Drain counts as logon-disabled plus DrainMode true. The next snapshot replaces these
        // objects with the collector's own values.
        if (r.Success) { computer.LogonEnabled = false; computer.DrainMode = true; }
        else MessageBox.Show("Drain Mode failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task SendComputerMessageAsync(ComputerInfo? computer, string message)
    {
        // Blank or whitespace-only messages are ignored without an audit record. Unlike
        // per-session messages, this one is sent through the collector client with a fixed title.
        if (computer == null || string.IsNullOrWhiteSpace(message)) return;
        var result = await _client.SendComputerMessageAsync(computer.Name, "Message from Admin", message);
        _audit.Record(AuditAction.SendMessage, computer.Name, message[..Math.Min(80, message.Length)], result.Success, result.ErrorMessage);
        if (!result.Success)
            MessageBox.Show("Send message failed: " + result.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task RefreshSelectedAsync(IEnumerable<ComputerInfo>? computers)
    {
        // A null selection becomes an empty name list that is still sent to the client. No audit
        // record is written for refreshes.
        var names = computers?.Select(c => c.Name).ToList() ?? new List<string>();
        var r = await _client.RefreshComputersAsync(names);
        // Timeout-style failures are silent. Only other errors show a message box.
        if (!r.Success && !IsTimeoutError(r.ErrorMessage))
            MessageBox.Show("Refresh failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// This public counterpart takes names instead of ComputerInfo objects, and handles null and
    /// errors in the same way.
    /// </summary>
    public async Task RefreshComputersAsync(IEnumerable<string>? computers = null)
    {
        var names = computers?.ToList() ?? new List<string>();
        var r = await _client.RefreshComputersAsync(names);
        if (!r.Success && !IsTimeoutError(r.ErrorMessage))
            MessageBox.Show("Refresh failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// A failure counts as a timeout when its message contains either marker text, for example a
    /// message including "request was canceled". A null message is never treated as a timeout.
    /// </summary>
    private static bool IsTimeoutError(string? msg) =>
        msg != null && (msg.Contains("HttpClient.Timeout") || msg.Contains("request was canceled"));

    private async Task DisconnectSessionAsync(UserSession? session)
    {
        if (session == null) return;
        // Disconnect asks for no confirmation, unlike reset.
        var r = await _client.DisconnectSessionAsync(session.ComputerName, session.SessionId);
        _audit.Record(AuditAction.DisconnectSession, session.Username, $"Computer: {session.ComputerName}, Session: {session.SessionId}", r.Success, r.ErrorMessage);
        if (!r.Success) MessageBox.Show("Disconnect failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShadowSession(UserSession? session)
    {
        if (session == null) return;
        try
        {
            // With UseShellExecute off and ArgumentList in use, each argument is passed
            // separately. Session 3 on HOST-A launches mstsc.exe with "/shadow:3", "/v:HOST-A" and
            // "/control".
            var startInfo = new ProcessStartInfo("mstsc.exe")
            {
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add($"/shadow:{session.SessionId}");
            startInfo.ArgumentList.Add($"/v:{session.ComputerName}");
            startInfo.ArgumentList.Add("/control");
            Process.Start(startInfo);
            // Success is recorded once the process starts. Whether the shadow connection itself
            // succeeds is not observed.
            _audit.Record(AuditAction.ShadowSession, session.Username,
                $"Computer: {session.ComputerName}, Session: {session.SessionId}", true);
        }
        catch (Exception ex)
        {
            // Any exception from building or starting the process is audited as a failure with its
            // message, then shown to the user.
            _audit.Record(AuditAction.ShadowSession, session.Username,
                $"Computer: {session.ComputerName}, Session: {session.SessionId}", false, ex.Message);
            MessageBox.Show("Failed to start shadow session:\n" + ex.Message +
                "\n\nEnsure Remote Desktop shadowing is allowed on the RDS server.",
                "Shadow Session", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// These pass-throughs always use the current _client, so after SwitchClient they reach the new
    /// collector. They write no audit record.
    /// </summary>
    public Task<List<ProcessInfo>?> GetSessionProcessesAsync(string computer, int sessionId) =>
        _client.GetProcessesAsync(computer, sessionId);

    public Task<CommandResult> KillProcessAsync(string computer, int pid) =>
        _client.KillProcessAsync(computer, pid);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when a setter calls this without an
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private async Task ResetSessionAsync(UserSession? session)
    {
        if (session == null) return;
        if (MessageBox.Show($"Reset session for {session.Username} on {session.ComputerName}?",
            "Confirm Reset", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Reset runs through the collector client only after the user confirms. The audit record
        // carries the same computer and session detail as disconnect.
        var r = await _client.ResetSessionAsync(session.ComputerName, session.SessionId);
        _audit.Record(AuditAction.ResetSession, session.Username, $"Computer: {session.ComputerName}, Session: {session.SessionId}", r.Success, r.ErrorMessage);
        if (!r.Success) MessageBox.Show("Reset failed: " + r.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
