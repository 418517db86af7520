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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }
}
