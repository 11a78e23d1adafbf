namespace FenleLio.RDSM.Shared.Models;

/// <summary>Settings of the Data Collector Config app, kept in the default cfg file.</summary>
public class AppSettings
{
    public int HttpPort { get; set; } = 5743;
    public int HttpsPort { get; set; } = 5744;
    public bool UseHttps { get; set; }
    public int RefreshIntervalSeconds { get; set; } = 30;
    public bool IsDarkMode { get; set; }
    public bool AutoStart { get; set; }
    public string? CustomDatabasePath { get; set; }
    public string? CustomServiceExePath { get; set; }
    public string? UpdateDismissedVersion { get; set; }
    public DateTime? UpdateLastCheck { get; set; }
}
