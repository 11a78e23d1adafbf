// Stand-in for the Data Collector service (SE-FenleLio-RDSM-DC.exe): serves the SignalR hub and the
// REST routes both apps call, from a JSON data file kept in memory. It collects from no real
// machine and has no sign-in.
// Start: dotnet run --project stubs/DataCollector -- --urls http://localhost:5743 [data.json]
using DataCollector;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;
using Microsoft.AspNetCore.SignalR;

var dataPath = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
               ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(new CollectorState(dataPath));
builder.Services.AddSignalR();
builder.Services.AddHostedService<Poller>();
var app = builder.Build();

var state = app.Services.GetRequiredService<CollectorState>();
var hub = app.Services.GetRequiredService<IHubContext<RdsmHub>>();

app.MapHub<RdsmHub>("/hubs/rdsm");

// ── For the Config app ───────────────────────────────────────────────
app.MapGet("/api/status", () => new { isPolling = state.IsPolling });
app.MapGet("/api/admin/status", () => state.AdminStatus());
app.MapPost("/api/admin/polling/start", () => { state.IsPolling = true; return Results.Ok(); });
app.MapPost("/api/admin/polling/stop", () => { state.IsPolling = false; return Results.Ok(); });
app.MapPost("/api/admin/auth-cache/flush", () => Results.Ok());

// ── For the Enterprise Client ────────────────────────────────────────
app.MapGet("/api/admin/groups", () => state.Groups);
app.MapGet("/api/admin/audit", (double? hours) => state.Audit(hours ?? 168));
app.MapPost("/api/admin/audit", (ClientAuditRequest req, HttpContext http) =>
{
    state.AddAudit(new AuditEntry
    {
        Timestamp = req.Timestamp, AdminUser = RdsmHub.CallerName(http), Action = req.Action, Target = req.Target,
        Details = req.Details, Success = req.Success, ErrorMessage = req.ErrorMessage,
    });
    return Results.Ok();
});

app.MapGet("/api/analytics/computers", (string computer, int hours) => state.ComputerMetrics(computer, hours));
app.MapGet("/api/analytics/sessions", (string computer, int hours) => state.SessionCounts(computer, hours));
app.MapGet("/api/analytics/session-trends", (int days) => state.SessionTrends(days));
app.MapGet("/api/analytics/peak-hours", (int days) => state.PeakHours(days));
app.MapGet("/api/analytics/top-computers", (int days) => state.TopComputers(days));
app.MapGet("/api/analytics/all-computers", (int hours) => state.AllComputerMetrics(hours));
app.MapGet("/api/analytics/bandwidth", (int days, string? user, string? computer) => state.Bandwidth(days, user, computer));
app.MapGet("/api/analytics/user-names", (int days) => state.UserNames(days));
app.MapGet("/api/analytics/top-users", (int days) => state.TopUsers(days));

// Commands change the data; every connection then gets the new status and snapshot.
async Task<CommandResult> Broadcast(CommandResult result)
{
    if (result.Success) await RdsmHub.BroadcastAsync(hub, state);
    return result;
}

app.MapPost("/api/commands/message", (ComputerMessageRequest req) => state.Message(req));
app.MapPost("/api/commands/refresh", (RefreshComputersRequest req) => Broadcast(state.Refresh(req)));
app.MapPost("/api/commands/disconnect", (SessionActionRequest req) => Broadcast(state.DisconnectSession(req)));
app.MapPost("/api/commands/reset", (SessionActionRequest req) => Broadcast(state.ResetSession(req)));
app.MapPost("/api/commands/kill", (KillProcessRequest req) => Broadcast(state.Kill(req)));
app.MapGet("/api/commands/processes", (string computer, int sessionId) =>
    state.Processes(computer, sessionId) is { } processes
        ? Results.Ok(processes)
        : Results.NotFound($"No session {sessionId} on {computer}"));

app.Run();
