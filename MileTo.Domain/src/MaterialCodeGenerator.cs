using System.Globalization;
using System.Text;

namespace MileTo;

/// <summary>Genera el código corto y correlativo de un material.</summary>
public static class MaterialCodeGenerator
{
    private const int LargoMaximoPrefijo = 3;
    private const int AnchoCorrelativo = 3;

    private const string PrefijoDeEmergencia = "MAT";

    /// <summary>Siguiente código disponible para esa combinación de prefijo.</summary>
    public static string Siguiente(
        string? familia,
        string? descripcion,
        IEnumerable<string> codigosExistentes)
    {
        var prefijo = Prefijo(familia, descripcion);
        var mayor = 0;

        // The largest suffix is taken, not a count, so gaps in the sequence are never reused and
        // new codes go past the highest one.
        foreach (var codigo in codigosExistentes ?? Enumerable.Empty<string>())
        {
            var normalizado = (codigo ?? string.Empty).Trim().ToUpperInvariant();
            // The match is by prefix only, so when the prefix is "BA" a code like "BAN-004" also
            // counts and its number is parsed from "N-004".
            if (normalizado.Length == 0 || !normalizado.StartsWith(prefijo, StringComparison.Ordinal))
            {
                continue;
            }

            var sufijo = normalizado[prefijo.Length..].TrimStart('-', '_', ' ', '.');
            // Suffixes that are not numbers are ignored. A suffix too large for int also fails to
            // parse and is skipped.
            if (int.TryParse(sufijo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero)
                && numero > mayor)
            {
                mayor = numero;
            }
        }

        // The suffix is padded to 3 digits (7 gives "007"). Past 999 it simply grows, e.g. "1000".
        var correlativo = (mayor + 1).ToString($"D{AnchoCorrelativo}", CultureInfo.InvariantCulture);
        return prefijo + "-" + correlativo;
    }

    /// <summary>Prefijo en mayúsculas (máximo 3 letras): Bandeja → "BAN"; EMT 22 mm → "EMT".</summary>
    public static string Prefijo(string? familia, string? descripcion)
    {
        // Se prefiere la familia: es la clasificación más estable ("Conductores", "Tableros", ...).
        // La descripción interviene cuando la familia viene vacía o no aporta letras reconocibles.
        var prefijo = ConstruirPrefijo(familia);
        if (prefijo.Length == 0)
        {
            prefijo = ConstruirPrefijo(descripcion);
        }

        if (prefijo.Length == 0)
        {
            prefijo = PrefijoDeEmergencia;
        }

        // Only the emergency prefix or a one-word prefix could get this long; cutting to 3 keeps
        // codes short.
        return prefijo.Length <= LargoMaximoPrefijo ? prefijo : prefijo[..LargoMaximoPrefijo];
    }

    /// <summary>
    /// Prefijo a partir de un texto libre.
    /// Una sola palabra útil: hasta 3 letras de esa palabra ("Bandeja" → "BAN").
    /// Varias palabras útiles: la inicial de hasta 3 de ellas ("EMT 22 mm" → "EMT").
    /// </summary>
    private static string ConstruirPrefijo(string? texto)
    {
        var palabras = PalabrasSignificativas(texto);
        if (palabras.Count == 0)
        {
            return string.Empty;
        }

        if (palabras.Count == 1)
        {
            // One word gives at most its first 3 characters, which can include digits after the
            // first letter, e.g. "M2x" gives "M2X".
            return palabras[0][..Math.Min(LargoMaximoPrefijo, palabras[0].Length)].ToUpperInvariant();
        }

        var sb = new StringBuilder();
        foreach (var palabra in palabras)
        {
            if (sb.Length >= LargoMaximoPrefijo)
            {
                break;
            }

            // Each word's first character is a letter, because PalabrasSignificativas drops words
            // that start with a digit.
            sb.Append(char.ToUpperInvariant(palabra[0]));
        }

        return sb.ToString();
    }

    /// <summary>Palabras del texto, sin acentos y sin palabras vacías (la/de/para/...).</summary>
    private static List<string> PalabrasSignificativas(string? texto)
    {
        var resultado = new List<string>();
        if (string.IsNullOrWhiteSpace(texto))
        {
            return resultado;
        }

        foreach (var palabra in SepararPalabras(texto))
        {
            // The stop-word check ignores case, so "De" and "DE" are dropped too.
            if (PalabrasVacias.Contains(palabra))
            {
                continue;
            }

            if (!char.IsLetter(palabra[0]))
            {
                continue;
            }

            resultado.Add(palabra);
        }

        return resultado;
    }

    /// <summary>Recorre el texto quitando acentos y separando palabras por espacios y signos.</summary>
    private static IEnumerable<string> SepararPalabras(string texto)
    {
        var sb = new StringBuilder();
        foreach (var ch in texto)
        {
            var sinAcento = QuitarAcento(ch);
            if (char.IsLetterOrDigit(sinAcento))
            {
                sb.Append(sinAcento);
                continue;
            }

            if (sb.Length > 0)
            {
                yield return sb.ToString();
                sb.Clear();
            }
        }

        if (sb.Length > 0)
        {
            yield return sb.ToString();
        }
    }

    /// <summary>"Árbol" → "Arbol", "Mañana" → "Manana" (conserva el resto de los caracteres).</summary>
    private static char QuitarAcento(char c)
    {
        // The FormD decomposition splits off combining marks. A character that does not decompose
        // comes back unchanged.
        var descompuesto = c.ToString().Normalize(NormalizationForm.FormD);
        if (descompuesto.Length <= 1)
        {
            return c;
        }

        foreach (var car in descompuesto)
        {
            // Se devuelve la letra base: el primer carácter que no sea marca de acento.
            if (CharUnicodeInfo.GetUnicodeCategory(car) != UnicodeCategory.NonSpacingMark)
            {
                return car;
            }
        }

        return c;
    }

    private static readonly HashSet<string> PalabrasVacias = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "del", "la", "el", "los", "las", "y", "e", "o", "u", "al", "un", "una",
        "para", "por", "con", "en", "a", "tipo", "tpo",
    };
}
