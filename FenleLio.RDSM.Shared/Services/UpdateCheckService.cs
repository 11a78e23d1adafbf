using System.Net.Http.Json;

namespace FenleLio.RDSM.Shared.Services;

/// <summary>Reads the Special Edition update manifest that lies beside the downloads.</summary>
public static class UpdateCheckService
{
    /// <summary>The environment variable FENLELIO_RDSM_UPDATE_MANIFEST points the check elsewhere.</summary>
    public static string ManifestUrl { get; set; } =
        Environment.GetEnvironmentVariable("FENLELIO_RDSM_UPDATE_MANIFEST")
        ?? "https://downloads.example/noncore/RDSM-SE/manifest.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public class ManifestInfo
    {
        public string Version { get; set; } = "";
        public string? DcConfigUrl { get; set; }
        public string? ClientUrl { get; set; }
    }

    /// <summary>
    /// Returns the manifest when its version is newer than <paramref name="currentVersion"/> and
    /// is not the dismissed one; otherwise null.
    /// </summary>
    public static async Task<ManifestInfo?> CheckForUpdateAsync(string currentVersion, string? dismissedVersion = null)
    {
        var info = await Http.GetFromJsonAsync<ManifestInfo>(ManifestUrl);
        if (info is null || string.IsNullOrEmpty(info.Version)) return null;
        if (string.Equals(info.Version, dismissedVersion, StringComparison.OrdinalIgnoreCase)) return null;
        return Compare(info.Version, currentVersion) > 0 ? info : null;
    }

    // Versions look like "2026.04.04-SE": the numeric part before the suffix is compared.
    private static int Compare(string a, string b) =>
        Version.TryParse(a.Split('-')[0], out var va) && Version.TryParse(b.Split('-')[0], out var vb)
            ? va.CompareTo(vb)
            : string.CompareOrdinal(a, b);
}
