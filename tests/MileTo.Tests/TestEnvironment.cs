using System.Runtime.CompilerServices;

namespace MileTo.Tests;

/// <summary>
/// Points the user folders the program writes to (local app data, documents) at a temporary folder
/// before any test resolves a path, so tests never touch the real profile.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Directory.CreateTempSubdirectory("mileto-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // The folders must exist: GetFolderPath answers "" for a missing one, and the program's paths
        // would then fall relative to the working directory.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
    }
}
