/*
 * One monitored computer's state: online flag, CPU and memory figures, session count, OS and
 * uptime text, group names and logon mode.
 */
namespace FenleLio.RDSM.Shared.Models;

public class ComputerInfo
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsOnline { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
    public double MemoryUsedGB { get; set; }
    public double MemoryTotalGB { get; set; }
    public int SessionCount { get; set; }
    public string OsVersion { get; set; } = "";
    public string UptimeDisplay { get; set; } = "";
    public List<string> Groups { get; set; } = new();
    /// <summary>
    /// Defaults to true, so a computer whose logon state is never set reads as accepting logons.
    /// </summary>
    public bool LogonEnabled { get; set; } = true;
    public bool DrainMode { get; set; }
}
