using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollectorConfig.Services;

/// <summary>
/// Controls the Data Collector Windows service: status, start and stop through ServiceController,
/// create and delete through the system's service tool (sc.exe), and the service exe embedded in
/// this app.
/// </summary>
public static class ServiceManager
{
    public const string ServiceName = "FenleLio-RDSM-DC";
    private const string ExeResourceName = "SE-FenleLio-RDSM-DC.exe";
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

    public static readonly string DefaultServiceExePath = Path.Combine(DatabaseService.DefaultDataDir, ExeResourceName);

    public static string ServiceExePath { get; private set; } = DefaultServiceExePath;

    public static void Configure(string? customPath) => ServiceExePath = customPath ?? DefaultServiceExePath;

    /// <summary>False when the service is missing or the service manager cannot be read.</summary>
    public static bool IsInstalled()
    {
        try { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }

    /// <summary>Null when the status cannot be read, for example when the service is missing.</summary>
    public static ServiceControllerStatus? GetStatus()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status;
        }
        catch { return null; }
    }

    public static bool IsRunning() => GetStatus() == ServiceControllerStatus.Running;

    public static void Install() =>
        RunSc("create", ServiceName, "binPath=", $"\"{ServiceExePath}\"", "start=", "auto",
              "DisplayName=", "FenleLio RDSM Data Collector");

    public static void Uninstall()
    {
        Stop();
        RunSc("delete", ServiceName);
    }

    /// <summary>Throws when the service cannot be started.</summary>
    public static void Start()
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status == ServiceControllerStatus.Running) return;
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
    }

    public static void Stop()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Stopped) return;
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        }
        catch { /* not installed or already stopping: the status refresh shows the state */ }
    }

    /// <summary>Writes the service exe embedded in this app to ServiceExePath.</summary>
    public static void ExtractServiceExe()
    {
        using var exe = typeof(ServiceManager).Assembly.GetManifestResourceStream(ExeResourceName)
            ?? throw new FileNotFoundException(
                $"This build of the Config app has no embedded {ExeResourceName}; copy it to {ServiceExePath}.");
        Directory.CreateDirectory(Path.GetDirectoryName(ServiceExePath)!);
        using var file = File.Create(ServiceExePath);
        exe.CopyTo(file);
    }

    /// <summary>The product version of the installed service exe, or "(not installed)".</summary>
    public static string GetInstalledVersion()
    {
        if (!IsInstalled()) return "(not installed)";
        if (!File.Exists(ServiceExePath)) return "(unknown)";
        return FileVersionInfo.GetVersionInfo(ServiceExePath).ProductVersion ?? "(unknown)";
    }

    /// <summary>
    /// Stops the service, replaces its exe with the embedded one and starts it again if it was
    /// running. Returns null on success, else the error text.
    /// </summary>
    public static string? UpgradeServiceExe()
    {
        bool wasRunning = IsRunning();
        string? error = null;
        try
        {
            if (wasRunning) Stop();
            ExtractServiceExe();
        }
        catch (Exception ex) { error = ex.Message; }
        // The service runs again even when its exe was not replaced; the first error is returned.
        try { if (wasRunning) Start(); }
        catch (Exception ex) { error ??= ex.Message; }
        return error;
    }

    private static void RunSc(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p?.WaitForExit();
        }
        catch { /* the status refresh shows whether it took effect */ }
    }
}
