using System.Runtime.CompilerServices;

namespace FenleLio.RDSM.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME here) at a fresh folder before any test runs, so
/// the client's settings file and audit queue are written there.
/// </summary>
internal static class ClientDataDirectory
{
    public static readonly string Root = Directory.CreateTempSubdirectory("rdsm-client-").FullName;

    public static string AppFolder => Path.Combine(Root, "FenleLio RDS Manager Enterprise");

    [ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
}
