/*
 * Data-only shapes for analytics series, each class one point of a chart, most keyed by a
 * Timestamp. They hold no logic, so the units and meaning of each value come from whoever fills
 * them.
 */
namespace FenleLio.RDSM.Shared.Contracts;

public class ComputerMetricPoint
{
    public DateTime Timestamp { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
}

public class SessionCountPoint
{
    public DateTime Timestamp { get; set; }
    public int Active { get; set; }
    public int Idle { get; set; }
    public int Disconnected { get; set; }
}

public class SessionTrendPoint
{
    public DateTime Timestamp { get; set; }
    public int Total { get; set; }
    public int Active { get; set; }
    public int Idle { get; set; }
    public int Disconnected { get; set; }
}

public class PeakHourPoint
{
    public int Hour { get; set; }
    public double AvgSessions { get; set; }
}

public class TopComputerPoint
{
    /// <summary>
    /// Defaults to an empty string, so a point built without a name never holds null.
    /// </summary>
    public string Computer { get; set; } = "";
    public double AvgSessions { get; set; }
}

/// <summary>
/// Like ComputerMetricPoint but with the computer name, so one list can carry the series of several
/// computers.
/// </summary>
public class AllComputerMetricPoint
{
    public string ComputerName { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public double CpuPercent { get; set; }
    public double MemoryPercent { get; set; }
}

public class BandwidthPoint
{
    public DateTime Timestamp { get; set; }
    public double SentMBps { get; set; }
    public double RecvMBps { get; set; }
}

public class TopUserPoint
{
    public string Username { get; set; } = "";
    public double AvgCpu { get; set; }
    public double AvgMem { get; set; }
}
