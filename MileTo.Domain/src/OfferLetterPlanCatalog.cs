/*
 * Builds the list of technical drawings and specifications cited in an offer letter and sorts them
 * into titled sections. Resolve keeps the plans already saved on the offer settings and falls back
 * to FromUploads only when that list is null or empty. FromUploads filters uploaded rows and
 * builds a description for each. Group then maps each row's discipline through SectionTitle and
 * orders the sections with Rank.
 */
namespace MileTo;

public static class OfferLetterPlanCatalog
{
    public static List<OfferPlanReferenceRow> Resolve(
        OfferPdfSettings? offer,
        IEnumerable<AntecedenteTecnicoRow>? uploaded)
    {
        var saved = offer?.Planos ?? new List<OfferPlanReferenceRow>();
        if (saved.Count > 0) return saved;
        return FromUploads(uploaded);
    }

    /// <summary>
    /// Keeps only rows that are current and whose type is blank, "Plano" or "Especificación"; rows
    /// whose description comes out blank are dropped, and a blank discipline becomes
    /// "Electricidad".
    /// </summary>
    public static List<OfferPlanReferenceRow> FromUploads(IEnumerable<AntecedenteTecnicoRow>? rows)
    {
        var list = new List<OfferPlanReferenceRow>();
        foreach (var r in rows ?? Enumerable.Empty<AntecedenteTecnicoRow>())
        {
            if (r is null || !r.EsVigente || !IsDrawing(r.Tipo)) continue;
            var desc = Describe(r);
            if (string.IsNullOrWhiteSpace(desc)) continue;
            list.Add(new OfferPlanReferenceRow
            {
                Codigo = (r.Codigo ?? "").Trim(),
                Revision = (r.Revision ?? "").Trim(),
                Descripcion = desc,
                Disciplina = string.IsNullOrWhiteSpace(r.Disciplina) ? "Electricidad" : r.Disciplina.Trim()
            });
        }
        return list;
    }

    /// <summary>
    /// Grouping ignores case; sections sort by Rank, then by title, so any title without a fixed
    /// rank (rank 10) goes after the five ranked ones in alphabetical order.
    /// </summary>
    public static IReadOnlyList<(string Title, List<OfferPlanReferenceRow> Items)> Group(
        IEnumerable<OfferPlanReferenceRow>? planos)
    {
        return (planos ?? Enumerable.Empty<OfferPlanReferenceRow>())
            .GroupBy(p => SectionTitle(p.Disciplina), StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.ToList()))
            .OrderBy(g => Rank(g.Key))
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a value holding both "lectric" and
    /// "corriente" is filed under electricity; unmatched text becomes "ANTECEDENTES " plus the
    /// uppercased discipline.
    /// </summary>
    public static string SectionTitle(string? disciplina)
    {
        var key = (disciplina ?? "").Trim();
        if (key.Length == 0) return "ANTECEDENTES";
        if (Has(key, "lectric") || key.Equals("ELE", StringComparison.OrdinalIgnoreCase))
            return "ANTECEDENTES ELECTRICIDAD";
        if (Has(key, "ebil") || Has(key, "ccdd") || Has(key, "corriente") || key.Equals("CD", StringComparison.OrdinalIgnoreCase))
            return "ANTECEDENTES CORRIENTES DEBILES";
        if (Has(key, "eleco") || Has(key, "telecom") || key.Equals("TEL", StringComparison.OrdinalIgnoreCase))
            return "ANTECEDENTES TELECOMUNICACIONES";
        if (Has(key, "arquit")) return "ANTECEDENTES ARQUITECTURA";
        if (Has(key, "espec")) return "ANTECEDENTES ESPECIFICACIONES TECNICAS";
        return "ANTECEDENTES " + key.ToUpperInvariant();
    }

    private static bool IsDrawing(string? tipo)
    {
        var value = (tipo ?? "").Trim();
        return value.Length == 0
               || value.Equals("Plano", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Especificación", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Code "E-01" with description "Planta" gives "E-01 Planta"; if the description already
    /// contains the code, it is used alone; if both are empty, the file name is used.
    /// </summary>
    private static string Describe(AntecedenteTecnicoRow row)
    {
        var desc = (row.Descripcion ?? "").Trim();
        var code = (row.Codigo ?? "").Trim();
        if (desc.Length == 0 && code.Length == 0) return FileStem(row.RutaArchivo);
        if (code.Length == 0 || desc.Contains(code, StringComparison.OrdinalIgnoreCase)) return desc.Length > 0 ? desc : code;
        return (code + " " + desc).Trim();
    }

    /// <summary>
    /// "C:\docs\plano.v2.pdf" gives "plano.v2"; a name whose only dot comes first, such as ".pdf",
    /// is kept whole.
    /// </summary>
    private static string FileStem(string? path)
    {
        var p = (path ?? "").Trim().TrimEnd('\\', '/');
        var slash = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
        if (slash >= 0) p = p[(slash + 1)..];
        var dot = p.LastIndexOf('.');
        return dot > 0 ? p[..dot] : p;
    }

    private static bool Has(string value, string fragment) =>
        value.Contains(fragment, StringComparison.OrdinalIgnoreCase);

    private static int Rank(string title) => title switch
    {
        "ANTECEDENTES ELECTRICIDAD" => 0,
        "ANTECEDENTES CORRIENTES DEBILES" => 1,
        "ANTECEDENTES TELECOMUNICACIONES" => 2,
        "ANTECEDENTES ESPECIFICACIONES TECNICAS" => 3,
        "ANTECEDENTES ARQUITECTURA" => 4,
        _ => 10
    };
}
