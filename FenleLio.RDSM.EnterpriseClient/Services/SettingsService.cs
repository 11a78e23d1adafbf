using System.IO;
using System.Text.Json;
using FenleLio.RDSM.EnterpriseClient.Models;

namespace FenleLio.RDSM.EnterpriseClient.Services;

/// <summary>Keeps the client settings as JSON beside the client audit queue.</summary>
public static class SettingsService
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenleLio RDS Manager Enterprise",
        "client-settings.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
