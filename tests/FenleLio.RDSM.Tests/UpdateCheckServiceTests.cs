using System.Net;
using System.Net.Sockets;
using System.Text;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class UpdateCheckServiceTests
{
    /// <summary>Serves one manifest on this machine and points the update check at it.</summary>
    private static async Task<UpdateCheckService.ManifestInfo?> CheckAgainstManifest(
        string manifestVersion, string currentVersion, string? dismissedVersion)
    {
        // Port 0 lets the system pick a free port. The probe is stopped straight away so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // ManifestUrl is static, so every call points it at its own listener.
        UpdateCheckService.ManifestUrl = $"http://127.0.0.1:{port}/manifest.json";

        // Exactly one request is served. The check must fetch the manifest even when it reports
        // nothing, or awaiting serve never completes.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(
                $$"""{"version":"{{manifestVersion}}","dcConfigUrl":"http://127.0.0.1/c.exe","clientUrl":"http://127.0.0.1/e.exe"}""");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var info = await UpdateCheckService.CheckForUpdateAsync(currentVersion, dismissedVersion);
        await serve;
        return info;
    }

    [Fact]
    public async Task NewerManifestVersionIsReported()
    {
        var info = await CheckAgainstManifest("2026.05.01-SE", "2026.04.04-SE", null);

        Assert.NotNull(info);
        Assert.Equal("2026.05.01-SE", info.Version);
        Assert.Equal("http://127.0.0.1/c.exe", info.DcConfigUrl);
        Assert.Equal("http://127.0.0.1/e.exe", info.ClientUrl);
    }

    [Fact]
    public async Task SameOrOlderOrDismissedVersionIsNotReported()
    {
        // An equal version, an older one, and a newer one that was dismissed all give null.
        Assert.Null(await CheckAgainstManifest("2026.04.04-SE", "2026.04.04-SE", null));
        Assert.Null(await CheckAgainstManifest("2026.03.30-SE", "2026.04.04-SE", null));
        Assert.Null(await CheckAgainstManifest("2026.05.01-SE", "2026.04.04-SE", "2026.05.01-SE"));
    }
}
