namespace FenleLio.RDSM.EnterpriseClient.Models;

/// <summary>The Enterprise Client's own settings, kept by SettingsService.</summary>
public class AppSettings
{
    public bool IsDarkMode { get; set; }
    public string? LastCollectorUrl { get; set; }
    public bool WelcomeDialogShown { get; set; }
    public string? UpdateDismissedVersion { get; set; }
    public bool SecureRdpTipDismissed { get; set; }
}
