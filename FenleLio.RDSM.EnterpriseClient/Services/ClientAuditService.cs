using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.EnterpriseClient.Services;

/// <summary>
/// Records client-side actions (bulk messages, refreshes, disconnects, …) for audit.
/// Actions are written to a local SQLite DB first, then sent to the collector.
/// If the collector is unreachable, entries stay in the local DB and are re-sent
/// the next time a connection is established — no audit data is lost.
/// </summary>
public class ClientAuditService
{
    private readonly DataCollectorClient _client;

    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenleLio RDS Manager Enterprise",
        "client-audit.db");

    /// <summary>
    /// Shared cache lets the short-lived connections opened by each call share one in-process
    /// cache; every method opens and disposes its own connection.
    /// </summary>
    private string ConnectionString => $"Data Source={DbPath};Cache=Shared;";

    public ClientAuditService(DataCollectorClient client)
    {
        _client = client;
        Initialize();
    }

    private void Initialize()
    {
        // The folder under LocalApplicationData may not exist on first run, and SQLite will not
        // create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PendingAudit (
                Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                Timestamp    TEXT    NOT NULL,
                Action       TEXT    NOT NULL,
                Target       TEXT    NOT NULL DEFAULT '',
                Details      TEXT    NOT NULL DEFAULT '',
                Success      INTEGER NOT NULL DEFAULT 1,
                ErrorMessage TEXT
            );
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Write to local SQLite first, then attempt to send to collector.</summary>
    public void Record(AuditAction action, string target, string details, bool success, string? error = null)
    {
        try
        {
            var ts = DateTime.UtcNow;
            // The row is written before any network attempt, so an entry survives a crash or
            // failed send. If this insert throws, the catch below drops the entry and nothing is
            // sent.
            var id = WriteLocal(ts, action, target, details, success, error);
            // Fire-and-forget: Record stays synchronous for callers, and TrySendAndDeleteAsync
            // swallows its own exceptions, so the discarded task never faults unobserved.
            _ = TrySendAndDeleteAsync(id,
                new ClientAuditRequest
                {
                    Timestamp    = ts,
                    Action       = action,
                    Target       = target,
                    Details      = details,
                    Success      = success,
                    ErrorMessage = error,
                });
        }
        catch { /* local write failure is non-fatal */ }
    }

    /// <summary>Flush all locally buffered audit entries to the collector. Call on (re)connect.</summary>
    public async Task SyncPendingAsync()
    {
        List<(long Id, ClientAuditRequest Req)> pending;
        try { pending = ReadPending(); }
        catch { return; }

        // Rows come in Id order, so entries reach the collector in the order they were recorded.
        foreach (var (id, req) in pending)
        {
            try
            {
                // A send racing with TrySendAndDeleteAsync for the same row can deliver it twice;
                // deletion by Id is idempotent, but the duplicate post is not prevented.
                await _client.RecordAuditAsync(req);
                DeleteLocal(id);
            }
            catch { break; /* collector unavailable – try again next time */ }
        }
    }

    private async Task TrySendAndDeleteAsync(long id, ClientAuditRequest req)
    {
        try
        {
            await _client.RecordAuditAsync(req);
            // Deletion only follows a successful post. If the delete itself fails, the row stays
            // and is sent again on the next sync.
            DeleteLocal(id);
        }
        catch { /* stays in local DB for later */ }
    }

    private long WriteLocal(DateTime timestamp, AuditAction action, string target,
                            string details, bool success, string? error)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO PendingAudit (Timestamp, Action, Target, Details, Success, ErrorMessage)
            VALUES ($ts, $a, $t, $d, $s, $e);
            SELECT last_insert_rowid();
        """;
        // Stored in UTC without a zone marker or fractional seconds; ReadPending parses it back as
        // UTC with whole-second precision, e.g. 14:03:07.842 UTC returns as 14:03:07 UTC.
        cmd.Parameters.AddWithValue("$ts", timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$a",  action.ToString());
        cmd.Parameters.AddWithValue("$t",  target);
        cmd.Parameters.AddWithValue("$d",  details);
        cmd.Parameters.AddWithValue("$s",  success ? 1 : 0);
        // Null must become DBNull.Value; a null parameter value is rejected by
        // Microsoft.Data.Sqlite when the command runs.
        cmd.Parameters.AddWithValue("$e",  (object?)error ?? DBNull.Value);
        // last_insert_rowid() runs on the same connection as the INSERT, so it returns this row's
        // Id.
        return (long)cmd.ExecuteScalar()!;
    }

    private void DeleteLocal(long id)
    {
        try
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM PendingAudit WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    private List<(long Id, ClientAuditRequest Req)> ReadPending()
    {
        var result = new List<(long, ClientAuditRequest)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, Timestamp, Action, Target, Details, Success, ErrorMessage
            FROM PendingAudit ORDER BY Id
        """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // An action name that no longer parses leaves action at the enum's default value
            // rather than skipping the row.
            Enum.TryParse<AuditAction>(r.GetString(2), out var action);
            result.Add((
                r.GetInt64(0),
                new ClientAuditRequest
                {
                    Timestamp    = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture,
                                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                    Action       = action,
                    Target       = r.GetString(3),
                    Details      = r.GetString(4),
                    Success      = r.GetInt32(5) == 1,
                    ErrorMessage = r.IsDBNull(6) ? null : r.GetString(6),
                }));
        }
        return result;
    }
}
