/*
 * Wraps one connection to the data collector: a SignalR hub that pushes snapshots, status,
 * collector info and notifications, and an HttpClient for REST calls for admin data, analytics and
 * commands. ConnectAsync builds both objects, first releasing any previous pair through
 * DisconnectAsync, and both present the current Windows identity through handlers from
 * CreateHandler. Hub messages are forwarded unchanged to the public events, and hub close and
 * reconnect are raised as Disconnected and Reconnected. The REST methods share the _http field
 * that ConnectAsync sets, so they are meant to run after a connect; command posts go through
 * PostAsync, which turns failures into a failed CommandResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.EnterpriseClient.Services;

/// <summary>
/// SignalR + REST client that connects to the FenleLio RDSM Enterprise Data Collector.
/// </summary>
public class DataCollectorClient : IAsyncDisposable
{
    private HubConnection? _hub;
    private HttpClient? _http;
    private string _baseUrl = "";

    /// <summary>
    /// Hub handlers raise these events on SignalR's callback threads, so subscribers that update UI
    /// must marshal the call themselves.
    /// </summary>
    public event Action<DataSnapshot>? SnapshotReceived;
    public event Action<CollectorStatus>? StatusReceived;
    public event Action<CollectorInfo>? InfoReceived;
    public event Action<string, bool>? NotificationReceived;
    public event Action<Exception?>? Disconnected;
    public event Action? Reconnected;

    /// <summary>
    /// True only while the hub is in the Connected state; during an automatic reconnect it is false
    /// and ConnectedUrl returns null.
    /// </summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;
    public string? ConnectedUrl => IsConnected ? _baseUrl : null;

    /// <summary>
    /// Non-null when ConnectAsync returned false — contains the exception message
    /// so callers can show a useful error instead of a generic failure.
    /// </summary>
    public string? LastError { get; private set; }

    /// <param name="collectorUrl">
    /// Base URL of the Data Collector, e.g. "https://collector.example:5000".
    /// </param>
    public async Task<bool> ConnectAsync(string collectorUrl)
    {
        _baseUrl = collectorUrl.TrimEnd('/');
        var hubUrl = _baseUrl + "/hubs/rdsm";
        // An address Uri cannot parse fails here, before the handler and hub below would throw.
        try { _ = new Uri(_baseUrl + "/"); }
        catch (UriFormatException ex) { LastError = ex.Message; return false; }

        // A repeated call, such as a retry after a failed connect, first stops and releases the
        // previous hub and HTTP client.
        await DisconnectAsync();
        // The trailing "/" on BaseAddress makes relative paths such as "api/admin/groups" append
        // to the base instead of replacing its last path segment.
        _http = new HttpClient(CreateHandler(_baseUrl))
        {
            BaseAddress = new Uri(_baseUrl + "/"),
            Timeout     = TimeSpan.FromSeconds(30),
        };

        _hub = new HubConnectionBuilder()
            .WithUrl(hubUrl, opts =>
            {
                // Each hub connection gets a fresh WinHttpHandler, so hub traffic uses the same
                // credentials and certificate check as the REST client.
                opts.HttpMessageHandlerFactory = _ => CreateHandler(_baseUrl);

                // IP hosts get the Windows logon credential directly; named hosts
                // offer it for NTLM through a CredentialCache.
                opts.WebSocketConfiguration = ws =>
                {
                    // The WebSocket transport takes its credentials here, separately from the
                    // handler factory above.
                    var host = new Uri(_baseUrl).Host;
                    if (IPAddress.TryParse(host, out _))
                    {
                        ws.Credentials = CredentialCache.DefaultNetworkCredentials;
                        return;
                    }

                    var creds = new CredentialCache();
                    creds.Add(new Uri(_baseUrl + "/"), "NTLM",
                              CredentialCache.DefaultNetworkCredentials);
                    ws.Credentials = creds;
                };
            })
            .WithAutomaticReconnect()   // default: 0s, 2s, 10s, 30s
            .Build();

        // Hub method names must match the names the collector sends; a message with an
        // unregistered name raises no event.
        _hub.On<DataSnapshot>("ReceiveSnapshot",
            snap => SnapshotReceived?.Invoke(snap));
        _hub.On<CollectorStatus>("ReceiveStatus",
            status => StatusReceived?.Invoke(status));
        _hub.On<CollectorInfo>("ReceiveCollectorInfo",
            info => InfoReceived?.Invoke(info));
        _hub.On<string, bool>("ReceiveNotification",
            (msg, isErr) => NotificationReceived?.Invoke(msg, isErr));

        // DisconnectAsync's StopAsync also closes the hub, so Disconnected can be raised with a
        // null exception after a deliberate stop.
        _hub.Closed  += ex => { Disconnected?.Invoke(ex); return Task.CompletedTask; };
        _hub.Reconnected += _ => { Reconnected?.Invoke(); return Task.CompletedTask; };

        // Cleared before starting so a successful connect leaves LastError null; only the two
        // failure paths above and below set it.
        LastError = null;
        try
        {
            // When StartAsync fails, _http and _hub stay assigned, so a later ConnectAsync still
            // releases them through DisconnectAsync.
            await _hub.StartAsync();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        if (_hub is not null)
        {
            // The hub is stopped before it is disposed, and the field is cleared so a second
            // DisconnectAsync skips it.
            await _hub.StopAsync();
            await _hub.DisposeAsync();
            _hub = null;
        }
        // The HTTP client is released whether or not a hub existed.
        _http?.Dispose();
        _http = null;
    }

    // ── REST helpers ──────────────────────────────────────────────────

    /// <summary>Writes a client-side action to the centralized audit log on the collector.</summary>
    public async Task RecordAuditAsync(ClientAuditRequest req)
    {
        // Throwing here, rather than returning, lets ClientAuditService's catch blocks keep the
        // entry in its local table for a later SyncPendingAsync.
        if (_http is null) throw new InvalidOperationException("Not connected");
        var resp = await _http.PostAsJsonAsync("api/admin/audit", req);
        // A non-success status throws too, so an entry is only deleted locally after the collector
        // accepted it.
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<AdGroup>> GetGroupsAsync()
    {
        // Needs _http from ConnectAsync since the last DisconnectAsync; errors are not caught and
        // reach the caller.
        var response = await _http!.GetAsync("api/admin/groups");
        response.EnsureSuccessStatusCode();
        // A JSON null body gives an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<AdGroup>>() ?? new();
    }

    public async Task<List<AuditEntry>> GetAuditLogAsync(double hours = 168)
    {
        // The default of 168 hours is seven days; invariant formatting keeps 1.5 as "1.5" instead
        // of "1,5" under cultures with a comma decimal separator.
        var response = await _http!.GetAsync($"api/admin/audit?hours={hours.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<AuditEntry>>() ?? new();
    }

    // ── Analytics ──────────────────────────────────────────────────────

    public async Task<List<ComputerMetricPoint>> GetComputerMetricsAsync(string computer, int hours)
    {
        // Escaping keeps a computer name containing spaces, "&" or "=" inside its own query
        // parameter.
        var r = await _http!.GetAsync($"api/analytics/computers?computer={Uri.EscapeDataString(computer)}&hours={hours}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<ComputerMetricPoint>>() ?? new();
    }

    public async Task<List<SessionCountPoint>> GetSessionMetricsAsync(string computer, int hours)
    {
        var r = await _http!.GetAsync($"api/analytics/sessions?computer={Uri.EscapeDataString(computer)}&hours={hours}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<SessionCountPoint>>() ?? new();
    }

    public async Task<List<SessionTrendPoint>> GetSessionTrendsAsync(int days)
    {
        var r = await _http!.GetAsync($"api/analytics/session-trends?days={days}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<SessionTrendPoint>>() ?? new();
    }

    public async Task<List<PeakHourPoint>> GetPeakHoursAsync(int days)
    {
        var r = await _http!.GetAsync($"api/analytics/peak-hours?days={days}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<PeakHourPoint>>() ?? new();
    }

    public async Task<List<TopComputerPoint>> GetTopComputersAsync(int days)
    {
        var r = await _http!.GetAsync($"api/analytics/top-computers?days={days}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<TopComputerPoint>>() ?? new();
    }

    public async Task<List<AllComputerMetricPoint>> GetAllComputerMetricsAsync(int hours)
    {
        var r = await _http!.GetAsync($"api/analytics/all-computers?hours={hours}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<AllComputerMetricPoint>>() ?? new();
    }

    public async Task<List<BandwidthPoint>> GetBandwidthTrendsAsync(int days, string? user = null, string? computer = null)
    {
        // Filters are added only when given: days 7 and user "a b" yield
        // "api/analytics/bandwidth?days=7&user=a%20b".
        var url = $"api/analytics/bandwidth?days={days}";
        if (!string.IsNullOrEmpty(user))     url += $"&user={Uri.EscapeDataString(user)}";
        if (!string.IsNullOrEmpty(computer))  url += $"&computer={Uri.EscapeDataString(computer)}";
        var r = await _http!.GetAsync(url);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<BandwidthPoint>>() ?? new();
    }

    public async Task<List<string>> GetUserNamesAsync(int days)
    {
        var r = await _http!.GetAsync($"api/analytics/user-names?days={days}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<string>>() ?? new();
    }

    public async Task<List<TopUserPoint>> GetTopUsersAsync(int days)
    {
        var r = await _http!.GetAsync($"api/analytics/top-users?days={days}");
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<List<TopUserPoint>>() ?? new();
    }

    // ── Commands ──────────────────────────────────────────────────────

    public async Task<CommandResult> SendComputerMessageAsync(
        string computer, string title, string message)
    {
        return await PostAsync<ComputerMessageRequest, CommandResult>(
            "api/commands/message",
            new ComputerMessageRequest { Computer = computer, Title = title, Message = message });
    }

    public async Task<CommandResult> RefreshComputersAsync(IEnumerable<string> computers)
    {
        // The sequence is copied into a list here, so it is enumerated once, before the request is
        // sent.
        return await PostAsync<RefreshComputersRequest, CommandResult>(
            "api/commands/refresh",
            new RefreshComputersRequest { Computers = new List<string>(computers) });
    }

    public async Task<CommandResult> DisconnectSessionAsync(string computer, int sessionId)
    {
        return await PostAsync<SessionActionRequest, CommandResult>(
            "api/commands/disconnect",
            new SessionActionRequest { Computer = computer, SessionId = sessionId });
    }

    public async Task<CommandResult> ResetSessionAsync(string computer, int sessionId)
    {
        return await PostAsync<SessionActionRequest, CommandResult>(
            "api/commands/reset",
            new SessionActionRequest { Computer = computer, SessionId = sessionId });
    }

    public async Task<List<ProcessInfo>> GetProcessesAsync(string computer, int sessionId)
    {
        var response = await _http!.GetAsync(
            $"api/commands/processes?computer={Uri.EscapeDataString(computer)}&sessionId={sessionId}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ProcessInfo>>() ?? new();
    }

    public async Task<CommandResult> KillProcessAsync(string computer, int pid)
    {
        return await PostAsync<KillProcessRequest, CommandResult>(
            "api/commands/kill",
            new KillProcessRequest { Computer = computer, Pid = pid });
    }

    /// <summary>
    /// Used by the command methods, which all return CommandResult.
    /// </summary>
    private async Task<TResult> PostAsync<TReq, TResult>(string path, TReq body)
        where TResult : new()
    {
        try
        {
            var response = await _http!.PostAsJsonAsync(path, body);
            response.EnsureSuccessStatusCode();
            // A JSON null body is replaced by a default-constructed result.
            return await response.Content.ReadFromJsonAsync<TResult>() ?? new TResult();
        }
        catch (Exception ex) when (typeof(TResult) == typeof(CommandResult))
        {
            return (TResult)(object)CommandResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Disposing only disconnects; subscribers stay attached to the events.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync();

    /// <summary>
    /// Builds a WinHttpHandler that presents the current Windows identity:
    /// directly for IP hosts, via NTLM in a CredentialCache for named hosts.
    /// </summary>
    internal static WinHttpHandler CreateHandler(string baseUrl)
    {
        ICredentials credentials = IPAddress.TryParse(new Uri(baseUrl).Host, out _)
            ? CredentialCache.DefaultNetworkCredentials
            : new CredentialCache
              {
                  { new Uri(baseUrl + "/"), "NTLM",
                    CredentialCache.DefaultNetworkCredentials }
              };

        // The certificate callback accepts a server certificate only when the platform reports no
        // SSL policy errors.
        return new WinHttpHandler
        {
            ServerCredentials = credentials,
            ServerCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None,
        };
    }
}
