/*
 * A session on a computer, and in ProcessInfo one process in it by name and id. SessionState gives
 * the three states a session can have.
 */
namespace FenleLio.RDSM.Shared.Models;

public enum SessionState
{
    Active,
    Idle,
    Disconnected
}

public class UserSession
{
    public int SessionId { get; set; }
    public string Username { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string SessionName { get; set; } = "";
    public SessionState State { get; set; }
    /// <summary>
    /// IdleTime and LogonTime are kept as display text, not as parsed times, so they cannot be
    /// compared or sorted as times.
    /// </summary>
    public string IdleTime { get; set; } = "";
    public string LogonTime { get; set; } = "";
    public double CpuPercent { get; set; }
    public double MemoryMB { get; set; }
    public string ClientName { get; set; } = "";
    public string ClientAddress { get; set; } = "";
}

public class ProcessInfo
{
    public string Name { get; set; } = "";
    public int Pid { get; set; }
}
