using System;
using System.Threading;
using System.Threading.Tasks;
using MileTo.Wpf.Controls;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Descarga el paquete actualizado en segundo plano tras el arranque. La app sigue abierta y al
/// cerrarla la actualización se aplica sola: ningún corte durante la operación.
/// Solo corre una comprobación a la vez.
/// </summary>
internal static class AutoUpdateCoordinator
{
    /// <summary>
    /// Holds 1 while a check or download runs and 0 otherwise; it is changed only through
    /// Interlocked so that two callers cannot both start a check.
    /// </summary>
    private static int running;

    /// <summary>Indica si hay una descarga de actualización en curso.</summary>
    public static bool IsRunning => Volatile.Read(ref running) != 0;

    /// <summary>Versión que se está descargando en segundo plano en este momento.</summary>
    public static string? DownloadingVersion { get; private set; }

    /// <summary>Porcentaje actual de descarga de actualización del paquete en segundo plano (0 a 100).</summary>
    public static int CurrentDownloadProgress { get; private set; }

    /// <summary>Evento que notifica el progreso de la descarga en tiempo real a la interfaz del usuario.</summary>
    public static event System.Action<int>? DownloadProgressChanged;

    /// <summary>
    /// Versión cuya actualización ya se descargó en segundo plano y quedó esperando reinicio.
    /// </summary>
    public static string? PendingUpdateVersion { get; private set; }

    /// <summary>
    /// True si ya hay una actualización descargada esperando reinicio.
    /// </summary>
    public static bool HasPendingUpdate => !string.IsNullOrEmpty(PendingUpdateVersion);

    /// <summary>Se dispara cuando la actualización ya está descargada y lista para instalarse.</summary>
    public static event Action<string>? UpdateReady;

    /// <summary>Gancho de prueba: sustituye la pregunta "¿reiniciar ahora?"; null en producción.</summary>
    public static Func<string, AppMessageDialogResult>? PromptRestartForTesting { get; set; }

    /// <summary>
    /// Gancho de prueba: sustituye la pregunta de guardar cambios antes de reiniciar
    /// (Guardar y reiniciar/Descartar y reiniciar/Cancelar); null en producción.
    /// </summary>
    public static Func<AppMessageDialogResult>? PromptSaveForTesting { get; set; }

    public static void StartBackgroundCheck(WpfAppHost host)
    {
        // Only the caller that swaps 0 to 1 goes on, and a second call made while a check is
        // running returns at once. The finally block below always puts the flag back to 0, even
        // when the check fails or returns early.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return;
        }

        // This is fire-and-forget. Every exception is caught inside the task and only logged, so
        // it never reaches the caller or goes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                // Espera a que la ventana y los servicios de segundo plano estén listos.
                await Task.Delay(4000).ConfigureAwait(false);

                // Preferences are read after the delay, so a change made during the first seconds
                // still counts.
                var prefs = host.UserPreferencesStore.Load();
                if (!prefs.AutoCheckUpdatesOnStartup)
                {
                    WpfAppHost.Logger?.Info("Updates", "Verificación automática al inicio omitida (desactivada en preferencias).");
                    return;
                }

                var updateSvc = host.UpdateService;
                // Without a Velopack install there is nothing to update, so the check is skipped.
                if (!updateSvc.IsInstalled)
                {
                    WpfAppHost.Logger?.Info("Updates", "App no instalada con Velopack (entorno de desarrollo o portable). Búsqueda automática omitida.");
                    return;
                }

                WpfAppHost.Logger?.Info("Updates", "Buscando actualizaciones en segundo plano...");
                var version = await updateSvc.CheckForUpdatesAsync().ConfigureAwait(false);
                // A null or blank version means no update is available.
                if (string.IsNullOrWhiteSpace(version))
                {
                    WpfAppHost.Logger?.Info("Updates", "La aplicación está al día.");
                    return;
                }

                WpfAppHost.Logger?.Info("Updates", $"Nueva versión disponible ({version}). Descargando paquete en segundo plano...");
                DownloadingVersion = version;
                CurrentDownloadProgress = 0;
                // Progress<int> posts to the context that was captured when it was created. Inside
                // Task.Run there is none, so the callback runs on a pool thread. The event itself
                // is sent on to the UI dispatcher.
                var progress = new Progress<int>(p =>
                {
                    CurrentDownloadProgress = p;
                    // When there is no Application (for example in tests), the progress value is
                    // still recorded but no event is raised.
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                    {
                        DownloadProgressChanged?.Invoke(p);
                    });
                });
                // Descarga en segundo plano sin prompts; al cerrar la app se aplica.
                await updateSvc.DownloadUpdateAsync(progress).ConfigureAwait(false);
                WpfAppHost.Logger?.Info("Updates", $"Versión {version} descargada con éxito. Registrada para instalar al salir.");
                
                // Notificar UI
                PendingUpdateVersion = version;
                // The version is marked as pending before the download state is cleared. A reader
                // that sees DownloadingVersion become null then already finds HasPendingUpdate
                // true.
                DownloadingVersion = null;
                CurrentDownloadProgress = 100;
                // This registers the install for when the app exits, so the update is applied even
                // if the user never picks a restart.
                updateSvc.ApplyOnExit();
                if (System.Windows.Application.Current is not null)
                {
                    // UpdateReady is raised on the UI thread, so handlers can touch controls
                    // directly.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateReady?.Invoke(version);
                    });
                }
            }
            catch (Exception ex)
            {
                WpfAppHost.Logger?.Warning("Updates", "Fallo silencioso en verificación de actualizaciones en segundo plano: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        });
    }

    /// <summary>
    /// Reinicia para aplicar una actualización ya descargada, solo si la ventana principal está
    /// visible: pregunta antes de reiniciar y, si el proyecto actual tiene cambios, ofrece
    /// guardarlos o descartarlos (o cancelar el reinicio).
    /// </summary>
    internal static async Task PromptRestartAsync(string version, IUpdateService updateSvc, BudgetProjectSession session, IProjectWorkspaceService projectWorkspace)
    {
        // If the main window is missing or hidden, the method does nothing and there is no prompt.
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        if (mainWindow is null || !mainWindow.IsVisible)
        {
            return;
        }

        var confirmar = PromptRestartForTesting is not null
            ? PromptRestartForTesting(version)
            : AppMessageDialog.Show(
                "Actualización lista",
                $"Se ha descargado la versión {version} de MileTo.\n\n¿Deseas reiniciar la aplicación ahora para instalarla?",
                "Reiniciar ahora",
                "Más tarde");

        // Any answer other than the primary button, including closing the dialog, leaves the
        // restart for later.
        if (confirmar != AppMessageDialogResult.Primary)
        {
            return;
        }

        if (session.IsDirty)
        {
            var guardar = PromptSaveForTesting is not null
                ? PromptSaveForTesting()
                : AppMessageDialog.Show(
                    "Guardar cambios",
                    "El proyecto actual tiene modificaciones sin guardar.\n¿Deseas guardarlas antes de reiniciar?",
                    "Guardar y reiniciar",
                    "Descartar y reiniciar",
                    "Cancelar");

            // Cancel drops the restart but keeps the pending update, which is still applied on
            // exit.
            if (guardar == AppMessageDialogResult.Cancel)
            {
                return;
            }

            if (guardar == AppMessageDialogResult.Primary)
            {
                try
                {
                    // If the save fails, the restart is aborted so unsaved work is not lost.
                    // Choosing "Discard" skips the save and goes straight to the restart.
                    await projectWorkspace.SaveAsync();
                }
                catch (Exception saveEx)
                {
                    WpfDialogService.Error("Guardar proyecto", "No se pudo guardar el proyecto: " + saveEx.Message + "\nEl reinicio fue cancelado.");
                    return;
                }
            }
        }

        try
        {
            updateSvc.ApplyAndRestart();
        }
        catch (Exception ex)
        {
            // A failed restart is only logged. The app stays open and the update is still
            // registered for exit.
            WpfAppHost.Logger?.Error("Updates", "Error al aplicar actualización y reiniciar.", ex);
        }
    }
}
