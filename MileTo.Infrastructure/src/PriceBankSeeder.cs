/*
 * Builds lists of PriceBankEntry from price-list files and writes a template with two example rows
 * in the same column order. The files can be the CSV embedded in the assembly, a CSV on disk, or
 * the first sheet of a workbook. Each reader takes the first row as headers and normalizes them
 * with NormalizeHeader. It then turns each later row into strings and passes both arrays to
 * MapRow, which finds each field under several accepted header spellings and drops rows without a
 * code. MapRow also merges the MO, percentage and mode columns into one labour-cost mode, and
 * ParseDecimal reads prices written with either a comma or a dot as the decimal mark.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace MileTo.Infrastructure;

/// <summary>Carga inicial y manual de materiales y mano de obra directa desde archivos CSV/Excel embebidos.</summary>
public static class PriceBankSeeder
{
    /// <summary>Instrucciones amigables para el usuario sobre el formato de importación.</summary>
    public static string ImportFormatHelpMessage => "Formato Tormetor (fila 1, en este orden):\n" +
                                                    "Código | Descripción | UN | Precio CLP | Familia | MO | M.O. por % | Porcentaje M.O. | Rendimiento\n\n" +
                                                    "Descargue la plantilla desde Banco de precios, copie sus precios ahí e importe de nuevo.\n" +
                                                    "Los precios van en pesos chilenos (CLP). Rendimiento (u/D-H) es opcional;\n" +
                                                    "déjelo vacío si no usa el modo M.O. por rendimiento.\n" +
                                                    "Para materiales sin M.O. propia use M.O. por % (Sí) + Porcentaje M.O. (2,5 = 2,5%):\n" +
                                                    "la M.O. resultante es Precio × % × Índice FA del proyecto (0 = sin calibrar: se usa factor 1 y el índice se deriva en Costo → Familias).";

    /// <summary>Cabeceras que espera el archivo de plantilla de banco.</summary>
    public static readonly string[] ImportTemplateHeaders =
        ["Código", "Descripción", "UN", "Precio CLP", "Familia", "MO", "M.O. por %", "Porcentaje M.O.", "Rendimiento"];

    /// <summary>Genera un archivo de plantilla (.xlsx o .csv) con encabezados y ejemplos de uso completos.</summary>
    public static void WriteImportTemplate(string path)
    {
        // A null, empty or blank path throws before any file is touched, and the extension is
        // compared in lower case, so "Plantilla.XLSX" still gets the workbook form.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".xlsx" || ext == ".xls")
        {
            WriteImportTemplateExcel(path);
            return;
        }
        // Any other extension, or none at all, gets the semicolon CSV form.
        WriteImportTemplateCsv(path);
    }

    private static void WriteImportTemplateExcel(string path)
    {
        using var wb = new XLWorkbook();
        IXLWorksheet ws = wb.AddWorksheet("Lista de precios");
        for (int i = 0; i < ImportTemplateHeaders.Length; i++)
            ws.Cell(1, i + 1).Value = ImportTemplateHeaders[i];
        // Both example rows fill MO and leave the two percentage columns empty. On import, MapRow
        // therefore gives them the "Factor" mode with MoFactorBase 350 and 120, and the decimal
        // values are stored as numbers, not text.
        ws.Cell(2, 1).Value = "H07Z1-K";
        ws.Cell(2, 2).Value = "Cable Cu libre de halógenos 1×2,5 mm²";
        ws.Cell(2, 3).Value = "ml";
        ws.Cell(2, 4).Value = 1250m;
        ws.Cell(2, 5).Value = "Conductores";
        ws.Cell(2, 6).Value = 350m;
        ws.Cell(2, 7).Value = "";
        ws.Cell(2, 8).Value = "";
        ws.Cell(2, 9).Value = 100m;
        ws.Cell(3, 1).Value = "TPRPE20";
        ws.Cell(3, 2).Value = "Tubería PVC rígido 20 mm";
        ws.Cell(3, 3).Value = "ml";
        ws.Cell(3, 4).Value = 890m;
        ws.Cell(3, 5).Value = "Canalización";
        ws.Cell(3, 6).Value = 120m;
        ws.Cell(3, 7).Value = "";
        ws.Cell(3, 8).Value = "";
        ws.Cell(3, 9).Value = 40m;
        ws.Row(1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        // File.Create replaces any file already at the path.
        using var fs = File.Create(path);
        wb.SaveAs(fs);
    }

    private static void WriteImportTemplateCsv(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(';', ImportTemplateHeaders));
        // The three empty fields keep the percentage columns in place, so the rendimiento value
        // stays in the ninth column under its header.
        sb.AppendLine("H07Z1-K;Cable Cu libre de halógenos 1×2,5 mm²;ml;1250;Conductores;350;;;100");
        sb.AppendLine("TPRPE20;Tubería PVC rígido 20 mm;ml;890;Canalización;120;;;40");
        // UTF8Encoding(true) writes a byte order mark ahead of the text, and reading the file with
        // UTF-8 strips it again on import.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// FindSeedFile tries these names in this order, so a workbook wins over a CSV in the same
    /// folder.
    /// </summary>
    private static readonly string[] SeedFileNames = ["banco_inicial.xlsx", "banco_inicial.csv"];
    private const string EmbeddedResourceName = "MileTo.PriceBank.banco_inicial.csv";

    /// <summary>
    /// Lee el banco de precios semilla embebido como recurso del ensamblado,
    /// sin requerir rutas de disco físicas.
    /// </summary>
    public static IReadOnlyList<PriceBankEntry> GetEmbeddedEntries()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream(EmbeddedResourceName);
        // A resource missing from the assembly gives an empty list, not an exception.
        if (stream is null)
            return Array.Empty<PriceBankEntry>();

        using var reader = new StreamReader(stream, Encoding.UTF8);
        string content = reader.ReadToEnd();
        // Splitting on all three line-break styles and dropping empty pieces skips blank lines;
        // content with only a header row yields nothing.
        string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
            return Array.Empty<PriceBankEntry>();

        char separator = DetectSeparator(lines[0]);
        string[] headers = lines[0].Split(separator).Select(NormalizeHeader).ToArray();

        var list = new List<PriceBankEntry>(lines.Length - 1);
        for (int i = 1; i < lines.Length; i++)
        {
            // Each row is trimmed before splitting, so spaces at the ends of the line never reach
            // the first or last field.
            string[] cols = SplitCsvLine(lines[i].Trim(), separator);
            PriceBankEntry? entry = MapRow(headers, cols);
            if (entry is not null) list.Add(entry);
        }
        return list;
    }

    /// <summary>Busca un archivo semilla (.xlsx o .csv) en el directorio indicado.</summary>
    public static string? FindSeedFile(string baseDirectory)
    {
        foreach (string name in SeedFileNames)
        {
            string candidate = Path.Combine(baseDirectory, name);
            // File.Exists returns false for a missing directory too, so a bad folder just gives
            // null.
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Analiza un archivo representando materiales (CSV o Excel).</summary>
    public static IReadOnlyList<PriceBankEntry> ParseFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension alone picks the parser, so anything other than .xlsx or .xls, such as
        // .txt, is read as CSV.
        return ext is ".xlsx" or ".xls"
            ? ParseExcel(path)
            : ParseCsv(path);
    }

    /// <summary>Analiza una lista de materiales contenida en formato CSV delimitado por puntos y coma o comas.</summary>
    public static IReadOnlyList<PriceBankEntry> ParseCsv(string path)
    {
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length < 2) return Array.Empty<PriceBankEntry>();

        char separator = DetectSeparator(lines[0]);
        string[] headers = lines[0].Split(separator).Select(NormalizeHeader).ToArray();

        var list = new List<PriceBankEntry>(lines.Length - 1);
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Blank lines are skipped here, so the list can end up shorter than the capacity
            // reserved above.
            if (string.IsNullOrEmpty(line)) continue;

            string[] cols = SplitCsvLine(line, separator);
            PriceBankEntry? entry = MapRow(headers, cols);
            if (entry is not null) list.Add(entry);
        }
        return list;
    }

    /// <summary>Analiza hoja de cálculo Excel (.xlsx) auto-detectando cabeceras y celdas.</summary>
    public static IReadOnlyList<PriceBankEntry> ParseExcel(string path)
    {
        using var wb = new XLWorkbook(path);
        IXLWorksheet ws = wb.Worksheets.First();
        // RangeUsed gives null for an empty sheet and RowsUsed skips blank rows, so the header is
        // the first non-blank row wherever it sits.
        var rows = ws.RangeUsed()?.RowsUsed().ToList();
        if (rows is null || rows.Count < 2) return Array.Empty<PriceBankEntry>();

        string[] headers = rows[0].Cells().Select(c => NormalizeHeader(c.GetString())).ToArray();
        var list = new List<PriceBankEntry>(rows.Count - 1);

        for (int i = 1; i < rows.Count; i++)
        {
            // Cells are read from column 1 up to the header count, so each row array lines up with
            // the headers by index and cells right of the last header are ignored.
            string[] cols = rows[i].Cells(1, headers.Length).Select(c => c.GetString()).ToArray();
            PriceBankEntry? entry = MapRow(headers, cols);
            if (entry is not null) list.Add(entry);
        }
        return list;
    }

    private static PriceBankEntry? MapRow(string[] headers, string[] cols)
    {
        // Spellings are tried in order, and the first one present as a header wins even when its
        // cell is empty, giving "" without trying later spellings. Duplicate headers resolve to
        // the leftmost one. Null comes back only when no spelling is a header or the row is too
        // short to reach it.
        string? Get(params string[] candidates)
        {
            foreach (var name in candidates)
            {
                int idx = Array.IndexOf(headers, name);
                if (idx >= 0 && idx < cols.Length) return cols[idx].Trim();
            }
            return null;
        }

        string? codigoRaw = Get("codigo", "code", "cod");
        // Rows without a code are dropped, and the code is upper-cased, so "h07z1-k" and "H07Z1-K"
        // give the same Codigo.
        if (string.IsNullOrWhiteSpace(codigoRaw)) return null;

        // The currency is fixed to CLP whatever the price column was called, and a missing or
        // unreadable date becomes today.
        var entry = new PriceBankEntry
        {
            Codigo = codigoRaw.ToUpperInvariant(),
            Descripcion = Get("descripcion", "description", "nombre", "material", "item") ?? "",
            Unidad = Get("unidad", "unit", "um", "ud", "un") ?? "",
            Categoria = Get("familia", "categoria", "category", "rubro", "tipo") ?? "",
            MatClp = ParseDecimal(Get("precioclp", "preciomaterial", "preciomat", "precio", "mat", "matclp", "matuf", "costomat")),
            MoClp = ParseDecimal(Get("mo", "moclp", "manoobra", "manodeobra", "mouf", "costomo")),
            RendimientoDh = ParseDecimal(Get("rendimiento", "rend", "renddh", "rendimientoudh", "udiapordh", "udiadh")),
            DiaXPareja = ParseDecimal(Get("diapareja", "diaxpareja", "diasxpareja", "pareja")),
            MonedaPrecio = "CLP",
            Proveedor = Get("proveedor", "supplier", "vendor") ?? "",
            Marca = Get("marca", "brand") ?? "",
            FechaPrecio = ParseDate(Get("fecha", "fechaprecio")) ?? DateTime.Today,
            OrigenPrecio = "Banco inicial",
            ProyectoOrigen = "",
            ActualizadoEn = DateTime.Now
        };
        // A positive percentage switches to percentage mode and is kept as written, so "2,5" is
        // stored as 2.5. Zero or a negative value leaves the mode unset.
        string? moPctCol = Get("porcentajemo", "porcentajematerial", "porcentmo", "pctmo", "mopct");
        if (!string.IsNullOrWhiteSpace(moPctCol))
        {
            decimal pct = ParseDecimal(moPctCol);
            if (pct > 0m)
            {
                entry.MoPorcentajeMaterial = pct;
                entry.MoFormulaTipo = "Porcentaje";
            }
        }

        // A filled mode column overrides the percentage column: "Sí" gives Porcentaje, "factor"
        // gives Factor, and anything else, such as "No", gives DIRECTO_OFF. A percentage read
        // above stays in MoPorcentajeMaterial in each case.
        string? moPor = Get("mopor", "moporcentaje", "moporcent", "formulamo", "modomo");
        if (!string.IsNullOrWhiteSpace(moPor))
        {
            bool isTruthy = IsTruthy(moPor);
            entry.MoFormulaTipo = isTruthy
                ? "Porcentaje"
                : (NormalizeHeader(moPor) == "factor" ? "Factor" : "DIRECTO_OFF");
        }

        // The final pass settles mode and base. A template row with MO 350 and empty mode cells
        // ends as Factor with base 350. Porcentaje keeps base 0. DIRECTO_OFF, or an MO of 0,
        // leaves an empty mode, so DIRECTO_OFF never leaves this method.
        if (string.Equals(entry.MoFormulaTipo, "Porcentaje", StringComparison.OrdinalIgnoreCase))
        {
            entry.MoFactorBase = 0m;
        }
        else if (entry.MoFormulaTipo != "DIRECTO_OFF" && entry.MoClp > 0m)
        {
            entry.MoFormulaTipo = "Factor";
            entry.MoFactorBase = entry.MoClp;
        }
        else
        {
            entry.MoFormulaTipo = "";
            entry.MoFactorBase = 0m;
        }
        return entry;
    }

    private static bool IsTruthy(string value)
    {
        // The value is normalized like a header, so "Sí", "SI" and " si " all become "si";
        // anything not listed, including "no" or "", is false.
        string normalized = NormalizeHeader(value);
        return normalized switch
        {
            "si" or "true" or "porcentaje" or "activo" or "1" or "s" or "x" => true,
            _ => false
        };
    }

    private static char DetectSeparator(string header)
    {
        int semicolons = header.Count(c => c == ';');
        int commas = header.Count(c => c == ',');
        // Only the header row is counted; a tie, including a header with no separators at all,
        // picks the semicolon.
        return semicolons >= commas ? ';' : ',';
    }

    private static string[] SplitCsvLine(string line, char sep)
    {
        var fields = new List<string>();
        bool inQuotes = false;
        var current = new StringBuilder();
        foreach (char c in line)
        {
            // Each double quote flips the quoted state and is dropped, so "\"1;5\";x" splits into
            // "1;5" and "x".
            if (c == '"') { inQuotes = !inQuotes; continue; }
            if (c == sep && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // The last field is added after the loop, so "a;b;" gives three fields with an empty last
        // one, and an empty line gives one empty field.
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    /// <summary>Normalizador de cabeceras para ignorar mayúsculas, tildes, espacios y signos.</summary>
    private static string NormalizeHeader(string raw)
    {
        // Blank input becomes "", which matches none of MapRow's spellings.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        string lowered = raw.Trim().ToLowerInvariant();
        foreach (char c in lowered)
        {
            char mapped = c switch
            {
                'á' or 'à' => 'a', 'é' or 'è' => 'e', 'í' or 'ì' => 'i',
                'ó' or 'ò' => 'o', 'ú' or 'ù' => 'u', 'ñ' => 'n',
                _ => c
            };
            // Only letters and digits survive, so "Precio CLP" becomes "precioclp" and "M.O. por
            // %" becomes "mopor"; accented letters outside the map, such as ü, are letters and
            // pass through unchanged.
            if (char.IsLetterOrDigit(mapped)) sb.Append(mapped);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empty, blank or unparseable input gives 0, so a bad price is read as free rather than
    /// rejected. A comma after the last dot is taken as the decimal mark and dots are dropped as
    /// thousands marks, so "2,5" gives 2.5 and "1.250,50" gives 1250.50. Dot-grouped whole
    /// numbers such as "1.250" give 1250. When a dot comes last, commas are dropped as thousands
    /// marks, so "1,250.50" gives 1250.50.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        string cleaned = value.Replace("$", "").Replace(" ", "").Trim();
        if (cleaned.LastIndexOf(',') > cleaned.LastIndexOf('.'))
        {
            cleaned = cleaned.Replace(".", "").Replace(',', '.');
        }
        else if (!cleaned.Contains(',') && Regex.IsMatch(cleaned, @"^[1-9]\d{0,2}(\.\d{3})+$"))
        {
            // The pattern needs a leading 1–9 and full groups of three digits, so "1.250.000"
            // gives 1250000. Values such as "1.25" or "0.500" fail it and keep the dot as the
            // decimal mark in the last branch.
            cleaned = cleaned.Replace(".", "");
        }
        else
        {
            // This branch also runs when there is no comma at all.
            cleaned = cleaned.Replace(",", "");
        }
        // NumberStyles.Any with the invariant culture reads a dot as the decimal mark and accepts
        // a leading sign; whatever still fails to parse gives 0.
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result) ? result : 0m;
    }

    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Under the invariant culture, numeric dates are read month first. A value that fails to
        // parse gives null, and MapRow then uses today.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : null;
    }
}
