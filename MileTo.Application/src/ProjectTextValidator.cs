using System.Text;

namespace MileTo;

/// <summary>Resultado de validar un texto del proyecto; Errors está vacío cuando es válido.</summary>
public sealed record ProjectTextValidationResult(bool IsValid, IReadOnlyList<string> Errors);

/// <summary>
/// Reglas de los textos libres del proyecto (nombre, cliente, ubicación...) y de los nombres de
/// archivo que se derivan de ellos.
/// </summary>
public static class ProjectTextValidator
{
    // Characters Windows refuses in a file name.
    private static readonly char[] InvalidFileNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Valida el texto tal como lo escribió el usuario. <paramref name="rejectFallback"/> rechaza
    /// el texto de relleno (p. ej. "Proyecto sin nombre") como valor real.
    /// </summary>
    public static ProjectTextValidationResult ValidateText(
        string? value,
        string label,
        string fallback,
        int maxLength,
        bool required,
        bool rejectFallback)
    {
        var errors = new List<string>();
        var text = CollapseWhitespace(value);

        if (text.Length == 0)
        {
            if (required)
                errors.Add($"{label}: es obligatorio.");
        }
        else
        {
            if (text.Length > maxLength)
                errors.Add($"{label}: no puede superar {maxLength} caracteres.");
            if (rejectFallback && string.Equals(text, fallback, StringComparison.OrdinalIgnoreCase))
                errors.Add($"{label}: ingrese un valor distinto de \"{fallback}\".");
        }

        return new ProjectTextValidationResult(errors.Count == 0, errors);
    }

    /// <summary>
    /// Quita caracteres de control, junta los espacios y saltos de línea en uno, recorta a
    /// <paramref name="maxLength"/> y usa <paramref name="fallback"/> si queda vacío.
    /// </summary>
    public static string NormalizeText(string? value, string fallback, int maxLength)
    {
        var text = CollapseWhitespace(value);
        if (text.Length > maxLength)
            text = text[..maxLength].TrimEnd();
        return text.Length == 0 ? fallback : text;
    }

    /// <summary>
    /// Nombre de archivo (sin extensión) válido en Windows a partir de un texto libre: quita los
    /// caracteres prohibidos y los puntos o espacios finales, y recorta a <paramref name="maxLength"/>.
    /// </summary>
    public static string MakeSafeFileName(string? value, string fallback, int maxLength)
    {
        var sb = new StringBuilder();
        foreach (var ch in CollapseWhitespace(value))
        {
            if (Array.IndexOf(InvalidFileNameChars, ch) < 0)
                sb.Append(ch);
        }

        var name = sb.ToString().Trim();
        if (name.Length > maxLength)
            name = name[..maxLength];
        name = name.TrimEnd('.', ' ');
        return name.Length == 0 ? fallback : name;
    }

    private static string CollapseWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var sb = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace)
                sb.Append(' ');
            pendingSpace = false;
            sb.Append(ch);
        }

        return sb.ToString();
    }
}
