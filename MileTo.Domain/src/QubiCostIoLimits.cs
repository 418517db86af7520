namespace MileTo;

/// <summary>
/// Límites de E/S compartidos por la lectura y escritura de archivos de proyecto: tamaño máximo de
/// una entrada embebida y validación de rutas de libros Excel asociados (sidecar).
/// </summary>
public static class QubiCostIoLimits
{
    /// <summary>Tamaño máximo descomprimido de una entrada del archivo de proyecto (100 MiB).</summary>
    public const long MaxProjectEntryBytes = 100L * 1024 * 1024;

    private static readonly string[] WorkbookExtensions = { ".xlsx", ".xlsm", ".xls" };

    /// <summary>Indica si el nombre termina en una extensión de libro Excel.</summary>
    public static bool HasWorkbookExtension(string? name)
        => !string.IsNullOrWhiteSpace(name)
           && WorkbookExtensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Acepta una ruta de libro sidecar si es absoluta, no contiene segmentos ".." y tiene extensión de
    /// libro Excel; si no, devuelve el motivo en <paramref name="error"/>.
    /// </summary>
    public static bool TryValidateSidecarPath(string? path, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "La ruta está vacía.";
            return false;
        }
        var segments = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(s => s == ".."))
        {
            error = "La ruta no puede salir de su carpeta.";
            return false;
        }
        if (!Path.IsPathRooted(path))
        {
            error = "La ruta debe ser absoluta.";
            return false;
        }
        if (!HasWorkbookExtension(path))
        {
            error = "El archivo no es un libro Excel.";
            return false;
        }
        return true;
    }
}
