namespace MileTo;

/// <summary>
/// Atajo funcional registrado en el catálogo de la aplicación.
/// </summary>
/// <param name="Id">Identificador estable (ej. cubicacion.noCubicar).</param>
/// <param name="Scope">Ámbito de validez (itemizado, cubicación, etc.).</param>
/// <param name="Label">Etiqueta visible en el editor de atajos.</param>
/// <param name="DefaultGesture">Gesto sugerido cuando el perfil no tiene override.</param>
/// <param name="Description">Descripción breve para la tabla de atajos.</param>
/// <param name="IsConfigurable">Si el usuario puede reasignar este atajo.</param>
public sealed record KeyboardShortcutDefinition(
    string Id,
    string Scope,
    string Label,
    string DefaultGesture,
    string? Description = null,
    bool IsConfigurable = true);
