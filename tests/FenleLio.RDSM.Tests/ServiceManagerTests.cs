using FenleLio.RDSM.DataCollectorConfig.Services;

namespace FenleLio.RDSM.Tests;

/// <summary>Runs where no Windows service manager can be reached and no service exe is embedded.</summary>
public class ServiceManagerTests
{
    [Fact]
    public void ServiceReadsAsNotInstalled()
    {
        Assert.Null(ServiceManager.GetStatus());
        Assert.False(ServiceManager.IsInstalled());
        Assert.False(ServiceManager.IsRunning());
        // A missing service gives this fixed text, not null.
        Assert.Equal("(not installed)", ServiceManager.GetInstalledVersion());
    }

    [Fact]
    public void ExtractionFailsClearlyAndUpgradeReturnsTheErrorText()
    {
        var dir = Directory.CreateTempSubdirectory("rdsm-svc-").FullName;
        var exePath = Path.Combine(dir, "SE-FenleLio-RDSM-DC.exe");
        // Configure sets a static path, so it is reset to null in finally before the other tests
        // run.
        ServiceManager.Configure(exePath);
        try
        {
            var ex = Assert.Throws<FileNotFoundException>(ServiceManager.ExtractServiceExe);
            Assert.Contains("no embedded SE-FenleLio-RDSM-DC.exe", ex.Message);
            // A failed extraction must leave no partial exe behind.
            Assert.False(File.Exists(exePath));

            // UpgradeServiceExe returns the same error as text instead of throwing.
            Assert.Equal(ex.Message, ServiceManager.UpgradeServiceExe());
        }
        finally
        {
            ServiceManager.Configure(null);
            Directory.Delete(dir, true);
        }
    }
}
