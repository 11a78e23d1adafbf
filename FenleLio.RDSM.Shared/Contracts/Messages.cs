/*
 * Request, reply and status types passed between the Data Collector and its clients. They are
 * plain settable classes, and CommandResult is the only one with a helper. String and list members
 * start non-null, so a new object, or one deserialized from input that lacks a member, can be read
 * without null checks.
 */
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Contracts;

/// <summary>The computers and sessions the Data Collector pushes at each poll.</summary>
public class DataSnapshot
{
    public List<ComputerInfo> Computers { get; set; } = new();
    public List<UserSession> Sessions { get; set; } = new();
}

public class CollectorStatus
{
    public int TotalComputers { get; set; }
    public int OnlineComputers { get; set; }
    public int TotalSessions { get; set; }
    /// <summary>UTC time of the last poll.</summary>
    public DateTime LastRefresh { get; set; }
    public int ConnectedClients { get; set; }
    public List<string> ConnectedAdmins { get; set; } = new();
}

public class CollectorInfo
{
    public string MachineName { get; set; } = "";
    public List<AdGroup> Groups { get; set; } = new();
}

/// <summary>
/// Members are numbered from 0 in this order. Inserting or reordering members changes the meaning
/// of any action that is stored or sent as a number.
/// </summary>
public enum AuditAction
{
    LogoffUser,
    RestartComputer,
    ShutdownComputer,
    LogoffAll,
    SendMessage,
    EnableLogon,
    DisableLogon,
    DrainMode,
    DisconnectSession,
    ResetSession,
    ShadowSession
}

/// <summary>An action the Enterprise Client ran itself, sent to the collector's audit log.</summary>
public class ClientAuditRequest
{
    public DateTime Timestamp { get; set; }
    public AuditAction Action { get; set; }
    public string Target { get; set; } = "";
    public string Details { get; set; } = "";
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Builds a failed result. A successful one is made with Success set to true and no message, as
    /// LocalCommandService does.
    /// </summary>
    public static CommandResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}

public class ComputerMessageRequest
{
    public string Computer { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
}

public class RefreshComputersRequest
{
    public List<string> Computers { get; set; } = new();
}

public class SessionActionRequest
{
    public string Computer { get; set; } = "";
    public int SessionId { get; set; }
}

public class KillProcessRequest
{
    public string Computer { get; set; } = "";
    public int Pid { get; set; }
}

/// <summary>
/// SetLogonModeAsync maps Enabled and Disabled to the matching change logon flags and every other
/// value to drain.
/// </summary>
public enum LogonMode
{
    Enabled,
    Disabled,
    Drain
}
