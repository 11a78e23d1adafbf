namespace FenleLio.RDSM.Shared.Models;

/// <summary>An Active Directory group whose computers the Data Collector monitors.</summary>
public class AdGroup
{
    public long Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
}
