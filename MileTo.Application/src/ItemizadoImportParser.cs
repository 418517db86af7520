using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MileTo;

/// <summary>
/// Lógica pura de localización de encabezados, mapeo de columnas y decodificación de números
/// para la importación escritorio. No tiene dependencia de UI ni de Clipboard.
///
/// Se mantiene pura para que la lógica frágil de importación (múltiples variantes de
/// nombres de columna y de filas de Título) sea testeable de forma aislada.
///
/// Tolera variantes de nombre de columna
/// ("Ítem", "N°", "DESCRIPCIÓN", "Unid.", "UNIDAD", "UD", "Cant.", "CANTIDAD", "CANT", "QTY" …)
/// y filas de Título con código tipo "2" o "2.0",
/// con jerarquía derivada por convención del código (no por nivel explícito).
/// </summary>
public static class ItemizadoImportParser
{
    public static int FindHeaderRow(List<List<string>> rows, string kind)
        => FindHeaderRowRange(rows, kind).HeaderRow;

    public static (int HeaderRow, int AdditionalHeaderRow) FindHeaderRowRange(List<List<string>> rows, string kind)
    {
        // Only the first 40 rows are scanned; a header below that is never found and the result is
        // (-1, -1).
        for (var i = 0; i < Math.Min(rows.Count, 40); i++)
        {
            var row = rows[i];
            if (kind == "itemizado")
            {
                var hasDesc = FindColumn(row, "DESCRIPCION","DESCRIPCIÓN","DETALLE","NOMBRE","DESCRIPTION","NOMBREY") >= 0;
                var itemIdx = FindColumn(row, "ITEM","ÍTEM","PARTIDA","NITEM","NUMEROITEM","N","N.","N°","Nº","ORD","ORDEN","NUM","NUMERO","NUMITEM","NRO","NRO.","#","COD","CODIGO","CODIGOÍTEM","ITEMPARTIDA","NPARTIDA","NUMEROPARTIDA");
                if (hasDesc)
                {
                    // Unit and quantity must both appear on this row; if either is missing, the
                    // next row is checked as a second header row.
                    var hasStrictUnitQty = FindColumn(row, "UNIDAD","UD","UN","UND","UNID","UNIDADES") >= 0 && FindColumn(row, "CANTIDAD","CANT","QTY","CANTIDADITEM","CANTIDADES","NUEVASCANTIDADES") >= 0;
                    if (!hasStrictUnitQty)
                    {
                        var secondRowIndex = i + 1;
                        if (secondRowIndex < rows.Count)
                        {
                            var secondRow = rows[secondRowIndex];
                            var hasUnitOnSecondRow = FindColumn(secondRow, "UNIDAD","UD","UN","UND","UNID","UNIDADES") >= 0;
                            var hasQtyOnSecondRow = FindColumn(secondRow, "CANTIDAD","CANT","QTY","CANTIDADITEM","CANTIDADES","NUEVASCANTIDADES") >= 0;
                            // One of unit or quantity on the next row is enough to treat the
                            // header as two rows; that row's index is returned as the additional
                            // header.
                            if (hasUnitOnSecondRow || hasQtyOnSecondRow)
                                return (i, secondRowIndex);
                        }
                    }

                    // Inside this branch hasDesc is always true, so any row with a description
                    // column is accepted even with no item column.
                    if (itemIdx >= 0 || hasDesc)
                        return (i, -1);
                }
            }
            else
            {
                var hasDesc = FindColumn(row, "DESCRIPCION","DESCRIPCIÓN","DETALLE","NOMBRE","MATERIAL") >= 0;
                var hasCode = FindColumn(row, "CODIGO","CÓDIGO","COD","CODE") >= 0;
                // A description alone is not enough here; the row also needs a code, price or
                // value column.
                if (hasDesc && (hasCode || FindColumn(row, "PRECIO","MATUF","VALOR") >= 0)) return (i, -1);
            }
        }
        return (-1, -1);
    }

    /// <summary>
    /// Busca la primera columna cuyo encabezado normalizado coincide con alguno de los
    /// alias (sin tildes, mayúsculas ni espacios). Devuelve -1 si no encuentra ninguno.
    /// Normaliza exacto y también alias compuestos tipo NItem/NumeroItem/PartidaDescripcion.
    /// </summary>
    public static int FindColumn(List<string> headers, List<string> extraHeaders, params string[] names)
    {
        var primary = FindColumn(headers, names);
        if (primary >= 0) return primary;
        if (extraHeaders != null && extraHeaders.Count > 0)
            return FindColumn(extraHeaders, names);
        return -1;
    }

    public static int FindColumn(List<string> headers, params string[] names)
    {
        if (headers is null || headers.Count == 0) return -1;
        // Aliases are normalized with the same HeaderKey, so accent, case and spacing differences
        // cancel out. Aliases that normalize to empty, such as "#", are dropped.
        var normalized = names.Select(HeaderKey).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < headers.Count; i++)
        {
            var key = HeaderKey(headers[i]);
            if (!string.IsNullOrWhiteSpace(key) && normalized.Contains(key))
                return i;
        }

        // The compound-alias pass runs only after an exact pass over every header fails, so an
        // exact match further right wins over a compound one further left.
        for (var i = 0; i < headers.Count; i++)
        {
            var key = HeaderKey(headers[i]);
            if (!string.IsNullOrWhiteSpace(key) && CompoundHeaderAliases.TryGetValue(key, out var alias) && normalized.Contains(alias))
                return i;
        }

        // "#" normalizes to empty and "N°" to "N", so these symbols are matched on raw text. That
        // happens only when "ITEM" is among the requested names.
        if (normalized.Contains("ITEM"))
        {
            for (var i = 0; i < headers.Count; i++)
            {
                var raw = (headers[i] ?? "").Trim();
                if (raw is "#" or "N°" or "Nº" or "N.°")
                    return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Normaliza un encabezado para comparar alias con tolerancia: mayúsculas,
    /// sin acentos y solo letras/dígitos. Así "Ítem" == "ITEM", "N°" == "N".
    /// </summary>
    public static string HeaderKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var formD = value.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in formD)
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            // FormD splits "Í" into "I" plus a combining mark, and the mark is dropped.
            // Punctuation and spaces are dropped too, so "Unid." gives "UNID" and "N°" gives "N".
            if (cat != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Primera fila despues de los encabezados con contenido real en las columnas clave
    /// (Item o Descripcion). Saltea filas vacías y encabezados repetidos.
    /// </summary>
    public static int FindDataStartRow(List<List<string>> table, int headerRow, int cItem, int cDesc)
    {
        for (var i = headerRow + 1; i < table.Count; i++)
        {
            var row = table[i];
            var code = GetCell(row, cItem).Trim();
            var desc = GetCell(row, cDesc).Trim();
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(desc)) continue;

            var descKey = HeaderKey(desc);
            // These are repeated header rows inside the data and are skipped like blank rows.
            if (descKey == "DESCRIPCION" || descKey == "DETALLE" || descKey == "NOMBRE" || descKey == "PARTIDADESCRIPCION") continue;

            return i;
        }
        // If no row has content, this still returns a row right after the header, which may be
        // past the end of the table.
        return headerRow + 1;
    }

    /// <summary>
    /// Defaults para Unidad/Cant cuando el archivo no trae esos encabezados: se toman
    /// las columnas siguientes a Descripción si tienen datos.
    /// </summary>
    public static (int Unidad, int Cant) InferOptionalColumns(List<List<string>> table, int dataStartRow, int cItem, int cDesc, int cUnidad, int cCant)
    {
        if (cUnidad < 0)
        {
            // With cDesc = 3, unit is guessed at column 4. With no unit found, quantity is guessed
            // at column 5.
            var guess = cDesc + 1;
            if (guess != cItem && guess != cCant && ColumnHasData(table, dataStartRow, guess))
                cUnidad = guess;
        }
        if (cCant < 0)
        {
            var guess = cUnidad >= 0 ? cUnidad + 1 : cDesc + 2;
            if (guess != cItem && guess != cDesc && ColumnHasData(table, dataStartRow, guess))
                cCant = guess;
        }
        return (cUnidad, cCant);
    }

    private static bool ColumnHasData(List<List<string>> table, int dataStartRow, int column)
    {
        if (column < 0) return false;
        // Only up to 20 rows from the data start are sampled.
        for (var i = dataStartRow; i < Math.Min(table.Count, dataStartRow + 20); i++)
            if (!string.IsNullOrWhiteSpace(GetCell(table[i], column))) return true;
        return false;
    }

    public static string GetCell(List<string> row, int column)
    {
        // A null row, negative index or short row reads as an empty cell, never an exception.
        if (row is null || column < 0 || column >= row.Count) return "";
        return row[column] ?? "";
    }

    /// <summary>
    /// Alias extra de encabezados para importar sin asumir un Excel maestro fijo.
    /// Incluye variantes por dominio para planillas exportadas distinto entre proyectos.
    /// </summary>
    private static readonly Dictionary<string, string> CompoundHeaderAliases = new(StringComparer.Ordinal)
    {
        ["NITEM"] = "ITEM",
        ["NUMEROITEM"] = "ITEM",
        ["NUMITEM"] = "ITEM",
        ["NRO"] = "ITEM",
        ["NUM"] = "ITEM",
        ["NUMERO"] = "ITEM",
        ["ORD"] = "ITEM",
        ["ORDEN"] = "ITEM",
        ["NPARTIDA"] = "ITEM",
        ["ITEMPARTIDA"] = "ITEM",
        ["PARTIDADESCRIPCION"] = "DESCRIPCION",
        ["CANTIDADITEM"] = "CANTIDAD",
        ["MATUF"] = "PRECIO",
        ["VALORUF"] = "PRECIO",
        ["UNID"] = "UNIDAD",
        ["UNIDADES"] = "UNIDAD",
        ["CANTIDADES"] = "CANTIDAD",
        ["NUEVASCANTIDADES"] = "CANTIDAD",
    };

    /// <summary>
    /// Detecta filas de Título/PO. Acepta:
    ///   "1", "1.0" (sufijo numérico), romanos I-XII o el marcador "*".
    /// </summary>
    public static bool IsImportedTitleCode(string itemCode)
    {
        if (string.IsNullOrWhiteSpace(itemCode)) return false;
        var code = itemCode.Trim().Replace(",", ".");
        if (code == "*") return true;
        var trimmedTrailingDot = code.TrimEnd('.');
        // The trailing dot is trimmed first, so "2." and "2,0" count as titles. "2.1" does not.
        if (Regex.IsMatch(trimmedTrailingDot, @"^\d+(\.0)?$")) return true;
        if (Regex.IsMatch(trimmedTrailingDot, @"^(I|II|III|IV|V|VI|VII|VIII|IX|X|XI|XII)$", RegexOptions.IgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Normaliza un código de título a formato canónico: "1" → "1.0", "1.0" → "1.0";
    /// cualquier otro código (romanos, "*", vacío) → "&lt;fallback&gt;.0".
    /// </summary>
    public static string BuildImportedTitleId(string itemCode, int fallback)
    {
        var code = (itemCode ?? "").Trim().Replace(",", ".");
        if (string.IsNullOrWhiteSpace(code)) return $"{fallback}.0";
        var trimmedTrailingDot = code.TrimEnd('.');
        // "02" becomes "2.0" because int parsing drops leading zeros.
        if (int.TryParse(trimmedTrailingDot, out var n)) return $"{n}.0";
        // "1.0" fails int parsing and is kept as written. Roman numerals and "*" fall through to
        // the fallback.
        if (Regex.IsMatch(trimmedTrailingDot, @"^\d+\.0$")) return trimmedTrailingDot;
        return $"{fallback}.0";
    }

    /// <summary>
    /// Indica si la fila de título en currentIndex tendrá sub-ítems propios: alguna
    /// fila siguiente, antes del próximo título de otro grupo, tiene código prefijado con "&lt;itemCode&gt;.".
    /// </summary>
    public static bool HasSubItemsInTable(
        IReadOnlyList<List<string>> table,
        int currentIndex,
        int cItem,
        int cDesc,
        string itemCode)
    {
        if (string.IsNullOrWhiteSpace(itemCode) || table is null) return false;
        var cleanParent = itemCode.Trim().Replace(",", ".").TrimEnd('.');
        // Only the first segment is compared, so title "2.0" looks for children starting with
        // "2.".
        var parentPrefix = cleanParent.Split('.')[0];
        // Roman or "*" titles have no numeric prefix and never report sub-items.
        if (!int.TryParse(parentPrefix, out _)) return false;

        for (var i = currentIndex + 1; i < table.Count; i++)
        {
            var row = table[i];
            var itemStr = GetCell(row, cItem).Trim().Replace(",", ".").TrimEnd('.');
            var desc = GetCell(row, cDesc).Trim();
            if (string.IsNullOrWhiteSpace(itemStr) && string.IsNullOrWhiteSpace(desc)) continue;

            // Saltear filas de encabezado repetidas antes de mirar el código.
            var descKey = HeaderKey(desc);
            if (descKey == "DESCRIPCION" || descKey == "DETALLE" || descKey == "NOMBRE" || descKey == "PARTIDADESCRIPCION")
                continue;

            // The title's own code and its "N.0" or "N" forms are not children. "2.1" under "2.0"
            // is a child.
            if (itemStr.StartsWith(parentPrefix + ".", StringComparison.Ordinal) && itemStr != cleanParent && itemStr != parentPrefix + ".0" && itemStr != parentPrefix)
                return true;
            if (IsImportedTitleCode(itemStr))
            {
                var prefix = itemStr.Split('.')[0];
                // A title with another prefix ends the group. A title with the same prefix does
                // not stop the search.
                if (prefix != parentPrefix) return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Parser defensivo de numéricos provenientes de planillas internacionales/chilenas:
    ///   "1.234,56" → 1234.56; "  1,5 " → 1.5; "(2,5)" → -2.5; "" → 0;
    ///   strings con fórmula ("=SUM(...)") → 0 (no se evalúan).
    /// Devuelve 0 ante cualquier valor ilegible.
    /// 
    /// Regla de sanitización de Cantidad:
    ///   - Si vacío, null, solo texto → retorna 0.00m
    ///   - Elimina separadores de miles
    ///   - Normaliza coma/punto decimal
    ///   - Caso típico: "0,5" → 0.5, "1,000.50" → 1000.50, "1.000,50" → 1000.50
    /// </summary>
    public static decimal ParseDecimal(string? value)
    {
        var raw = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        // Any '+', '*' or '/' anywhere is treated as a formula and gives 0.
        if (raw.StartsWith("=", StringComparison.Ordinal) || raw.Contains('+') || raw.Contains('*') || raw.Contains('/')) return 0;

        raw = raw.Replace("\u00A0", " ");
        // Parentheses make the value negative only when both are present, and only after all
        // non-numeric text is stripped.
        var isNegative = raw.Contains('(') && raw.Contains(')');
        raw = Regex.Replace(raw, @"[^0-9,\.\-]", "");
        if (string.IsNullOrWhiteSpace(raw) || raw == "-" || raw == "." || raw == ",") return 0;
        // A minus sign in any position makes the value negative, including a trailing one as in
        // "5-".
        if (raw.Count(ch => ch == '-') > 0) { isNegative = true; raw = raw.Replace("-", ""); }

        var lastComma = raw.LastIndexOf(',');
        var lastDot = raw.LastIndexOf('.');
        string normalized;
        if (lastComma >= 0 && lastDot >= 0)
        {
            // When both separators appear, the later one is the decimal mark. "1.234,56" gives
            // 1234.56 and "1,000.50" gives 1000.50.
            normalized = lastComma > lastDot
                ? raw.Replace(".", "").Replace(",", ".")
                : raw.Replace(",", "");
        }
        else if (lastComma >= 0)
        {
            normalized = NormalizeSingleSeparator(raw, ',');
        }
        else if (lastDot >= 0)
        {
            normalized = NormalizeSingleSeparator(raw, '.');
        }
        else
        {
            normalized = raw;
        }

        if (isNegative && !normalized.StartsWith("-", StringComparison.Ordinal))
            normalized = "-" + normalized;
        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        // This fallback parses the untouched input with the machine culture, so its result depends
        // on that culture.
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
            return parsed;
        return 0;
    }

    private static string NormalizeSingleSeparator(string text, char separator)
    {
        var count = text.Count(ch => ch == separator);
        var stripped = separator == ',' ? text.Replace(".", "") : text.Replace(",", "");
        // A repeated separator can only be thousands. "1.234.567" gives 1234567.
        if (count > 1) return stripped.Replace(separator.ToString(), "");

        // The other separator was already removed, so only the given separator remains to locate.
        var lastIndex = stripped.LastIndexOf(separator);
        if (lastIndex < 0) return stripped;
        var digitsAfter = stripped.Length - lastIndex - 1;

        // "1.234" (3 dígitos, sin cero inicial) → separador de miles, no decimal
        // "0,500" → decimal real aunque tenga más de 2 dígitos
        var isThousands = digitsAfter == 3 && !stripped.StartsWith("0" + separator);
        if (isThousands)
            return stripped.Replace(separator.ToString(), "");

        // A single comma with other than 3 following digits is decimal. "1,5" gives 1.5, while
        // "1,500" gives 1500.
        if (separator == ',')
            return stripped.Replace(",", ".");

        return stripped;
    }
}
