/*
 * Backs an analytics view with chart series, axes, titles and filter lists built from data fetched
 * through DataCollectorClient. LoadDataAsync reads the selected time range, computer and user,
 * starts the aggregate requests together, then replaces each chart's series and axes in turn and
 * reports the outcome in StatusText. RefreshCommand, DrillTo and DrillToUserBandwidth all lead
 * into it. The computer list mirrors a shared ComputerInfo collection, while the user list is
 * reloaded by each load, and both are narrowed by search text with the selection restored where
 * possible. Axis and legend paints follow a dark or light color that RefreshTheme swaps by
 * rebuilding the axes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using FenleLio.RDSM.EnterpriseClient.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.EnterpriseClient.ViewModels;

/// <summary>
/// Every bindable property raises PropertyChanged on each set, even when the value is unchanged.
/// Chart properties are replaced as whole arrays, so bound charts always receive a new instance;
/// the few axes edited in place are announced by hand in RefreshTheme.
/// </summary>
public class AnalyticsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Not readonly because UpdateClient replaces it. LoadDataAsync reads the field at each
    /// request, so its later awaited requests use whichever client is current when they start.
    /// </summary>
    private DataCollectorClient _client;
    /// <summary>
    /// Shared with the owner that passed it in; this class only reads names from it and listens to
    /// CollectionChanged.
    /// </summary>
    private readonly ObservableCollection<ComputerInfo> _computers;

    /// <summary>
    /// Ten series colors picked by index. Fixed indices keep their meaning across charts: 0 for CPU
    /// and totals, 1 for memory, and 2, 3 and 5 for active, idle and disconnected sessions.
    /// BuildAllComputerSeries cycles through all ten.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        SKColor.Parse("#3B82F6"),
        SKColor.Parse("#EF4444"),
        SKColor.Parse("#22C55E"),
        SKColor.Parse("#F59E0B"),
        SKColor.Parse("#8B5CF6"),
        SKColor.Parse("#06B6D4"),
        SKColor.Parse("#EC4899"),
        SKColor.Parse("#10B981"),
        SKColor.Parse("#F97316"),
        SKColor.Parse("#14B8A6")
    };

    /// <summary>
    /// Read by every axis built after it is set. RefreshTheme changes it, and that change must come
    /// before new axes are built for it to show.
    /// </summary>
    private SKColor _axisColor = App.Settings.IsDarkMode ? SKColor.Parse("#FB923C") : SKColors.Black;

    /// <summary>
    /// Returns a new paint on each read, so each axis gets its own paint object in the color
    /// current at build time. Axes built earlier keep their old color until they are rebuilt or
    /// repainted.
    /// </summary>
    private SolidColorPaint AxisPaint => new(_axisColor);

    /// <summary>
    /// Starts in the same color as _axisColor but is a separate object; RefreshTheme replaces it
    /// through the setter so the bound legend is notified.
    /// </summary>
    private SolidColorPaint _legendPaint = new(App.Settings.IsDarkMode ? SKColor.Parse("#FB923C") : SKColors.Black);
    /// <summary>
    /// Private setter: only RefreshTheme replaces it.
    /// </summary>
    public SolidColorPaint LegendPaint
    {
        get => _legendPaint;
        private set
        {
            _legendPaint = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Builds a date axis with a one-minute unit step and the given label formatter, painted in the
    /// current axis color.
    /// </summary>
    private DateTimeAxis DateAxis(Func<DateTime, string> fmt)
    {
        var a = new DateTimeAxis(TimeSpan.FromMinutes(1), fmt);
        a.LabelsPaint = AxisPaint;
        return a;
    }

    /// <summary>
    /// Optional arguments set only what is given, so an omitted limit leaves that end auto-scaled;
    /// for example ValueAxis("Sessions", 0) fixes only the minimum at zero.
    /// </summary>
    private Axis ValueAxis(string? name = null, double? min = null, double? max = null)
    {
        var a = new Axis { LabelsPaint = AxisPaint, NamePaint = AxisPaint };
        if (name != null) a.Name = name;
        if (min != null) a.MinLimit = min;
        if (max != null) a.MaxLimit = max;
        return a;
    }

    /// <summary>
    /// Called by the constructor to build the first axes, and again when the theme changes. It
    /// recolors axes and the legend only; existing series keep their own fills and strokes. Axes
    /// with fixed labels are rebuilt from scratch. The top-computer and top-user Y axes hold labels
    /// from the last load, so they are repainted in place and announced by hand because their
    /// arrays do not change.
    /// </summary>
    public void RefreshTheme(bool isDark)
    {
        _axisColor = isDark ? SKColor.Parse("#FB923C") : SKColors.Black;
        LegendPaint = new SolidColorPaint(_axisColor);

        // Rebuild Axis[] template collections so they pick up the new color
        var (hoursDefault, _) = ParseTimeRange(SelectedTimeRange);
        var fmtDefault = DateFormatter(hoursDefault);

        CpuMemXAxes = [DateAxis(fmtDefault)];
        CpuMemYAxes = [ValueAxis("Percent %", 0, 100)];
        SessionXAxes = [DateAxis(fmtDefault)];
        SessionYAxes = [ValueAxis("Sessions", 0)];
        TrendsXAxes = [DateAxis(fmtDefault)];
        TrendsYAxes = [ValueAxis("Sessions", 0)];
        CpuTrendsXAxes = [DateAxis(fmtDefault)];
        CpuTrendsYAxes = [ValueAxis("CPU %", 0, 100)];
        MemTrendsXAxes = [DateAxis(fmtDefault)];
        MemTrendsYAxes = [ValueAxis("Memory %", 0, 100)];
        PeakXAxes = [ValueAxis("Avg Sessions", 0)];
        PeakYAxes = [new Axis { Labels = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToArray(), LabelsPaint = AxisPaint, NamePaint = AxisPaint }];
        BandwidthXAxes = [DateAxis(fmtDefault)];
        // Keeps the unit chosen by the last bandwidth load, KB/s or MB/s, as the axis name. Before
        // any load the array is empty and KB/s is used.
        BandwidthYAxes = [ValueAxis(BandwidthYAxes.Length > 0 ? (BandwidthYAxes[0].Name ?? "KB/s") : "KB/s", 0)];
        TopComputersXAxes = [ValueAxis("Avg Concurrent Sessions", 0)];
        // Empty until the first successful load. With no data labels to repaint, the step is
        // skipped and LoadDataAsync builds the axis later.
        if (TopComputersYAxes.Length > 0)
        {
            TopComputersYAxes[0].LabelsPaint = AxisPaint;
            TopComputersYAxes[0].NamePaint = AxisPaint;
            OnPropertyChanged(nameof(TopComputersYAxes));
        }
        TopUsersCpuXAxes = [ValueAxis("Avg CPU %", 0, 100)];
        TopUsersMemXAxes = [ValueAxis("Avg Memory (MB)", 0)];
        if (TopUsersCpuYAxes.Length > 0)
        {
            TopUsersCpuYAxes[0].LabelsPaint = AxisPaint;
            TopUsersCpuYAxes[0].NamePaint = AxisPaint;
            OnPropertyChanged(nameof(TopUsersCpuYAxes));
        }
        if (TopUsersMemYAxes.Length > 0)
        {
            TopUsersMemYAxes[0].LabelsPaint = AxisPaint;
            TopUsersMemYAxes[0].NamePaint = AxisPaint;
            OnPropertyChanged(nameof(TopUsersMemYAxes));
        }
    }

    private string? _selectedComputer;
    /// <summary>
    /// Setting this only notifies; data is reloaded by LoadDataAsync, not by the setter.
    /// LoadDataAsync treats null and All Computers the same.
    /// </summary>
    public string? SelectedComputer
    {
        get => _selectedComputer;
        set { _selectedComputer = value; OnPropertyChanged(); }
    }

    private string? _selectedUser;
    public string? SelectedUser
    {
        get => _selectedUser;
        set { _selectedUser = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The default matches the fallback of ParseTimeRange, so the default and any unknown value
    /// both query seven days.
    /// </summary>
    private string _selectedTimeRange = "Last 7 Days";
    public string SelectedTimeRange
    {
        get => _selectedTimeRange;
        set { _selectedTimeRange = value; OnPropertyChanged(); }
    }

    private bool _isLoading;
    /// <summary>
    /// True from the start of LoadDataAsync until its finally block, on success and on failure.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    private string _statusText = "Select a time range and click Refresh.";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }

    // Per-computer charts
    private ISeries[] _cpuMemSeries = Array.Empty<ISeries>();
    public ISeries[] CpuMemSeries
    {
        get => _cpuMemSeries;
        set { _cpuMemSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _cpuMemXAxes = Array.Empty<Axis>();
    public Axis[] CpuMemXAxes
    {
        get => _cpuMemXAxes;
        set { _cpuMemXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _cpuMemYAxes = Array.Empty<Axis>();
    public Axis[] CpuMemYAxes
    {
        get => _cpuMemYAxes;
        set { _cpuMemYAxes = value; OnPropertyChanged(); }
    }

    private ISeries[] _sessionSeries = Array.Empty<ISeries>();
    public ISeries[] SessionSeries
    {
        get => _sessionSeries;
        set { _sessionSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _sessionXAxes = Array.Empty<Axis>();
    public Axis[] SessionXAxes
    {
        get => _sessionXAxes;
        set { _sessionXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _sessionYAxes = Array.Empty<Axis>();
    public Axis[] SessionYAxes
    {
        get => _sessionYAxes;
        set { _sessionYAxes = value; OnPropertyChanged(); }
    }

    // All-computer trends chart
    private ISeries[] _trendsSeries = Array.Empty<ISeries>();
    public ISeries[] TrendsSeries
    {
        get => _trendsSeries;
        set { _trendsSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _trendsXAxes = Array.Empty<Axis>();
    public Axis[] TrendsXAxes
    {
        get => _trendsXAxes;
        set { _trendsXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _trendsYAxes = Array.Empty<Axis>();
    public Axis[] TrendsYAxes
    {
        get => _trendsYAxes;
        set { _trendsYAxes = value; OnPropertyChanged(); }
    }

    private string _trendsTitle = "Session Trends";
    public string TrendsTitle
    {
        get => _trendsTitle;
        set { _trendsTitle = value; OnPropertyChanged(); }
    }

    private ISeries[] _cpuTrendsSeries = Array.Empty<ISeries>();
    public ISeries[] CpuTrendsSeries
    {
        get => _cpuTrendsSeries;
        set { _cpuTrendsSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _cpuTrendsXAxes = Array.Empty<Axis>();
    public Axis[] CpuTrendsXAxes
    {
        get => _cpuTrendsXAxes;
        set { _cpuTrendsXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _cpuTrendsYAxes = Array.Empty<Axis>();
    public Axis[] CpuTrendsYAxes
    {
        get => _cpuTrendsYAxes;
        set { _cpuTrendsYAxes = value; OnPropertyChanged(); }
    }

    private string _cpuTrendsTitle = "CPU Trends";
    public string CpuTrendsTitle
    {
        get => _cpuTrendsTitle;
        set { _cpuTrendsTitle = value; OnPropertyChanged(); }
    }

    private string _memTrendsTitle = "Memory Trends";
    public string MemTrendsTitle
    {
        get => _memTrendsTitle;
        set { _memTrendsTitle = value; OnPropertyChanged(); }
    }

    private ISeries[] _memTrendsSeries = Array.Empty<ISeries>();
    public ISeries[] MemTrendsSeries
    {
        get => _memTrendsSeries;
        set { _memTrendsSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _memTrendsXAxes = Array.Empty<Axis>();
    public Axis[] MemTrendsXAxes
    {
        get => _memTrendsXAxes;
        set { _memTrendsXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _memTrendsYAxes = Array.Empty<Axis>();
    public Axis[] MemTrendsYAxes
    {
        get => _memTrendsYAxes;
        set { _memTrendsYAxes = value; OnPropertyChanged(); }
    }

    // Peak hours
    private ISeries[] _peakSeries = Array.Empty<ISeries>();
    public ISeries[] PeakSeries
    {
        get => _peakSeries;
        set { _peakSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _peakXAxes = Array.Empty<Axis>();
    public Axis[] PeakXAxes
    {
        get => _peakXAxes;
        set { _peakXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _peakYAxes = Array.Empty<Axis>();
    public Axis[] PeakYAxes
    {
        get => _peakYAxes;
        set { _peakYAxes = value; OnPropertyChanged(); }
    }

    // Bandwidth
    private string _bandwidthTitle = "RDP Bandwidth";
    public string BandwidthTitle
    {
        get => _bandwidthTitle;
        set { _bandwidthTitle = value; OnPropertyChanged(); }
    }

    private ISeries[] _bandwidthSeries = Array.Empty<ISeries>();
    public ISeries[] BandwidthSeries
    {
        get => _bandwidthSeries;
        set { _bandwidthSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _bandwidthXAxes = Array.Empty<Axis>();
    public Axis[] BandwidthXAxes
    {
        get => _bandwidthXAxes;
        set { _bandwidthXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _bandwidthYAxes = Array.Empty<Axis>();
    public Axis[] BandwidthYAxes
    {
        get => _bandwidthYAxes;
        set { _bandwidthYAxes = value; OnPropertyChanged(); }
    }

    // Top computers
    private ISeries[] _topComputersSeries = Array.Empty<ISeries>();
    public ISeries[] TopComputersSeries
    {
        get => _topComputersSeries;
        set { _topComputersSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _topComputersXAxes = Array.Empty<Axis>();
    public Axis[] TopComputersXAxes
    {
        get => _topComputersXAxes;
        set { _topComputersXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _topComputersYAxes = Array.Empty<Axis>();
    public Axis[] TopComputersYAxes
    {
        get => _topComputersYAxes;
        set { _topComputersYAxes = value; OnPropertyChanged(); }
    }

    // Top users by resource
    private ISeries[] _topUsersCpuSeries = Array.Empty<ISeries>();
    public ISeries[] TopUsersCpuSeries
    {
        get => _topUsersCpuSeries;
        set { _topUsersCpuSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _topUsersCpuXAxes = Array.Empty<Axis>();
    public Axis[] TopUsersCpuXAxes
    {
        get => _topUsersCpuXAxes;
        set { _topUsersCpuXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _topUsersCpuYAxes = Array.Empty<Axis>();
    public Axis[] TopUsersCpuYAxes
    {
        get => _topUsersCpuYAxes;
        set { _topUsersCpuYAxes = value; OnPropertyChanged(); }
    }

    private ISeries[] _topUsersMemSeries = Array.Empty<ISeries>();
    public ISeries[] TopUsersMemSeries
    {
        get => _topUsersMemSeries;
        set { _topUsersMemSeries = value; OnPropertyChanged(); }
    }

    private Axis[] _topUsersMemXAxes = Array.Empty<Axis>();
    public Axis[] TopUsersMemXAxes
    {
        get => _topUsersMemXAxes;
        set { _topUsersMemXAxes = value; OnPropertyChanged(); }
    }

    private Axis[] _topUsersMemYAxes = Array.Empty<Axis>();
    public Axis[] TopUsersMemYAxes
    {
        get => _topUsersMemYAxes;
        set { _topUsersMemYAxes = value; OnPropertyChanged(); }
    }

    private string _topUsersTitle = "Top Users by Resource";
    public string TopUsersTitle
    {
        get => _topUsersTitle;
        set { _topUsersTitle = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Filtered list bound to the selector, with All Computers always first. The unfiltered names
    /// are kept in _allComputerNames.
    /// </summary>
    public ObservableCollection<string> ComputerNames { get; } = new();

    /// <summary>
    /// Filtered list with All Users always first. The unfiltered names are kept in _allUserNames.
    /// </summary>
    public ObservableCollection<string> UserNames { get; } = new();

    /// <summary>
    /// Each entry must match a case in ParseTimeRange exactly; any other string falls back to seven
    /// days.
    /// </summary>
    public ObservableCollection<string> TimeRangeItems { get; } = new()
    {
        "Last 1 Hour",
        "Last 6 Hours",
        "Last 1 Day",
        "Last 3 Days",
        "Last 7 Days",
        "Last 14 Days",
        "Last 30 Days",
        "Last 90 Days"
    };

    // Computer search text (drives the combobox filter)
    private List<string> _allComputerNames = new();
    private string _computerSearchText = "";
    /// <summary>
    /// Each change rebuilds ComputerNames at once, so filtering runs on every keystroke.
    /// </summary>
    public string ComputerSearchText
    {
        get => _computerSearchText;
        set
        {
            _computerSearchText = value;
            OnPropertyChanged();
            FilterComputerNames();
        }
    }

    /// <summary>
    /// Rebuilds ComputerNames from the full sorted list using a trimmed, case-insensitive substring
    /// match; for example a search of " lab " keeps LAB-PC1 and lab2. The selection is read before
    /// the list is cleared and is matched case-insensitively, so it comes back in the list's own
    /// casing: a selection of pc01 with PC01 in the list becomes PC01.
    /// </summary>
    private void FilterComputerNames()
    {
        var intended = _selectedComputer;
        var search = _computerSearchText.Trim();
        var filtered = string.IsNullOrEmpty(search)
            ? _allComputerNames
            : _allComputerNames.Where(n => n.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        ComputerNames.Clear();
        // "All Computers" is always the first entry and survives any filter. LoadDataAsync maps it
        // to null, the all-computer scope.
        ComputerNames.Add("All Computers");
        foreach (var n in filtered) ComputerNames.Add(n);

        if (!string.IsNullOrEmpty(intended))
        {
            var match = ComputerNames.FirstOrDefault(n => n.Equals(intended, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                SelectedComputer = match;
                return;
            }
        }
        // Falls back to "All Computers" when the earlier selection is not in the filtered list.
        SelectedComputer = ComputerNames.FirstOrDefault();
    }

    // User search text (drives the combobox filter)
    private List<string> _allUserNames = new();
    private string _userSearchText = "";
    public string UserSearchText
    {
        get => _userSearchText;
        set
        {
            _userSearchText = value;
            OnPropertyChanged();
            FilterUserNames();
        }
    }

    /// <summary>
    /// Same rebuild and restore as FilterComputerNames, with All Users first. When the earlier user
    /// is not in the filtered list, the selection becomes All Users.
    /// </summary>
    private void FilterUserNames()
    {
        var intended = _selectedUser;
        var search = _userSearchText.Trim();
        var filtered = string.IsNullOrEmpty(search)
            ? _allUserNames
            : _allUserNames.Where(n => n.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        UserNames.Clear();
        UserNames.Add("All Users");
        foreach (var n in filtered) UserNames.Add(n);

        if (!string.IsNullOrEmpty(intended))
        {
            var match = UserNames.FirstOrDefault(n => n.Equals(intended, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                SelectedUser = match;
                return;
            }
        }
        SelectedUser = "All Users";
    }

    /// <summary>
    /// Copies the names from the shared collection, sorted with the default string comparer and
    /// keeping duplicates. It then refilters, so the current search text and selection are applied
    /// again.
    /// </summary>
    private void SyncComputerList()
    {
        _allComputerNames = _computers
            .Select(c => c.Name).OrderBy(n => n).ToList();
        FilterComputerNames();
    }

    /// <summary>
    /// Order matters here. The computer list is filled before the handler is attached. RefreshTheme
    /// then fills the axis arrays, which start empty, so the charts have axes before the first
    /// load. No data is loaded here.
    /// </summary>
    public AnalyticsViewModel(DataCollectorClient client, ObservableCollection<ComputerInfo> computers)
    {
        _client = client;
        _computers = computers;
        // The command runs LoadDataAsync, which catches its own errors and writes them to
        // StatusText.
        RefreshCommand = new RelayCommand(async () => await LoadDataAsync());
        SyncComputerList();
        // Any change to the shared computer list refilters the names and may move the selection to
        // "All Computers".
        _computers.CollectionChanged += (_, _) => SyncComputerList();
        RefreshTheme(App.Settings.IsDarkMode);
    }

    /// <summary>
    /// Does not reload; the new client is used from the next request onward.
    /// </summary>
    public void UpdateClient(DataCollectorClient client) => _client = client;

    /// <summary>
    /// Sets the computer and starts a reload without awaiting it, leaving the user filter as it is.
    /// Failures show in StatusText.
    /// </summary>
    public void DrillTo(string computer)
    {
        SelectedComputer = computer;
        _ = LoadDataAsync();
    }

    /// <summary>
    /// Empty or null arguments leave the current selection unchanged, so passing only a computer
    /// keeps the selected user.
    /// </summary>
    public void DrillToUserBandwidth(string user, string computer)
    {
        if (!string.IsNullOrEmpty(computer))
            SelectedComputer = computer;
        if (!string.IsNullOrEmpty(user))
            SelectedUser = user;
        _ = LoadDataAsync();
    }

    public ICommand RefreshCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns the hours used for raw metric requests and the whole days used for aggregate
    /// requests. Ranges under a day round up to one day. For example, Last 6 Hours yields (6, 1):
    /// metrics cover six hours, while trends, peaks and top lists cover a day.
    /// </summary>
    private static (int hours, int days) ParseTimeRange(string? range)
    {
        return range switch
        {
            "Last 1 Hour" => (1, 1),
            "Last 6 Hours" => (6, 1),
            "Last 1 Day" => (24, 1),
            "Last 3 Days" => (72, 3),
            "Last 7 Days" => (168, 7),
            "Last 14 Days" => (336, 14),
            "Last 30 Days" => (720, 30),
            "Last 90 Days" => (2160, 90),
            _ => (168, 7)
        };
    }

    /// <summary>
    /// Ranges longer than a day label dates as MM/dd and others as HH:mm. Last 1 Day is exactly 24
    /// hours, so it still shows times. The slash is the current culture's date separator.
    /// </summary>
    private static Func<DateTime, string> DateFormatter(int hours) =>
        hours > 24 ? d => d.ToString("MM/dd") : d => d.ToString("HH:mm");

    /// <summary>
    /// Maps the selections, starts seven requests at once and awaits them all, then rebuilds each
    /// chart in order. Nothing is assigned before Task.WhenAll completes, so a failure in any of
    /// the seven leaves every chart as it was, and only StatusText changes.
    /// </summary>
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        StatusText = "Loading…";
        try
        {
            var (hours, days) = ParseTimeRange(SelectedTimeRange);
            var fmt = DateFormatter(hours);

            // Selections are read once here. The rest of the load uses these locals even if the
            // bound values change during the awaits.
            var computer = SelectedComputer == "All Computers" ? null : SelectedComputer;
            var user = SelectedUser == "All Users" ? null : SelectedUser;

            // Only the bandwidth request takes the user and computer; the other six take only a
            // time span.
            var trendsTask = _client.GetSessionTrendsAsync(days);
            var peakTask = _client.GetPeakHoursAsync(days);
            var topTask = _client.GetTopComputersAsync(days);
            var allMetricsTask = _client.GetAllComputerMetricsAsync(hours);
            var bwTask = _client.GetBandwidthTrendsAsync(days, user, computer);
            var topUsersTask = _client.GetTopUsersAsync(days);
            var userNamesTask = _client.GetUserNamesAsync(days);

            // Waits for all seven even if one fails early; the first failure is rethrown and lands
            // in the catch block.
            await Task.WhenAll(trendsTask, peakTask, topTask, allMetricsTask, bwTask, topUsersTask, userNamesTask);

            // The fresh names may no longer contain the selected user. In that case
            // FilterUserNames resets the selection to All Users, although the bandwidth data was
            // already fetched with the earlier user.
            _allUserNames = userNamesTask.Result;
            FilterUserNames();

            // Session Trends chart
            if (computer == null)
            {
                TrendsTitle = "Session Trends — All Computers";
                TrendsSeries = BuildTrendsSeries(trendsTask.Result);
                TrendsXAxes = [DateAxis(fmt)];
                TrendsYAxes = [ValueAxis("Sessions", 0)];
            }
            else
            {
                TrendsTitle = $"Session Trends — {computer}";
                // This await, the CPU metrics await below and the per-computer await at the end run
                // after some charts were already replaced. A failure here leaves the view partly
                // updated.
                var counts = await _client.GetSessionMetricsAsync(computer, hours);
                // The single-computer view draws Active, Idle and Disconnected counts over the
                // hour span. The all-computer view also draws Total, over whole days.
                TrendsSeries = BuildSessionCountSeries(counts);
                TrendsXAxes = [DateAxis(fmt)];
                TrendsYAxes = [ValueAxis("Sessions", 0)];
            }

            // CPU Trends chart
            if (computer == null)
            {
                CpuTrendsTitle = "CPU Trends — All Computers";
                // At most ten computers are drawn, one line each; see BuildAllComputerSeries.
                CpuTrendsSeries = BuildAllComputerSeries(allMetricsTask.Result, p => p.CpuPercent);
                CpuTrendsXAxes = [DateAxis(fmt)];
                CpuTrendsYAxes = [ValueAxis("CPU %", 0, 100)];
            }
            else
            {
                CpuTrendsTitle = $"CPU Trends — {computer}";
                // Fetched over the hour span, the same window as the all-computer metrics request
                // and the per-computer charts below.
                var cpuPoints = await _client.GetComputerMetricsAsync(computer, hours);
                CpuTrendsSeries = new ISeries[]
                {
                    new LineSeries<DateTimePoint>
                    {
                        Name = computer,
                        Values = cpuPoints.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.CpuPercent)).ToArray(),
                        GeometrySize = 0,
                        Fill = new SolidColorPaint(Palette[0].WithAlpha(40)),
                        Stroke = new SolidColorPaint(Palette[0]) { StrokeThickness = 2 }
                    }
                };
                CpuTrendsXAxes = [DateAxis(fmt)];
                CpuTrendsYAxes = [ValueAxis("CPU %", 0, 100)];
            }

            // Memory Trends chart
            if (computer == null)
            {
                MemTrendsTitle = "Memory Trends — All Computers";
                MemTrendsSeries = BuildAllComputerSeries(allMetricsTask.Result, p => p.MemoryPercent);
            }
            else
            {
                MemTrendsTitle = $"Memory Trends — {computer}";
                // Memory for one computer comes from the all-computer results already fetched,
                // filtered by exact, case-sensitive name. CPU is fetched separately above.
                var memPoints = allMetricsTask.Result.Where(p => p.ComputerName == computer).ToList();
                MemTrendsSeries = new ISeries[]
                {
                    new LineSeries<DateTimePoint>
                    {
                        Name = computer,
                        Values = memPoints.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.MemoryPercent)).ToArray(),
                        GeometrySize = 0,
                        Fill = new SolidColorPaint(Palette[1].WithAlpha(40)),
                        Stroke = new SolidColorPaint(Palette[1]) { StrokeThickness = 2 }
                    }
                };
            }
            // Set after either branch, unlike the session and CPU charts, whose axes are set
            // inside each branch.
            MemTrendsXAxes = [DateAxis(fmt)];
            MemTrendsYAxes = [ValueAxis("Memory %", 0, 100)];

            // Peak Hours
            PeakSeries = BuildPeakSeries(peakTask.Result);
            PeakXAxes = [ValueAxis("Avg Sessions", 0)];
            PeakYAxes = [new Axis
            {
                Labels = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToArray(),
                LabelsPaint = AxisPaint,
                NamePaint = AxisPaint
            }];

            // Bandwidth
            var (bwSeries, bwUnit) = BuildBandwidthSeries(bwTask.Result);
            BandwidthSeries = bwSeries;
            BandwidthXAxes = [DateAxis(fmt)];
            BandwidthYAxes = [ValueAxis(bwUnit, 0)];
            // Empty parts are dropped, so with computer PC1 and no user the title is RDP Bandwidth
            // — PC1.
            BandwidthTitle = string.Join(" — ", new[] { "RDP Bandwidth", computer, user }.Where(s => !string.IsNullOrEmpty(s)));

            // Top Computers
            var (tcSeries, tcY) = BuildTopComputersSeries(topTask.Result);
            TopComputersSeries = tcSeries;
            TopComputersXAxes = [ValueAxis("Avg Concurrent Sessions", 0)];
            TopComputersYAxes = [tcY];

            // Top Users by Resource
            TopUsersTitle = "Top Users by Resource — " + SelectedTimeRange;
            var (uCpuSeries, uCpuY, uMemSeries, uMemY) = BuildTopUsersSeries(topUsersTask.Result);
            TopUsersCpuSeries = uCpuSeries;
            TopUsersCpuXAxes = [ValueAxis("Avg CPU %", 0, 100)];
            TopUsersCpuYAxes = [uCpuY];
            TopUsersMemSeries = uMemSeries;
            TopUsersMemXAxes = [ValueAxis("Avg Memory (MB)", 0)];
            TopUsersMemYAxes = [uMemY];

            // Per-computer charts (only when a specific computer is selected)
            if (computer != null)
            {
                var cpuTask = _client.GetComputerMetricsAsync(computer, hours);
                var sessTask = _client.GetSessionMetricsAsync(computer, hours);
                await Task.WhenAll(cpuTask, sessTask);

                CpuMemSeries = BuildCpuMemSeries(cpuTask.Result);
                CpuMemXAxes = [DateAxis(fmt)];
                CpuMemYAxes = [ValueAxis("Percent %", 0, 100)];

                SessionSeries = BuildSessionCountSeries(sessTask.Result);
                SessionXAxes = [DateAxis(fmt)];
                SessionYAxes = [ValueAxis("Sessions", 0)];
            }
            else
            {
                // Only the series are cleared; the axes stay from the last build.
                CpuMemSeries = Array.Empty<ISeries>();
                SessionSeries = Array.Empty<ISeries>();
            }

            var scope = computer ?? "All Computers";
            // h:mm tt gives a 12-hour local time such as 3:07 PM, with the AM/PM designator taken
            // from the current culture.
            StatusText = $"Refreshed {DateTime.Now:h:mm tt} · {SelectedTimeRange} · {scope}";
        }
        catch (Exception ex)
        {
            // Only the message is shown. Charts keep whatever was assigned before the exception.
            StatusText = "Error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Draws two lines from the same points, CPU in color 0 and memory in color 1. ToLocalTime
    /// shifts UTC or unspecified timestamps to local time and leaves local ones alone.
    /// </summary>
    private static ISeries[] BuildCpuMemSeries(IList<ComputerMetricPoint> points)
    {
        var cpu = new LineSeries<DateTimePoint>
        {
            Name = "CPU %",
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.CpuPercent)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[0].WithAlpha(35)),
            Stroke = new SolidColorPaint(Palette[0]) { StrokeThickness = 2.5f }
        };
        var mem = new LineSeries<DateTimePoint>
        {
            Name = "Memory %",
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.MemoryPercent)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[1].WithAlpha(35)),
            Stroke = new SolidColorPaint(Palette[1]) { StrokeThickness = 2.5f }
        };
        return [cpu, mem];
    }

    /// <summary>
    /// Colors 2, 3 and 5 match the Active, Idle and Disconnected lines of BuildTrendsSeries, so
    /// each session state keeps its color across charts.
    /// </summary>
    private static ISeries[] BuildSessionCountSeries(IList<SessionCountPoint> points)
    {
        var active = new LineSeries<DateTimePoint>
        {
            Name = "Active",
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.Active)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[2].WithAlpha(40)),
            Stroke = new SolidColorPaint(Palette[2]) { StrokeThickness = 2.5f }
        };
        var idle = new LineSeries<DateTimePoint>
        {
            Name = "Idle",
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.Idle)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[3].WithAlpha(30)),
            Stroke = new SolidColorPaint(Palette[3]) { StrokeThickness = 2.5f }
        };
        var disc = new LineSeries<DateTimePoint>
        {
            Name = "Disconnected",
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.Disconnected)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[5].WithAlpha(25)),
            Stroke = new SolidColorPaint(Palette[5]) { StrokeThickness = 2.5f }
        };
        return [active, idle, disc];
    }

    /// <summary>
    /// The three arrays are parallel by index and must stay the same length. The i-th name, color
    /// and selector make the i-th line; for example, index 1 draws Active in color 2.
    /// </summary>
    private static ISeries[] BuildTrendsSeries(IList<SessionTrendPoint> points)
    {
        var names = new[] { "Total", "Active", "Idle", "Disconnected" };
        var colors = new[] { Palette[0], Palette[2], Palette[3], Palette[5] };
        var selectors = new Func<SessionTrendPoint, double>[] { p => p.Total, p => p.Active, p => p.Idle, p => p.Disconnected };
        return names.Select((n, i) =>
            (ISeries)new LineSeries<DateTimePoint>
            {
                Name = n,
                Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), selectors[i](p))).ToArray(),
                GeometrySize = 0,
                Fill = new SolidColorPaint(colors[i].WithAlpha(25)),
                Stroke = new SolidColorPaint(colors[i]) { StrokeThickness = 2.5f }
            }).ToArray();
    }

    private static ISeries[] BuildAllComputerSeries(
        IList<AllComputerMetricPoint> points,
        Func<AllComputerMetricPoint, double> selector)
    {
        // Groups by exact name, sorts by name and keeps the first ten, so any further computers
        // are left out of the chart. With ten at most, i % Palette.Length never wraps and each
        // line gets a distinct color. Points within a group keep their input order, and fill is
        // null, so only lines are drawn.
        var computers = points.GroupBy(p => p.ComputerName).OrderBy(g => g.Key).Take(10).ToList();
        return computers.Select((grp, i) =>
            (ISeries)new LineSeries<DateTimePoint>
            {
                Name = grp.Key,
                Values = grp.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), selector(p))).ToArray(),
                GeometrySize = 0,
                Fill = null,
                Stroke = new SolidColorPaint(Palette[i % Palette.Length]) { StrokeThickness = 2 }
            }).ToArray();
    }

    /// <summary>
    /// Turns sparse hour rows into a dense array of 24 values indexed by hour. Missing hours become
    /// 0, and hours outside 0 to 23 are dropped. For example, rows for hour 9 at 3.5 and hour 14 at
    /// 5 give 3.5 at index 9, 5 at index 14 and 0 elsewhere. A repeated hour makes ToDictionary
    /// throw, which LoadDataAsync reports in StatusText.
    /// </summary>
    private static ISeries[] BuildPeakSeries(IList<PeakHourPoint> points)
    {
        var peakDict = points.ToDictionary(p => p.Hour, p => p.AvgSessions);
        var peakValues = Enumerable.Range(0, 24).Select(h => peakDict.TryGetValue(h, out var v) ? v : 0).ToArray();
        return
        [
            new RowSeries<double>
            {
                Name = "Avg Sessions",
                Fill = new SolidColorPaint(Palette[0]),
                Values = peakValues,
                MaxBarWidth = 20
            }
        ];
    }

    /// <summary>
    /// Picks one unit for both lines from the largest sent or received value. Below 0.1 MB/s,
    /// values are multiplied by 1024 and shown in KB/s. For example, a peak of 0.05 MB/s becomes
    /// 51.2 KB/s, while a peak of exactly 0.1 stays in MB/s. With no points the maximum is 0, so
    /// the unit is KB/s.
    /// </summary>
    private static (ISeries[] series, string unitLabel) BuildBandwidthSeries(IList<BandwidthPoint> points)
    {
        var maxVal = points.Count > 0 ? points.Max(p => Math.Max(p.SentMBps, p.RecvMBps)) : 0;
        var useKB = maxVal < 0.1;
        var scale = useKB ? 1024.0 : 1.0;
        var unit = useKB ? "KB/s" : "MB/s";

        var sent = new LineSeries<DateTimePoint>
        {
            Name = "Sent " + unit,
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.SentMBps * scale)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[0].WithAlpha(40)),
            Stroke = new SolidColorPaint(Palette[0]) { StrokeThickness = 2.5f }
        };
        var recv = new LineSeries<DateTimePoint>
        {
            Name = "Recv " + unit,
            Values = points.Select(p => new DateTimePoint(p.Timestamp.ToLocalTime(), p.RecvMBps * scale)).ToArray(),
            GeometrySize = 0,
            Fill = new SolidColorPaint(Palette[2].WithAlpha(35)),
            Stroke = new SolidColorPaint(Palette[2]) { StrokeThickness = 2.5f }
        };
        return ([sent, recv], unit);
    }

    /// <summary>
    /// An instance method because AxisPaint reads the current theme color. Labels and values come
    /// from the same list in the same order, so label i names bar i.
    /// </summary>
    private (ISeries[] series, Axis yAxis) BuildTopComputersSeries(IList<TopComputerPoint> points)
    {
        var labels = points.Select(p => p.Computer).ToArray();
        var bar = new RowSeries<double>
        {
            Name = "Avg Sessions",
            Values = points.Select(p => p.AvgSessions).ToArray(),
            MaxBarWidth = 20,
            Fill = new SolidColorPaint(Palette[0])
        };
        var yAxis = new Axis { Labels = labels, LabelsPaint = AxisPaint, NamePaint = AxisPaint };
        return ([bar], yAxis);
    }

    /// <summary>
    /// Builds separate CPU and memory bar charts over the same users, each with its own axis object
    /// holding the same labels. Math.Round rounds halves to even, so an average CPU of 12.345
    /// becomes 12.3 and an average memory of 1036.5 MB becomes 1036.
    /// </summary>
    private (ISeries[] cpuSeries, Axis cpuY, ISeries[] memSeries, Axis memY) BuildTopUsersSeries(IList<TopUserPoint> points)
    {
        var labels = points.Select(p => p.Username).ToArray();
        var cpu = new RowSeries<double>
        {
            Name = "Avg CPU %",
            Values = points.Select(p => Math.Round(p.AvgCpu, 1)).ToArray(),
            MaxBarWidth = 20,
            Fill = new SolidColorPaint(Palette[0])
        };
        var mem = new RowSeries<double>
        {
            Name = "Avg Memory (MB)",
            Values = points.Select(p => Math.Round(p.AvgMem, 0)).ToArray(),
            MaxBarWidth = 20,
            Fill = new SolidColorPaint(Palette[1])
        };
        var cpuY = new Axis { Labels = labels, LabelsPaint = AxisPaint, NamePaint = AxisPaint };
        var memY = new Axis { Labels = labels, LabelsPaint = AxisPaint, NamePaint = AxisPaint };
        return ([cpu], cpuY, [mem], memY);
    }
}
