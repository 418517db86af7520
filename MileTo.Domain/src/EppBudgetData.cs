/*
 * Builds and keeps up to date a personal protective equipment budget in CLP, split into
 * direct-labour, indirect-labour and optional sections, and publishes its totals into the
 * operating-expense category "3.5". SyncEppAndGoFromMo drives the flow: ReadMoDrivers derives
 * project months and headcounts from the labour data, then either CreateSeed builds fresh sections
 * or ApplyMoDotacion updates an existing budget. Both paths end in SyncQuantitiesFromDotacion,
 * which overwrites every item quantity. PushToGoCategory then turns the three section totals into
 * three lump-sum rows and writes them into the category.
 */
using System.Linq;

namespace MileTo;

/// <summary>
/// Presupuesto EPP independiente. No mezclar con ItemRow de materiales
/// (Id hashable 'X-YY-NNN'; EPP usa conceptos funcionales sin catálogo obligatorio).
/// </summary>
public sealed class EppBudgetData
{
    /// <summary>
    /// Replacement cycle in months for direct-labour items; it is the divisor in
    /// ComputeCantidadDirecta, so a value of 0 or less makes every direct quantity 0.
    /// </summary>
    public int MesesDirecta { get; set; } = 3;
    /// <summary>
    /// Replacement cycle in months for indirect-labour items; a value of 0 or less falls back to 6
    /// in ComputeCantidadIndirecta.
    /// </summary>
    public int MesesIndirecta { get; set; } = 6;
    public bool OpcionalesIncluidos { get; set; } = true;
    /// <summary>Meses de proyecto desde Driver Operacional.</summary>
    public int MesesObra { get; set; }
    /// <summary>Dotación MO directa para cantidades EPP.</summary>
    public int DotacionDirecta { get; set; }
    /// <summary>Dotación MO indirecta para cantidades EPP.</summary>
    public int DotacionIndirecta { get; set; }
    /// <summary>
    /// SyncEppAndGoFromMo replaces a budget with a fresh seed when all three lists are empty, so
    /// rows added by users are kept only while at least one section exists.
    /// </summary>
    public bool HasContent => MoDirecta.Count > 0 || MoIndirecta.Count > 0 || AccesoriosOpcionales.Count > 0;

    public List<EppSeccionRow> MoDirecta { get; set; } = new();
    public List<EppSeccionRow> MoIndirecta { get; set; } = new();
    public List<EppSeccionRow> AccesoriosOpcionales { get; set; } = new();

    /// <summary>
    /// Unlike CreateSeed, this returns empty sections.
    /// </summary>
    public static EppBudgetData Default() => new();

    /// <summary>Tabla maestra inicial: CLP por unidad.</summary>
    public static IReadOnlyList<(string Concepto, decimal PrecioUnitarioClp, string CatalogoSku)> Catalog { get; } =
    [
        ("Zapatos de seguridad", 6900m, "EPP-ZAPAT-S"),
        ("Pantalones Jeans", 5050m, "EPP-PANT-J"),
        ("Polera", 2800m, "EPP-POL-B"),
        ("Chaquetilla o Geólogo", 4490m, "EPP-CHAL-G"),
        ("Casco Proseg Azul", 1180m, "EPP-CASCO-A"),
        ("Casco Blanco", 9200m, "EPP-CASCO-B"),
        ("Barbiquejo", 180m, "EPP-BARB"),
        ("Antiparras Claras", 1980m, "EPP-LENTE-C"),
        ("Protectores Auditivo (Tapón)", 170m, "EPP-TAPA-O"),
        ("Protectores Auditivo (Fono)", 3690m, "EPP-FONO"),
        ("Guantes Cabritilla", 990m, "EPP-GUANTE-C"),
        ("Mascarilla Desechable", 720m, "EPP-MASC-D"),
        ("Mascarilla \"Masprot P100\"", 4200m, "EPP-MASC-95"),
        ("Filtros P100", 1790m, "EPP-FILT-P"),
        ("Arnés", 7400m, "EPP-ARNES-4"),
        ("Cabos de Vida", 3500m, "EPP-CABO"),
        ("Cubrenuca", 590m, "EPP-NUCA"),
        ("Bloqueador Solar", 7590m, "EPP-SOLAR")
    ];

    /// <summary>
    /// Negative inputs are clamped to 0. Items are added with quantity 0 and then recomputed by
    /// SyncQuantitiesFromDotacion. Prices are written here as literals, so editing Catalog does not
    /// change seeded rows.
    /// </summary>
    public static EppBudgetData CreateSeed(int mesesObra = 0, int promedioDirecto = 0, int dotacionIndirecta = 0)
    {
        var epp = new EppBudgetData
        {
            MesesObra = Math.Max(0, mesesObra),
            MesesDirecta = 3,
            MesesIndirecta = 6,
            DotacionDirecta = Math.Max(0, promedioDirecto),
            DotacionIndirecta = Math.Max(0, dotacionIndirecta),
            OpcionalesIncluidos = true
        };

        epp.MoDirecta.Add(Seccion("I — Vestimenta", "3 meses",
            ("Zapatos de seguridad", 0m, 6900m),
            ("Pantalones Jeans", 0m, 5050m),
            ("Polera", 0m, 2800m),
            ("Chaquetilla o Geólogo", 0m, 4490m),
            ("Casco Proseg Azul", 0m, 1180m),
            ("Barbiquejo", 0m, 180m)));
        epp.MoDirecta.Add(Seccion("II — Accesorios", "3 meses",
            ("Antiparras Claras", 0m, 1980m),
            ("Protectores Auditivo (Tapón)", 0m, 170m),
            ("Guantes Cabritilla", 0m, 990m),
            ("Mascarilla Desechable", 0m, 720m)));

        epp.MoIndirecta.Add(Seccion("I — Vestimenta", "6 meses",
            ("Zapatos de seguridad", 0m, 6900m),
            ("Pantalones Jeans", 0m, 5050m),
            ("Polera", 0m, 2800m),
            ("Chaquetilla o Geólogo", 0m, 4490m),
            ("Casco Blanco", 0m, 9200m),
            ("Barbiquejo", 0m, 180m)));
        epp.MoIndirecta.Add(Seccion("II — Accesorios", "6 meses",
            ("Antiparras Claras", 0m, 1980m),
            ("Protectores Auditivo (Tapón)", 0m, 170m),
            ("Guantes Cabritilla", 0m, 990m),
            ("Mascarilla Desechable", 0m, 720m)));

        // Optional items get per-concept quantities from ComputeCantidadOpcional rather than one
        // shared quantity.
        epp.AccesoriosOpcionales.Add(Seccion("III — Elementos Basicos", "Costo Fijo",
            ("Protectores Auditivo (Fono)", 0m, 3690m),
            ("Cubrenuca", 0m, 590m),
            ("Mascarilla \"Masprot P100\"", 0m, 4200m),
            ("Filtros P100", 0m, 1790m),
            ("Arnés", 0m, 7400m),
            ("Cabos de Vida", 0m, 3500m),
            ("Bloqueador Solar", 0m, 7590m)));

        epp.SyncQuantitiesFromDotacion();
        return epp;
    }

    /// <summary>Cantidad directa = (meses obra / ciclo directa) × dotación promedio.</summary>
    public static decimal ComputeCantidadDirecta(int mesesObra, int cicloMeses, int promedioDirecto)
    {
        // The decimal cast avoids integer division, e.g. 10 months / 3 × 4 people = 13.33…, not
        // 12; e.g. 12 / 3 × 10 = 40.
        if (mesesObra <= 0 || cicloMeses <= 0 || promedioDirecto <= 0)
            return 0m;
        return (decimal)mesesObra / cicloMeses * promedioDirecto;
    }

    /// <summary>Cantidad indirecta = (meses obra / 6) × dotación indirecta.</summary>
    public static decimal ComputeCantidadIndirecta(int mesesObra, int cicloMeses, int dotacionIndirecta)
    {
        // Unlike the direct formula, a cycle of 0 or less does not return 0 but uses 6: (12, 0, 4)
        // gives 12 / 6 × 4 = 8.
        if (mesesObra <= 0 || dotacionIndirecta <= 0)
            return 0m;
        var ciclo = cicloMeses > 0 ? cicloMeses : 6;
        return (decimal)mesesObra / ciclo * dotacionIndirecta;
    }

    /// <summary>Cantidad sugerida ítem opcional según concepto del catálogo EPP.</summary>
    public static decimal ComputeCantidadOpcional(string? concepto, int mesesObra, int cicloDirecta, int cicloIndirecta, int promedioDirecto)
    {
        // Returns 0 only when both months and headcount are 0 or less, so rules that use only one
        // of them still give a value.
        if (mesesObra <= 0 && promedioDirecto <= 0)
            return 0m;

        var c = concepto ?? "";
        // The substring checks run in order and the first match wins; any concept that matches
        // none of them uses the direct formula.
        if (c.Contains("Cubrenuca", StringComparison.OrdinalIgnoreCase))
            return ComputeCantidadDirecta(mesesObra, cicloDirecta, promedioDirecto);
        // Sunscreen depends only on months, e.g. 12 months gives 6 regardless of headcount.
        if (c.Contains("Bloqueador", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Solar", StringComparison.OrdinalIgnoreCase))
            return mesesObra / 2m;
        // Harness and lifelines depend only on headcount, e.g. 10 people gives 20, even when
        // months are 0.
        if (c.Contains("Arnés", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Arnes", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Cabo", StringComparison.OrdinalIgnoreCase))
            return promedioDirecto * 2m;
        // Uses the direct headcount with the indirect cycle, e.g. 12 months, cycle 6 and 10 people
        // gives 20.
        if (c.Contains("Fono", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Masprot", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Filtro", StringComparison.OrdinalIgnoreCase))
            return ComputeCantidadIndirecta(mesesObra, cicloIndirecta, promedioDirecto);

        return ComputeCantidadDirecta(mesesObra, cicloDirecta, promedioDirecto);
    }

    /// <summary>
    /// Driver MO: duración de obra + promedios MO directo/indirecto.
    /// Fallback a cuotas mensuales y totales de dotación si no hay serie mensual.
    /// </summary>
    public readonly record struct EppMoDrivers(int MesesObra, int PromedioDirecto, int DotacionIndirecta);

    /// <summary>
    /// Months come from the project duration, or else from the longest monthly series. For the
    /// direct headcount, the monthly average is tried first and the summed Dotacion values are the
    /// fallback. For the indirect headcount the order is reversed: summed Dotacion first, monthly
    /// average as fallback.
    /// </summary>
    public static EppMoDrivers ReadMoDrivers(ProjectFileData? data)
    {
        if (data == null)
            return new EppMoDrivers(0, 0, 0);

        var meses = data.Proyecto?.MoDuracionMeses ?? 0;
        if (meses <= 0)
            meses = ReadMoMeses(data);

        var promedioDirecto = data.MoDirecta is { } xd
            ? RoundUpAverage(MonthlyTotals(xd.Select(r => (Math.Max(0, r.Dotacion), r.DotacionMensual)), meses))
            : 0;
        if (promedioDirecto <= 0)
            promedioDirecto = data.MoDirecta?.Sum(r => Math.Max(0, r.Dotacion)) ?? 0;

        var dotacionIndirecta = data.MoIndirecta?.Sum(r => Math.Max(0, r.Dotacion)) ?? 0;
        if (dotacionIndirecta <= 0)
            dotacionIndirecta = data.MoIndirecta is { } xi
                ? RoundUpAverage(MonthlyTotals(xi.Select(r => (Math.Max(0, r.Dotacion), r.DotacionMensual)), meses))
                : 0;

        return new EppMoDrivers(Math.Max(0, meses), Math.Max(0, promedioDirecto), Math.Max(0, dotacionIndirecta));
    }

    /// <summary>
    /// Sums each month across rows, counting negatives as 0 and missing months as 0. The first
    /// tuple element is ignored. For example, series [3,4] and [2] with 3 months give [5,4,0].
    /// Returns empty when there are no months, no rows, or no row has a monthly series.
    /// </summary>
    private static IReadOnlyList<int> MonthlyTotals(IEnumerable<(int Dotacion, List<int> DotacionMensual)>? rows, int meses)
    {
        var list = rows?.ToList() ?? [];
        if (meses <= 0 || list.Count == 0 || list.All(r => r.DotacionMensual is not { Count: > 0 }))
            return [];

        var totals = new int[meses];
        for (var i = 0; i < meses; i++)
        {
            var sum = 0;
            foreach (var (_, values) in list)
            {
                if (values != null && i < values.Count)
                    sum += Math.Max(0, values[i]);
            }
            totals[i] = sum;
        }

        return totals;
    }

    /// <summary>
    /// The average is rounded up so fractional headcounts never shrink, e.g. [5,4] gives 4.5, which
    /// becomes 5, while [5,4,0] gives exactly 3. An empty list or an average of 0 or less returns
    /// 0.
    /// </summary>
    private static int RoundUpAverage(IReadOnlyList<int> months)
    {
        if (months.Count == 0)
            return 0;
        var avg = months.Sum(x => (decimal)x) / months.Count;
        if (avg <= 0)
            return 0;
        return (int)Math.Ceiling(avg);
    }

    /// <summary>Meses de obra: máxima cantidad de cuotas mensuales en MO directa (o indirecta si no hay).</summary>
    public static int ReadMoMeses(ProjectFileData? data)
    {
        if (data == null)
            return 0;

        // DefaultIfEmpty keeps Max from throwing on an empty list, and rows without a series count
        // as 0 months.
        var meses = data.MoDirecta?.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        if (meses <= 0)
            meses = data.MoIndirecta?.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        return meses;
    }

    /// <summary>Aplica meses de obra y recalcula cantidades EPP.</summary>
    public void ApplyMoDotacion(int mesesObra, int promedioDirecto, int dotacionIndirecta)
    {
        MesesObra = Math.Max(0, mesesObra);
        DotacionDirecta = Math.Max(0, promedioDirecto);
        DotacionIndirecta = Math.Max(0, dotacionIndirecta);
        SyncQuantitiesFromDotacion();
    }

    /// <summary>Recalcula cantidades EPP desde driver MO y dotaciones.</summary>
    public void SyncQuantitiesFromDotacion()
    {
        var directa = ComputeCantidadDirecta(MesesObra, MesesDirecta, DotacionDirecta);
        var indirecta = ComputeCantidadIndirecta(MesesObra, MesesIndirecta, DotacionIndirecta);

        // Every item in a labour section gets the same quantity, whatever its concept.
        foreach (var item in MoDirecta.SelectMany(s => s.Items))
            item.Cantidad = directa;

        foreach (var item in MoIndirecta.SelectMany(s => s.Items))
            item.Cantidad = indirecta;

        foreach (var item in AccesoriosOpcionales.SelectMany(s => s.Items))
            item.Cantidad = ComputeCantidadOpcional(
                item.Concepto,
                MesesObra,
                MesesDirecta,
                MesesIndirecta,
                DotacionDirecta);
    }

    /// <summary>Totales para GO Fase Obras (categoría 3.5 — Costos por EPP).</summary>
    public List<GastoOperacionalItemRow> ToGoCategoryItems()
    {
        // Always returns three GL rows, each with quantity 1 and price equal to the section total,
        // or quantity 0 when the total is 0.
        var items = new List<GastoOperacionalItemRow>
        {
            new()
            {
                Concepto = "EPP indumentaria MO directa",
                Unidad = "GL",
                Cantidad = TotalDirecta > 0 ? 1 : 0,
                PrecioUnitarioClp = TotalDirecta
            },
            new()
            {
                Concepto = "EPP indumentaria MO indirecta",
                Unidad = "GL",
                Cantidad = TotalIndirecta > 0 ? 1 : 0,
                PrecioUnitarioClp = TotalIndirecta
            }
        };

        // When optionals are excluded, the row is still emitted with quantity 0 and price 0, so
        // the category keeps three rows.
        items.Add(new GastoOperacionalItemRow
        {
            Concepto = OpcionalesIncluidos ? "EPP accesorios opcionales" : "EPP accesorios opcionales (excluido)",
            Unidad = "GL",
            Cantidad = OpcionalesIncluidos && TotalOpcionales > 0 ? 1 : 0,
            PrecioUnitarioClp = OpcionalesIncluidos ? TotalOpcionales : 0m
        });

        return items;
    }

    /// <summary>
    /// Sync completo desde MO Driver al cargar/guardar el proyecto:
    /// siembra o reajusta EPP y publica totales en GO 3.5 — Costos por EPP.
    /// </summary>
    public static bool SyncEppAndGoFromMo(ProjectFileData? data)
    {
        if (data == null)
            return false;

        var drivers = ReadMoDrivers(data);
        var epp = data.Epp;
        if (epp == null || !epp.HasContent)
        {
            // The seed is stored back on the project, so later loads take the ApplyMoDotacion
            // branch.
            epp = CreateSeed(drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta);
            data.Epp = epp;
        }
        else
        {
            epp.ApplyMoDotacion(drivers.MesesObra, drivers.PromedioDirecto, drivers.DotacionIndirecta);
        }

        // Returns false only when data is null; otherwise it returns the result of
        // PushToGoCategory.
        return PushToGoCategory(data, epp);
    }

    public static bool PushToGoCategory(ProjectFileData data, EppBudgetData? epp = null)
    {
        epp ??= data.Epp;
        if (data == null || epp == null)
            return false;

        // This runs before the category lookup, which searches data.GastosOperacionales.
        GastoOperacionalPlantilla.EnsureComplete(data);

        // Matches code "3.5", or any concept containing "EPP", and takes the first match in list
        // order.
        var cat = data.GastosOperacionales.FirstOrDefault(c =>
            string.Equals(c.Codigo, "3.5", StringComparison.OrdinalIgnoreCase)
            || c.Concepto.Contains("EPP", StringComparison.OrdinalIgnoreCase));
        var items = epp.ToGoCategoryItems();
        // Because each quantity is 0 or 1, this equals the sum of the included section totals.
        var monto = items.Sum(i => Math.Round(i.Cantidad * i.PrecioUnitarioClp));

        if (cat == null)
        {
            cat = new GastoOperacionalRow
            {
                Codigo = "3.5",
                Concepto = "Costos por EPP",
                Items = items,
                MontoClp = monto
            };
            // Inserts before the first code that sorts after "3.5" under case-insensitive ordinal
            // comparison, e.g. before "3.6" or "4"; "3.10" sorts before "3.5" and is passed over.
            // If no code sorts after "3.5", the category is appended.
            var idx = data.GastosOperacionales.FindIndex(c =>
                string.Compare(c.Codigo, "3.5", StringComparison.OrdinalIgnoreCase) > 0);
            if (idx < 0)
                data.GastosOperacionales.Add(cat);
            else
                data.GastosOperacionales.Insert(idx, cat);

            return true;
        }

        // An existing category keeps its code and any non-blank concept; only the items and the
        // amount are replaced.
        cat.Concepto = string.IsNullOrWhiteSpace(cat.Concepto) ? "Costos por EPP" : cat.Concepto;
        cat.Items = items;
        cat.MontoClp = monto;
        return true;
    }

    /// <summary>
    /// Builds one section from (concept, quantity, price) tuples, keeping the order given.
    /// </summary>
    private static EppSeccionRow Seccion(string titulo, string badge, params (string Concepto, decimal Cantidad, decimal Precio)[] items)
    {
        var sec = new EppSeccionRow { Titulo = titulo, Badge = badge };
        foreach (var (concepto, cantidad, precio) in items)
        {
            sec.Items.Add(new EppItemRow
            {
                Concepto = concepto,
                Cantidad = cantidad,
                PrecioUnitarioClp = precio
            });
        }

        return sec;
    }

    /// <summary>
    /// Each line is rounded before summing, using Math.Round's default to-even rounding, e.g.
    /// 3.3333 × 6900 ≈ 22999.77, which rounds to 23000.
    /// </summary>
    public decimal TotalDirecta => MoDirecta.Sum(s => s.Items.Sum(i => Math.Round(i.Cantidad * i.PrecioUnitarioClp)));
    public decimal TotalIndirecta => MoIndirecta.Sum(s => s.Items.Sum(i => Math.Round(i.Cantidad * i.PrecioUnitarioClp)));
    public decimal TotalOpcionales => AccesoriosOpcionales.Sum(s => s.Items.Sum(i => Math.Round(i.Cantidad * i.PrecioUnitarioClp)));

    /// <summary>
    /// Optionals count only when OpcionalesIncluidos is true, matching the quantity-0 row that
    /// ToGoCategoryItems emits otherwise.
    /// </summary>
    public decimal GranTotal => TotalDirecta + TotalIndirecta + (OpcionalesIncluidos ? TotalOpcionales : 0m);
}
