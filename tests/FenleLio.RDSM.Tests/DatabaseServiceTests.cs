using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class DatabaseServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rdsm-db-").FullName;
    private readonly DatabaseService _db;

    public DatabaseServiceTests()
    {
        // CfgPath is static and is set before the service is built, so the settings these tests
        // write land in the temporary directory that Dispose deletes.
        DatabaseService.CfgPath = Path.Combine(_dir, "FenleLio-RDSM-DC.cfg");
        _db = new DatabaseService(Path.Combine(_dir, "data", "FenleLio-RDSM-DC.db"));
        _db.Initialize();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MonitoredGroupIsAddedListedAndRemoved()
    {
        _db.AddGroup("RDS Hosts", "CN=RDS Hosts,OU=Groups,DC=corp,DC=local");
        // The same group is added twice on purpose. Assert.Single then shows the duplicate did not
        // create a second row.
        _db.AddGroup("RDS Hosts", "CN=RDS Hosts,OU=Groups,DC=corp,DC=local");

        var group = Assert.Single(_db.GetGroups());
        Assert.Equal("RDS Hosts", group.DisplayName);
        Assert.Equal("CN=RDS Hosts,OU=Groups,DC=corp,DC=local", group.DistinguishedName);

        _db.RemoveGroup(group.Id);
        Assert.Empty(_db.GetGroups());
    }

    [Fact]
    public void AllowedUserIsAddedListedAndRemoved()
    {
        _db.AddAllowedUser(@"CORP\helpdesk");
        _db.AddAllowedUser(@"CORP\alice");

        // Users were added helpdesk first and alice second, so the expected order shows that the
        // list comes back sorted, not in insertion order.
        Assert.Equal(new[] { @"CORP\alice", @"CORP\helpdesk" }, _db.GetAllowedUsers());

        _db.RemoveAllowedUser(@"CORP\helpdesk");
        Assert.Equal(new[] { @"CORP\alice" }, _db.GetAllowedUsers());
    }

    [Fact]
    public void SettingsAreSavedAndReadBackFromTheDefaultCfg()
    {
        _db.SaveSettings(new AppSettings
        {
            HttpPort = 6000, UseHttps = true, RefreshIntervalSeconds = 45, IsDarkMode = true,
            CustomDatabasePath = "/srv/rdsm.db", UpdateDismissedVersion = "2026.05.01-SE",
        });

        var loaded = DatabaseService.LoadSettingsFromDefaultCfg();

        Assert.Equal(6000, loaded.HttpPort);
        Assert.True(loaded.UseHttps);
        Assert.Equal(45, loaded.RefreshIntervalSeconds);
        Assert.True(loaded.IsDarkMode);
        Assert.Equal("/srv/rdsm.db", loaded.CustomDatabasePath);
        Assert.Equal("2026.05.01-SE", loaded.UpdateDismissedVersion);
    }

    [Fact]
    public void MissingOrUnreadableCfgGivesTheDefaults()
    {
        // Nothing has been saved yet, so no cfg file exists and the default port 5743 must come
        // back.
        Assert.Equal(5743, DatabaseService.LoadSettingsFromDefaultCfg().HttpPort);

        // Malformed JSON must also fall back to the defaults instead of throwing.
        File.WriteAllText(DatabaseService.CfgPath, "{ not json");
        var loaded = DatabaseService.LoadSettingsFromDefaultCfg();

        Assert.Equal(5743, loaded.HttpPort);
        Assert.Null(loaded.CustomDatabasePath);
    }
}
