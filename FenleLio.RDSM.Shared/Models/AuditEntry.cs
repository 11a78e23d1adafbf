/*
 * One audit log record of what was done to which target, when, and whether it worked. It carries
 * the same fields as ClientAuditRequest plus AdminUser.
 */
using FenleLio.RDSM.Shared.Contracts;

namespace FenleLio.RDSM.Shared.Models;

public class AuditEntry
{
    public DateTime Timestamp { get; set; }
    public string AdminUser { get; set; } = "";
    public AuditAction Action { get; set; }
    public string Target { get; set; } = "";
    public string Details { get; set; } = "";
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
