namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Avisos breves de las pantallas de trabajo (toasts del shell) con textos uniformes, sobre todo
/// para acciones bloqueadas porque el proyecto está en solo lectura.
/// </summary>
public static class ModuleFeedback
{
    /// <summary>La acción no se hizo porque el proyecto es de solo lectura; el motivo se muestra si se conoce.</summary>
    public static void NotifyReadOnly(string action, string? reason = null)
    {
        var message = string.IsNullOrWhiteSpace(reason)
            ? "El proyecto está en modo solo lectura; no se aplicaron cambios."
            : reason;
        ShellNotificationService.Instance.ShowWarning(action, message);
    }

    public static void NotifySuccess(string title, string message)
        => ShellNotificationService.Instance.ShowSuccess(title, message);

    public static void NotifyError(string title, string message)
        => ShellNotificationService.Instance.ShowError(title, message);
}
