using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Auth;
using MileTo.Wpf.DesignSystem;
using MileTo.Wpf.Features.Installer;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Infrastructure.Diagnostics;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf;

/// <summary>
/// Aplicación WPF. <see cref="Program.Main"/> la crea y la ejecuta; el arranque muestra el splash,
/// construye los servicios (<see cref="CompositionRoot.Build"/>), pide el ingreso con licencia y
/// solo entonces abre la ventana principal. Cerrar el ingreso sin entrar termina la aplicación.
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? services;
    private FileAppLogger? logger;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        logger = new FileAppLogger(Path.Combine(ProductPaths.GetLocalAppDataRoot(), "Logs"));
        WpfAppHost.SetLogger(logger);
        // Backend messages (AppLog) go to the same log as the program's own.
        AppLog.Sink = (severity, context, message, ex, properties) =>
            logger.Write((LogLevel)(int)severity, context, message, ex, properties);
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // A second start with a project file hands the file to the running instance and exits.
        if (SingleInstanceHandoffService.TryExtractOpenProjectPath(e.Args, out var startupPath)
            && SingleInstanceHandoffService.TrySendOpenProjectRequest(startupPath))
        {
            Shutdown();
            return;
        }

        ThemeManager.Initialize();
        var splash = new SplashWindow(() => OnSplashFinished(e.Args));
        splash.Show();
    }

    /// <summary>
    /// Runs from the splash's completion callback; any failure ends the start with a message
    /// instead of leaving the process running with no window.
    /// </summary>
    private void OnSplashFinished(string[] args)
    {
        var splash = Windows.OfType<SplashWindow>().FirstOrDefault();
        try
        {
            services = CompositionRoot.Build(null);
            var host = WpfAppHost.Initialize(services);
            ThemeManager.SetDarkMode(host.UserPreferencesStore.Load().DarkMode);
            splash?.Close();
            ShowLoginThenShell(host, args);
        }
        catch (Exception ex)
        {
            logger?.Critical("Startup", "No se pudo iniciar la aplicación.", ex);
            splash?.Close();
            WpfDialogService.Error("MileTo", "No se pudo iniciar la aplicación:\n" + ex.Message);
            Shutdown(1);
        }
    }

    /// <summary>The shell opens only after a successful login checked against the licence server.</summary>
    private void ShowLoginThenShell(WpfAppHost host, string[] args)
    {
        // On the first run after installing, the wizard sets up folders and options first; only
        // "finish and launch" goes on to the login.
        if (Program.IsFirstRun && new InstallerWizardWindow(host.UserPreferencesStore).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var login = new LoginWindow(host.Auth, services!.GetRequiredService<IRemoteLicenseService>(), host.UserPreferencesStore);
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var shell = new ShellWindow(host);
        MainWindow = shell;
        shell.Show();

        // Handed to the current main window: a logout replaces the shell with a new one.
        SingleInstanceHandoffService.Start(path => MainWindow is ShellWindow current
            ? current.ViewModel.OpenExternalFileAsync(path)
            : Task.CompletedTask);
        AutoUpdateCoordinator.StartBackgroundCheck(host);
        if (SingleInstanceHandoffService.TryExtractOpenProjectPath(args, out var path))
            _ = shell.ViewModel.OpenExternalFileAsync(path);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var entryId = logger?.Critical("Unhandled", "Error no controlado en la interfaz.", e.Exception);
        WpfDialogService.Error(
            "Error inesperado",
            $"Ocurrió un error inesperado y la operación no se completó.\n{e.Exception.Message}\n\nReferencia: {entryId}");
        // The app stays open: the user can save the work and keep going.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstanceHandoffService.Stop();
        LicenseSessionCoordinator.Stop();
        services?.Dispose();
        AppLog.Sink = null;
        logger?.Dispose();
        base.OnExit(e);
    }
}
