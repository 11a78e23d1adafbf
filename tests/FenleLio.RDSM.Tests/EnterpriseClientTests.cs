using Microsoft.Data.Sqlite;
using FenleLio.RDSM.EnterpriseClient.Models;
using FenleLio.RDSM.EnterpriseClient.Services;
using FenleLio.RDSM.Shared.Contracts;

namespace FenleLio.RDSM.Tests;

public class ClientAuditServiceTests
{
    /// <summary>
    /// This reads the client's queue database directly. It counts only RestartComputer rows for one
    /// target, so each test uses its own target name and rows left by other tests do not affect it.
    /// </summary>
    private static long PendingRows(string target)
    {
        using var conn = new SqliteConnection($"Data Source={Path.Combine(ClientDataDirectory.AppFolder, "client-audit.db")}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM PendingAudit WHERE Target = $t AND Action = 'RestartComputer'";
        cmd.Parameters.AddWithValue("$t", target);
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public async Task EntryRecordedWithoutACollectorStaysQueuedThroughAFailedSync()
    {
        // This client has never connected, so the sync cannot deliver and the entry must stay
        // queued.
        var audit = new ClientAuditService(new DataCollectorClient());

        audit.Record(AuditAction.RestartComputer, "RDS-QUEUE-01", "", false, "access denied");
        Assert.Equal(1, PendingRows("RDS-QUEUE-01"));

        await audit.SyncPendingAsync();
        Assert.Equal(1, PendingRows("RDS-QUEUE-01"));
    }

    /// <summary>Answers every request with 200 and keeps the bodies, as a collector that takes them.</summary>
    private sealed class AcceptingCollector : HttpMessageHandler
    {
        public readonly List<string> Bodies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task QueuedEntryIsResentInUtcAndRemovedOnceTheCollectorTakesIt()
    {
        var client = new DataCollectorClient();
        var audit = new ClientAuditService(client);
        audit.Record(AuditAction.RestartComputer, "RDS-QUEUE-02", "", true);
        Assert.Equal(1, PendingRows("RDS-QUEUE-02"));

        // WinHttpHandler runs only on Windows, so the client is handed a plain HttpClient here.
        var collector = new AcceptingCollector();
        // The private field is swapped by reflection. If the name stops matching the field in
        // DataCollectorClient, GetField returns null and this line throws.
        typeof(DataCollectorClient).GetField("_http", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(client, new HttpClient(collector) { BaseAddress = new Uri("http://127.0.0.1:5743/") });
        await audit.SyncPendingAsync();

        Assert.Equal(0, PendingRows("RDS-QUEUE-02"));
        // Other tests' entries may still be queued and get sent in the same sync, so the body is
        // picked by its target.
        var sent = System.Text.Json.JsonDocument.Parse(collector.Bodies.Single(b => b.Contains("RDS-QUEUE-02")));
        // The timestamp must carry a UTC marker so that it parses with Kind Utc; a local or
        // unspecified time would fail here.
        Assert.Equal(DateTimeKind.Utc, sent.RootElement.GetProperty("timestamp").GetDateTime().Kind);
    }
}

public class SettingsServiceTests
{
    /// <summary>
    /// SettingsService has no path override, so these tests use the real file in the client data
    /// folder.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(ClientDataDirectory.AppFolder, "client-settings.json");

    [Fact]
    public void SettingsAreSavedAndLoadedAgain()
    {
        SettingsService.Save(new AppSettings
        {
            IsDarkMode = true, LastCollectorUrl = "http://localhost:5743", WelcomeDialogShown = true,
            UpdateDismissedVersion = "2026.05.01-SE", SecureRdpTipDismissed = true,
        });

        var loaded = SettingsService.Load();

        Assert.True(loaded.IsDarkMode);
        Assert.Equal("http://localhost:5743", loaded.LastCollectorUrl);
        Assert.True(loaded.WelcomeDialogShown);
        Assert.Equal("2026.05.01-SE", loaded.UpdateDismissedVersion);
        Assert.True(loaded.SecureRdpTipDismissed);
    }

    [Fact]
    public void MissingOrUnreadableFileGivesTheDefaults()
    {
        File.Delete(SettingsFile);
        Assert.Null(SettingsService.Load().LastCollectorUrl);

        // The folder may not exist yet, and WriteAllText does not create it.
        Directory.CreateDirectory(ClientDataDirectory.AppFolder);
        File.WriteAllText(SettingsFile, "{ \"IsDarkMode\": tru");
        var loaded = SettingsService.Load();

        Assert.False(loaded.IsDarkMode);
        Assert.False(loaded.WelcomeDialogShown);
    }
}

public class AdminCommandTests
{
    [Fact]
    public async Task LocalCommandThatCannotStartGivesAFailedResultWithItsMessage()
    {
        // No logoff command can be started here, so the failure message must name it.
        var result = await LocalCommandService.LogoffUserAsync("RDS01", "alice", 3);

        Assert.False(result.Success);
        Assert.Contains("logoff", result.ErrorMessage);
    }

    [Fact]
    public async Task CollectorCommandWithoutAConnectionGivesAFailedResult()
    {
        var result = await new DataCollectorClient().DisconnectSessionAsync("RDS01", 2);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public async Task UnparseableAddressFailsTheConnectWithItsError()
    {
        var client = new DataCollectorClient();

        // "http:" cannot be parsed as a URI. ConnectAsync must return false and keep the parser's
        // message in LastError rather than throw.
        Assert.False(await client.ConnectAsync("http:"));
        Assert.Contains("Invalid URI", client.LastError);
    }
}
