/*
 * Every data method opens a new SQLite connection to _dbPath, runs one statement and closes it
 * again, so no connection or transaction spans calls. Initialize must run first to create the
 * folder and both tables. Settings go through a separate JSON cfg file at CfgPath, written by
 * SaveSettings and read by the static LoadSettingsFromDefaultCfg, and never touch the database.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Services;

/// <summary>
/// The Data Collector's SQLite database (monitored groups and allowed users) and the Config app's
/// settings, which live in a cfg file in DefaultDataDir because they say where the database is.
/// </summary>
public class DatabaseService
{
    public static readonly string DefaultDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FenleLio RDS Manager Enterprise");

    public static readonly string DefaultDbPath = Path.Combine(DefaultDataDir, "FenleLio-RDSM-DC.db");

    /// <summary>
    /// Read at each call, so both SaveSettings and LoadSettingsFromDefaultCfg follow a path changed
    /// within the assembly.
    /// </summary>
    internal static string CfgPath { get; set; } = Path.Combine(DefaultDataDir, "FenleLio-RDSM-DC.cfg");

    private static readonly JsonSerializerOptions CfgJson = new() { WriteIndented = true };

    private readonly string _dbPath;

    /// <summary>
    /// A null path selects DefaultDbPath. The path is not checked until a connection opens.
    /// </summary>
    public DatabaseService(string? customDatabasePath) => _dbPath = customDatabasePath ?? DefaultDbPath;

    private SqliteConnection Open()
    {
        // The builder quotes the path, so a path with spaces or semicolons stays one DataSource
        // value.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dbPath }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Returns the number of rows affected. Values are bound as named parameters and never become
    /// part of the SQL text.
    /// </summary>
    private int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteNonQuery();
    }

    public void Initialize()
    {
        // GetFullPath comes first so that a bare file name such as rdsm.db gives the current
        // folder, not an empty directory name, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!);
        // IF NOT EXISTS lets repeated calls leave existing tables and rows as they are. NOCASE
        // makes names or keys that differ only in letter case count as duplicates.
        Execute("""
            CREATE TABLE IF NOT EXISTS MonitoredGroups (
                Id                INTEGER PRIMARY KEY AUTOINCREMENT,
                DisplayName       TEXT NOT NULL,
                DistinguishedName TEXT NOT NULL UNIQUE COLLATE NOCASE
            );
            CREATE TABLE IF NOT EXISTS AllowedUsers (
                Key TEXT PRIMARY KEY COLLATE NOCASE
            );
            """);
    }

    public List<AdGroup> GetGroups()
    {
        var groups = new List<AdGroup>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // DisplayName has the default binary collation, so upper-case names sort before lower-case
        // ones: Zeta comes before alpha.
        cmd.CommandText = "SELECT Id, DisplayName, DistinguishedName FROM MonitoredGroups ORDER BY DisplayName";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            groups.Add(new AdGroup { Id = r.GetInt64(0), DisplayName = r.GetString(1), DistinguishedName = r.GetString(2) });
        return groups;
    }

    /// <summary>
    /// If the name is already stored, in any letter case, nothing happens and the first display
    /// name is kept.
    /// </summary>
    public void AddGroup(string displayName, string distinguishedName) =>
        Execute("INSERT OR IGNORE INTO MonitoredGroups (DisplayName, DistinguishedName) VALUES ($name, $dn)",
            ("$name", displayName), ("$dn", distinguishedName));

    /// <summary>
    /// An unknown id deletes nothing and raises no error.
    /// </summary>
    public void RemoveGroup(long id) => Execute("DELETE FROM MonitoredGroups WHERE Id = $id", ("$id", id));

    public List<string> GetAllowedUsers()
    {
        var users = new List<string>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Key FROM AllowedUsers ORDER BY Key";
        using var r = cmd.ExecuteReader();
        while (r.Read()) users.Add(r.GetString(0));
        return users;
    }

    public void AddAllowedUser(string key) =>
        Execute("INSERT OR IGNORE INTO AllowedUsers (Key) VALUES ($key)", ("$key", key));

    /// <summary>
    /// The match on Key ignores case through the column's collation, so removing domain\bob also
    /// removes DOMAIN\Bob.
    /// </summary>
    public void RemoveAllowedUser(string key) =>
        Execute("DELETE FROM AllowedUsers WHERE Key = $key", ("$key", key));

    public void SaveSettings(AppSettings settings)
    {
        // The cfg path does not depend on _dbPath, so every instance writes the same file.
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!);
        File.WriteAllText(CfgPath, JsonSerializer.Serialize(settings, CfgJson));
    }

    /// <summary>A missing or unreadable cfg file gives the default settings.</summary>
    public static AppSettings LoadSettingsFromDefaultCfg()
    {
        // A file that holds the JSON literal null also gives the default settings.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(CfgPath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }
}
