namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Barra de actividad del shell (abajo a la izquierda): un punto de estado + un
/// texto breve. Muestra la última actividad de la sesión — importaciones, cambios
/// masivos, alertas, etc. — de modo que el usuario siempre tenga contexto de lo
/// último que ocurrió, más allá de las notificaciones emergentes (toasts).
/// </summary>
public static class ShellActivity
{
    public static string Text { get; private set; } = "";
    public static bool IsAlert { get; private set; }

    /// <summary>Disparado cada vez que cambia el texto o el estado de alerta.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Reporta una actividad. El texto se trimea y deduplica; los que parecen
    /// avisos/alertas encienden el punto de estado ámbar.
    /// </summary>
    public static void Report(string? text)
    {
        // A null input is stored as empty text, and empty text never shows as an alert.
        var value = text?.Trim() ?? "";
        // Alerts are detected by Spanish substrings, ignoring case. Both spellings of vacío are
        // checked because the text may be written without the accent.
        var alert = value.Contains("no se pudo", StringComparison.OrdinalIgnoreCase)
            || value.Contains("no se aplic", StringComparison.OrdinalIgnoreCase)
            || value.Contains("sin coincidencias", StringComparison.OrdinalIgnoreCase)
            || value.Contains("error", StringComparison.OrdinalIgnoreCase)
            || value.Contains("vacío", StringComparison.OrdinalIgnoreCase)
            || value.Contains("vacio", StringComparison.OrdinalIgnoreCase);
        // Repeating the same report raises no event, so subscribers only react to real changes.
        if (string.Equals(Text, value, StringComparison.Ordinal) && IsAlert == alert) return;
        Text = value;
        IsAlert = alert && value.Length > 0;
        Changed?.Invoke();
    }
}
