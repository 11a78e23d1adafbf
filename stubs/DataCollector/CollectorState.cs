// Stand-in for the Data Collector service: keeps the data file in memory, records samples of it
// and answers the analytics and commands from them. It collects from no real machine.
using System.Text.Json;
using System.Text.Json.Serialization;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace DataCollector;

public class SessionData : UserSession
{
    public double SentMBps { get; set; }
    public double RecvMBps { get; set; }
    public List<ProcessInfo> Processes { get; set; } = new();
}

public class CollectorData
{
    public string MachineName { get; set; } = "";
    public List<AdGroup> Groups { get; set; } = new();
    public List<ComputerInfo> Computers { get; set; } = new();
    public List<SessionData> Sessions { get; set; } = new();
}

/// <summary>One recorded poll: the figures of the computers and sessions at that time.</summary>
public record Sample(DateTime Timestamp, List<ComputerSample> Computers, List<SessionSample> Sessions);

public record ComputerSample(string Name, double CpuPercent, double MemoryPercent);

public record SessionSample(string Username, string ComputerName, SessionState State,
                            double CpuPercent, double MemoryMB, double SentMBps, double RecvMBps);

public class CollectorState
{
    private readonly object _lock = new();
    private readonly CollectorData _data;
    private readonly List<Sample> _samples = new();
    private readonly List<AuditEntry> _audit = new();
    private readonly Dictionary<string, string> _connections = new();

    public bool IsPolling { get; set; } = true;
    public DateTime LastRefresh { get; private set; }

    public CollectorState(string dataPath)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        _data = JsonSerializer.Deserialize<CollectorData>(File.ReadAllText(dataPath), options)
                ?? throw new InvalidDataException($"No data in {dataPath}");
        RecordSample();
    }

    public CollectorInfo Info => new() { MachineName = _data.MachineName, Groups = _data.Groups };
    public List<AdGroup> Groups => _data.Groups;

    public void RecordSample()
    {
        lock (_lock)
        {
            LastRefresh = DateTime.UtcNow;
            _samples.Add(new Sample(LastRefresh,
                _data.Computers.Select(c => new ComputerSample(c.Name, c.CpuPercent, c.MemoryPercent)).ToList(),
                _data.Sessions.Select(x => new SessionSample(x.Username, x.ComputerName, x.State,
                    x.CpuPercent, x.MemoryMB, x.SentMBps, x.RecvMBps)).ToList()));
        }
    }

    public void Connect(string connectionId, string admin) { lock (_lock) _connections[connectionId] = admin; }
    public void Disconnect(string connectionId) { lock (_lock) _connections.Remove(connectionId); }

    public DataSnapshot Snapshot()
    {
        lock (_lock)
        {
            foreach (var c in _data.Computers)
                c.SessionCount = _data.Sessions.Count(s => s.ComputerName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
            return new DataSnapshot { Computers = _data.Computers.ToList(), Sessions = _data.Sessions.Cast<UserSession>().ToList() };
        }
    }

    public CollectorStatus Status()
    {
        lock (_lock)
        {
            return new CollectorStatus
            {
                TotalComputers = _data.Computers.Count,
                OnlineComputers = _data.Computers.Count(c => c.IsOnline),
                TotalSessions = _data.Sessions.Count,
                LastRefresh = LastRefresh,
                ConnectedClients = _connections.Count,
                ConnectedAdmins = _connections.Values.Distinct().OrderBy(a => a).ToList(),
            };
        }
    }

    /// <summary>The Config app's dashboard figures.</summary>
    public object AdminStatus()
    {
        var status = Status();
        lock (_lock)
        {
            return new
            {
                isPolling = IsPolling,
                lastRefresh = LastRefresh,
                connectedClients = status.ConnectedClients,
                totalComputers = status.TotalComputers,
                onlineComputers = status.OnlineComputers,
                offlineComputers = status.TotalComputers - status.OnlineComputers,
                totalSessions = status.TotalSessions,
                activeSessions = _data.Sessions.Count(s => s.State == SessionState.Active),
                idleSessions = _data.Sessions.Count(s => s.State == SessionState.Idle),
                disconnectedSessions = _data.Sessions.Count(s => s.State == SessionState.Disconnected),
                connectedAdmins = status.ConnectedAdmins,
            };
        }
    }

    // ── Audit ─────────────────────────────────────────────────────────

    public void AddAudit(AuditEntry entry) { lock (_lock) _audit.Add(entry); }

    public List<AuditEntry> Audit(double hours)
    {
        var since = DateTime.UtcNow.AddHours(-hours);
        lock (_lock) return _audit.Where(a => a.Timestamp >= since).OrderByDescending(a => a.Timestamp).ToList();
    }

    // ── Analytics, from the recorded samples ──────────────────────────

    private List<Sample> Since(double hours)
    {
        var since = DateTime.UtcNow.AddHours(-hours);
        lock (_lock) return _samples.Where(s => s.Timestamp >= since).ToList();
    }

    private static bool Same(string a, string? b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    public List<ComputerMetricPoint> ComputerMetrics(string computer, int hours) =>
        Since(hours).SelectMany(s => s.Computers.Where(c => Same(c.Name, computer))
                .Select(c => new ComputerMetricPoint { Timestamp = s.Timestamp, CpuPercent = c.CpuPercent, MemoryPercent = c.MemoryPercent }))
            .ToList();

    public List<SessionCountPoint> SessionCounts(string computer, int hours) =>
        Since(hours).Select(s =>
        {
            var on = s.Sessions.Where(x => Same(x.ComputerName, computer)).ToList();
            return new SessionCountPoint
            {
                Timestamp = s.Timestamp,
                Active = on.Count(x => x.State == SessionState.Active),
                Idle = on.Count(x => x.State == SessionState.Idle),
                Disconnected = on.Count(x => x.State == SessionState.Disconnected),
            };
        }).ToList();

    public List<SessionTrendPoint> SessionTrends(int days) =>
        Since(days * 24.0).Select(s => new SessionTrendPoint
        {
            Timestamp = s.Timestamp,
            Total = s.Sessions.Count,
            Active = s.Sessions.Count(x => x.State == SessionState.Active),
            Idle = s.Sessions.Count(x => x.State == SessionState.Idle),
            Disconnected = s.Sessions.Count(x => x.State == SessionState.Disconnected),
        }).ToList();

    public List<PeakHourPoint> PeakHours(int days) =>
        Since(days * 24.0).GroupBy(s => s.Timestamp.ToLocalTime().Hour)
            .Select(g => new PeakHourPoint { Hour = g.Key, AvgSessions = g.Average(s => s.Sessions.Count) })
            .OrderBy(p => p.Hour).ToList();

    public List<TopComputerPoint> TopComputers(int days)
    {
        var samples = Since(days * 24.0);
        return samples.SelectMany(s => s.Computers).Select(c => c.Name).Distinct()
            .Select(name => new TopComputerPoint
            {
                Computer = name,
                AvgSessions = samples.Average(s => s.Sessions.Count(x => Same(x.ComputerName, name))),
            })
            .OrderByDescending(p => p.AvgSessions).ToList();
    }

    public List<AllComputerMetricPoint> AllComputerMetrics(int hours) =>
        Since(hours).SelectMany(s => s.Computers.Select(c => new AllComputerMetricPoint
        {
            ComputerName = c.Name, Timestamp = s.Timestamp, CpuPercent = c.CpuPercent, MemoryPercent = c.MemoryPercent,
        })).ToList();

    public List<BandwidthPoint> Bandwidth(int days, string? user, string? computer) =>
        Since(days * 24.0).Select(s =>
        {
            var chosen = s.Sessions.Where(x => (string.IsNullOrEmpty(user) || Same(x.Username, user)) &&
                                               (string.IsNullOrEmpty(computer) || Same(x.ComputerName, computer))).ToList();
            return new BandwidthPoint { Timestamp = s.Timestamp, SentMBps = chosen.Sum(x => x.SentMBps), RecvMBps = chosen.Sum(x => x.RecvMBps) };
        }).ToList();

    public List<string> UserNames(int days) =>
        Since(days * 24.0).SelectMany(s => s.Sessions).Select(x => x.Username).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n).ToList();

    public List<TopUserPoint> TopUsers(int days) =>
        Since(days * 24.0).SelectMany(s => s.Sessions).GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TopUserPoint { Username = g.Key, AvgCpu = g.Average(x => x.CpuPercent), AvgMem = g.Average(x => x.MemoryMB) })
            .OrderByDescending(p => p.AvgCpu).ToList();

    // ── Commands, acting on the data ──────────────────────────────────

    private ComputerInfo? Computer(string name) => _data.Computers.FirstOrDefault(c => Same(c.Name, name));

    private SessionData? Session(string computer, int sessionId) =>
        _data.Sessions.FirstOrDefault(s => Same(s.ComputerName, computer) && s.SessionId == sessionId);

    public CommandResult Message(ComputerMessageRequest req)
    {
        lock (_lock)
            return Computer(req.Computer) is null ? CommandResult.Fail($"Unknown computer: {req.Computer}") : Ok;
    }

    public CommandResult Refresh(RefreshComputersRequest req)
    {
        lock (_lock)
        {
            var unknown = req.Computers.Where(n => Computer(n) is null).ToList();
            if (unknown.Count > 0) return CommandResult.Fail($"Unknown computer: {string.Join(", ", unknown)}");
        }
        RecordSample();
        return Ok;
    }

    public CommandResult DisconnectSession(SessionActionRequest req)
    {
        lock (_lock)
        {
            if (Session(req.Computer, req.SessionId) is not { } s) return NoSession(req);
            s.State = SessionState.Disconnected;
            s.SessionName = "";
            s.SentMBps = s.RecvMBps = 0;
            return Ok;
        }
    }

    public CommandResult ResetSession(SessionActionRequest req)
    {
        lock (_lock)
            return Session(req.Computer, req.SessionId) is { } s && _data.Sessions.Remove(s) ? Ok : NoSession(req);
    }

    public List<ProcessInfo>? Processes(string computer, int sessionId)
    {
        lock (_lock) return Session(computer, sessionId)?.Processes.ToList();
    }

    public CommandResult Kill(KillProcessRequest req)
    {
        lock (_lock)
        {
            if (Computer(req.Computer) is null) return CommandResult.Fail($"Unknown computer: {req.Computer}");
            foreach (var s in _data.Sessions.Where(s => Same(s.ComputerName, req.Computer)))
                if (s.Processes.RemoveAll(p => p.Pid == req.Pid) > 0) return Ok;
            return CommandResult.Fail($"No process {req.Pid} on {req.Computer}");
        }
    }

    private static CommandResult Ok => new() { Success = true };

    private static CommandResult NoSession(SessionActionRequest req) =>
        CommandResult.Fail($"No session {req.SessionId} on {req.Computer}");
}
