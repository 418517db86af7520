/*
 * Starts the desktop app. The Velopack hook runs first and records whether this is the first
 * launch after install. User configuration is then preserved and a certificate trust step runs.
 * Shell registration happens only when the executable sits in an installed or published layout.
 * Finally the WPF App is built and run.
 */
using System.IO;
using System.Windows;
using NuGet.Versioning;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;
using Velopack;

namespace MileTo.Wpf;

/// <summary>
/// Punto de entrada de la aplicación WPF.
/// Usa <see cref="VelopackApp.Build"/> + <see cref="VelopackAppBuilder.Run"/>.
/// </summary>
internal static class Program
{
    public static bool IsFirstRun { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's Run is called before any other startup work, as the library expects, because
        // it handles its install and update hooks at this point.
        VelopackApp.Build()
            .OnFirstRun(_ => IsFirstRun = true)
            .Run();

        UserConfigBackupService.EnsureUserConfigurationsPreserved();
        CertificateTrustRegistrar.EnsureTrusted();
        if (IsVelopackInstall() || IsPublishLayout())
            ShellRegistration.Register();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    public static bool IsVelopackInstall()
    {
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        // An installed copy runs from a subfolder with Update.exe one level above it, so its
        // presence marks a Velopack install.
        return dir is not null && File.Exists(Path.Combine(dir, "..", "Update.exe"));
    }

    public static bool IsPublishLayout()
    {
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        if (dir is null)
            return false;

        var folderName = Path.GetFileName(dir);
        var parent = Path.GetFileName(Path.GetDirectoryName(dir) ?? string.Empty);

        // Example: a path ending in publish\win-x64\MileTo.exe gives parent "publish" and folder
        // "win-x64", so this returns true.
        return string.Equals(parent, "publish", StringComparison.OrdinalIgnoreCase)
            && folderName.StartsWith("win-", StringComparison.OrdinalIgnoreCase);
    }
}
