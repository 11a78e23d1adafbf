namespace FenleLio.RDSM.EnterpriseClient.ViewModels;

/// <summary>The pages of the main window; the member name is the page title.</summary>
public enum AppPage
{
    Dashboard,
    Sessions,
    Computers,
    Analytics,
    AuditLog
}
