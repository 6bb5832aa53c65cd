using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviNex.Tests;

/// <summary>
/// Points HOME (and so the app-data folder and the certificate store) at a temporary folder before
/// any test runs, so that nothing is written under the real user profile.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "renvinex-tests-" + Guid.NewGuid().ToString("N"));

    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    [ModuleInitializer]
    internal static void Init()
    {
        // Windows does not follow HOME: the tests would reach the real licence, settings, presets
        // and certificate store there.
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The tests run on Linux only: on Windows they would change the user's real licence, settings, presets and certificate store.");
        // GetFolderPath gives "" for a folder that does not exist yet.
        var dataHome = Path.Combine(Home, ".local", "share");
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    /// <summary>A fresh empty folder under the temporary home.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
