namespace MileTo;

/// <summary>A cost family as resolved for the presentation sheet.</summary>
public sealed class FamiliaPresentacionInfo
{
    /// <summary>Original label as it exists in the cost database (e.g. <c>Accesorios tubería</c>).</summary>
    public string Nombre { get; set; } = "";
    /// <summary>Normalised key.</summary>
    public string Clave { get; set; } = "";
    /// <summary>Column this family is presented in.</summary>
    public string NombreObjetivo { get; set; } = "";
    public string ClaveObjetivo { get; set; } = "";
    /// <summary>Where the family's factor comes from.</summary>
    public OrigenFactorPresentacion Origen { get; set; }
    /// <summary>Presentation factor resolved for this family's label.</summary>
    public decimal FactorEfectivo { get; set; }
    /// <summary>Direct cost of the family, CLP.</summary>
    public decimal CostoClp { get; set; }
    /// <summary>% of the total direct cost.</summary>
    public decimal SharePct { get; set; }
    /// <summary>The family had cost lines in the cubicación.</summary>
    public bool UsadaEnCubicacion { get; set; }
    /// <summary>A hand-set <c>MarkupFactor_&lt;X&gt;</c> exists but is being ignored because the family is assigned to another column.</summary>
    public bool TieneValorPropioIgnorado { get; set; }

    /// <summary>
    /// Configured means a MarkupFactor_ variable exists for the family's target column, whether
    /// that target is its own key, an assignment or its natural column.
    /// </summary>
    public bool Configurada => Origen != OrigenFactorPresentacion.SinConfigurar;
}

/// <summary>One presentation column, with the families telegiradas into it.</summary>
public sealed class BucketPresentacionInfo
{
    public string Nombre { get; set; } = "";
    public string Clave { get; set; } = "";
    /// <summary>Column heading.</summary>
    public string Etiqueta { get; set; } = "";
    /// <summary>Markup factor of the column: its own <c>MarkupFactor_</c> value, or the column default.</summary>
    public decimal Markup { get; set; }
    /// <summary>Column discount, percent.</summary>
    public decimal DescuentoPct { get; set; }
    /// <summary>Effective precio/costo factor = <c>presentation_factor(markup, descuento)</c>.</summary>
    public decimal FactorEfectivo { get; set; }
    /// <summary>Factor the current settings resolve for this column.</summary>
    public decimal FactorAplicado { get; set; }
    /// <summary>Where the column's markup comes from. <see cref="OrigenFactorPresentacion.SinConfigurar"/> when the column has no own factor.</summary>
    public OrigenFactorPresentacion Origen { get; set; }
    public decimal CostoClp { get; set; }
    public decimal SharePct { get; set; }
    /// <summary>
    /// True only when the column has its own MarkupFactor_ variable.
    /// </summary>
    public bool Configurada => Origen != OrigenFactorPresentacion.SinConfigurar;
    public List<FamiliaPresentacionInfo> Familias { get; } = new();
}

/// <summary>
/// Informational description of how a commercial document's direct costs are bucketed
/// into presentation columns and which factor applies to each. It does not change the
/// cost numbers.
/// </summary>
public sealed class InformePresentacionFamilias
{
    private readonly BudgetSettings _settings;
    /// <summary>
    /// The variables and assignments are kept so Resolver answers later labels with the same data
    /// the report was built from.
    /// </summary>
    private readonly Dictionary<string, decimal> _variables;
    private readonly Dictionary<string, string> _asignadas;

    internal InformePresentacionFamilias(BudgetSettings settings,
                                         Dictionary<string, decimal> variables,
                                         Dictionary<string, string> asignadas)
    {
        _settings = settings;
        _variables = variables;
        _asignadas = asignadas;
    }

    /// <summary>Whether presentation factors are set per family.</summary>
    public bool UsaFactoresPorFamilia { get; internal set; }

    public IReadOnlyList<FamiliaPresentacionInfo> Familias { get; internal set; } = Array.Empty<FamiliaPresentacionInfo>();
    public IReadOnlyList<BucketPresentacionInfo> Buckets { get; internal set; } = Array.Empty<BucketPresentacionInfo>();

    public decimal CostoTotalClp { get; internal set; }
    /// <summary>Families without a configured factor.</summary>
    public int FamiliasSinConfigurar { get; internal set; }

    /// <summary>Resolves any incoming category label with the same chain used to build the report.</summary>
    public FamiliaPresentacionInfo Resolver(string nombre) => PresentacionFamiliasInforme.ResolverFamilia(nombre ?? "", _variables, _asignadas, _settings);
}

/// <summary>
/// Read-only view onto the presentation-family assignment/factor state. For every cost
/// category it answers which column it lands in, which factor applies and where that
/// factor comes from.
/// </summary>
public static class PresentacionFamiliasInforme
{
    public static readonly IReadOnlyList<string> FamiliasCanonicas = new[]
    {
        "Conductores",
        "Equipos",
        "Tableros",
        "Iluminación",
        "Canalización",
        "Accesorios",
        "Enchufes y tomacorrientes",
        "Movimientos",
        "Comisionamiento",
    };

    /// <summary>Headings of the canonical columns.</summary>
    private static readonly Dictionary<string, string> Etiquetas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Conductores"] = "MATERIALES",
        ["Canalización"] = "PVC/EPC",
        ["Tableros"] = "TABLEROS",
        ["Iluminación"] = "LUMINARIAS",
        ["Equipos"] = "EQUIPOS",
        ["Enchufes y tomacorrientes"] = "ARTEFACTOS",
        ["Accesorios"] = "VARIOS",
        ["Movimientos"] = "MOVIMIENTOS",
        ["Comisionamiento"] = "COMISIONAMIENTO",
    };

    /// <summary>
    /// Builds the picture from a project. <paramref name="cubicacion"/> must already be the
    /// presentation subset of the cubicación rows.
    /// </summary>
    public static InformePresentacionFamilias Construir(ProjectInfoRow project,
                                                        IEnumerable<CubicacionRow> cubicacion)
    {
        project ??= new ProjectInfoRow();
        var settings = BudgetSettings.FromProject(project);
        var variables = project.Variables ?? new Dictionary<string, decimal>();
        var asignadas = project.FamiliasPrecioAsignadas
                        ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var informe = new InformePresentacionFamilias(settings, variables, asignadas)
        {
            UsaFactoresPorFamilia = settings.Markup?.FactoresPresentacionPorFamilia ?? false
        };
        // With per-family factors off, the report is returned empty: no families, no columns and a
        // zero total.
        if (!informe.UsaFactoresPorFamilia)
            return informe;

        // Direct cost is summed per raw category label first.
        var costoPorLabel = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in cubicacion ?? Enumerable.Empty<CubicacionRow>())
        {
            if (r == null) continue;
            // A null category becomes the empty label, so all uncategorised rows sum into one
            // entry, which ResolverFamilia shows as "(sin familia)".
            var label = (r.Categoria ?? "").Trim();
            // Row cost is quantity times material plus labour unit cost, in CLP.
            var costo = r.Cantidad * (r.MatClpConFallback + r.MoClpConFallback);
            costoPorLabel[label] = costoPorLabel.TryGetValue(label, out var acc) ? acc + costo : costo;
        }
        var total = costoPorLabel.Values.Sum();
        informe.CostoTotalClp = total;

        var globalFactor = project.MarkupFactorPorDefecto;

        var familias = new List<FamiliaPresentacionInfo>();
        // Families are listed from largest to smallest direct cost.
        foreach (var kv in costoPorLabel.OrderByDescending(p => p.Value))
        {
            var fam = ResolverFamilia(kv.Key, variables, asignadas, settings);
            fam.CostoClp = kv.Value;
            // Share is a percent of the summed direct cost, and zero when the total is zero or
            // less to avoid dividing by zero.
            fam.SharePct = total > 0 ? kv.Value / total * 100m : 0m;
            fam.UsadaEnCubicacion = true;
            familias.Add(fam);
        }
        informe.Familias = familias;

        // One column per canonical family, then the custom families and every column that
        // has its own markup factor.
        var buckets = new Dictionary<string, BucketPresentacionInfo>(StringComparer.OrdinalIgnoreCase);
        // Every canonical column is created even with no cost, so the sheet always shows the full
        // canonical set.
        foreach (var canonica in FamiliasCanonicas)
        {
            var clave = FamilyPresentationDefaults.Normalize(canonica);
            buckets[clave] = new BucketPresentacionInfo
            {
                Nombre = canonica,
                Clave = clave,
                Etiqueta = Etiquetas.TryGetValue(canonica, out var e) ? e : canonica.ToUpperInvariant(),
            };
        }

        if (project.FamiliasPersonalizadas != null)
        {
            foreach (var personalizada in project.FamiliasPersonalizadas)
            {
                if (string.IsNullOrWhiteSpace(personalizada)) continue;
                var clave = FamilyPresentationDefaults.Normalize(personalizada);
                // A custom family whose key matches an existing column does not replace it.
                if (buckets.ContainsKey(clave)) continue;
                buckets[clave] = new BucketPresentacionInfo
                {
                    Nombre = personalizada.Trim(),
                    Clave = clave,
                    Etiqueta = personalizada.Trim().ToUpperInvariant(),
                };
            }
        }

        // Any MarkupFactor_ variable opens a column for its suffix. The suffix is used raw as the
        // key without normalising, so it matches only when it is written like a normalised key.
        foreach (var key in variables.Keys)
        {
            if (key.StartsWith("MarkupFactor_", StringComparison.OrdinalIgnoreCase))
            {
                var name = key.Substring("MarkupFactor_".Length);
                if (!string.IsNullOrWhiteSpace(name) && !buckets.ContainsKey(name))
                {
                    buckets[name] = new BucketPresentacionInfo
                    {
                        Nombre = name,
                        Clave = name,
                        Etiqueta = name.ToUpperInvariant(),
                    };
                }
            }
        }

        // Telegirar cada familia en su columna objetivo.
        foreach (var fam in familias)
        {
            // A target with no column yet, such as a non-canonical family resolving to itself,
            // gets one created here so no family cost is dropped.
            if (!buckets.TryGetValue(fam.ClaveObjetivo, out var bk))
            {
                bk = new BucketPresentacionInfo
                {
                    Nombre = fam.NombreObjetivo,
                    Clave = fam.ClaveObjetivo,
                    Etiqueta = fam.NombreObjetivo.ToUpperInvariant(),
                };
                buckets[fam.ClaveObjetivo] = bk;
            }
            bk.Familias.Add(fam);
            bk.CostoClp += fam.CostoClp;
        }

        // A column's factor and discount are read independently; without an own factor the
        // column default applies.
        foreach (var bk in buckets.Values)
        {
            // A missing MarkupFactor_ variable gives null, not zero, so the default markup applies
            // and the column is marked SinConfigurar.
            decimal? propio = variables.TryGetValue("MarkupFactor_" + bk.Clave, out var mf) ? mf : null;
            bk.Markup = propio ?? FamilyPresentationDefaults.DefaultMarkup(bk.Clave, globalFactor);
            // A missing discount counts as zero; a present one is clamped by MarkupPolicy.
            bk.DescuentoPct = variables.TryGetValue("MarkupDiscount_" + bk.Clave, out var desc)
                ? MarkupPolicy.ClampPct(desc)
                : 0m;
            bk.FactorEfectivo = ExcelCostosBridge.PresentationFactor(bk.Markup, bk.DescuentoPct);
            bk.Origen = propio.HasValue ? OrigenFactorPresentacion.Propio : OrigenFactorPresentacion.SinConfigurar;
            bk.SharePct = total > 0 ? bk.CostoClp / total * 100m : 0m;
            var algunaAsignada = bk.Familias.Any(f => f.Origen == OrigenFactorPresentacion.Asignada);
            // If any family was routed here by assignment, the factor comes from the column key;
            // otherwise it comes from the column name through the settings, then the settings
            // default.
            bk.FactorAplicado = algunaAsignada
                ? FamilyPresentationDefaults.ResolveFactor(variables, bk.Clave)
                : (settings.TryResolvePresentationFactor(bk.Nombre, out var fac)
                    ? fac
                    : settings.DefaultPresentationFactor);
        }

        // Canonical columns keep their list order; all others share index 1000 and sort by name
        // after them.
        informe.Buckets = buckets.Values
            .OrderBy(b => ColumnIndex(b)).ThenBy(b => b.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        informe.FamiliasSinConfigurar = familias.Count(f => !f.Configurada);
        return informe;
    }

    /// <summary>
    /// Resolves one label to its target column and factor source. Canonical families target
    /// themselves; others go to an assigned canonical column, then their natural canonical column,
    /// then themselves.
    /// </summary>
    internal static FamiliaPresentacionInfo ResolverFamilia(string nombre,
                                                            IReadOnlyDictionary<string, decimal> variables,
                                                            IReadOnlyDictionary<string, string> asignadas,
                                                            BudgetSettings settings)
    {
        var clave = FamilyPresentationDefaults.Normalize(nombre);
        var esCanonica = FamilyPresentationDefaults.IsCanonical(clave);

        // Objetivo de la telegiración: la asignación gana sobre la naturaleza.
        var objetivo = clave;
        var origen = OrigenFactorPresentacion.Propio;
        if (!esCanonica)
        {
            // An assignment counts only when its destination normalises to a canonical family;
            // otherwise the natural rule decides.
            if (asignadas.TryGetValue(clave, out var a))
            {
                var destino = FamilyPresentationDefaults.Normalize(a);
                if (FamilyPresentationDefaults.IsCanonical(destino))
                {
                    objetivo = destino;
                    origen = OrigenFactorPresentacion.Asignada;
                }
            }
            if (origen != OrigenFactorPresentacion.Asignada)
            {
                // No asignada: lo decide su naturaleza; sin destino canónico natural la
                // familia hace de columna por sí misma.
                var natural = FamilyPresentationDefaults.NaturalCanonicalTarget(clave);
                objetivo = FamilyPresentationDefaults.IsCanonical(natural) ? natural : clave;
                origen = OrigenFactorPresentacion.Natural;
            }
        }

        var tieneValorPropio = variables.ContainsKey("MarkupFactor_" + clave);
        // The factor source is read at the target column, not the family's own key, so a family
        // routed elsewhere does not use its own MarkupFactor_.
        var factorPropio = variables.TryGetValue("MarkupFactor_" + objetivo, out var fv)
            ? fv
            : (decimal?)null;
        var origenFactor = factorPropio.HasValue ? origen : OrigenFactorPresentacion.SinConfigurar;

        // This factor is resolved from the raw label and is independent of the target column and
        // origin worked out above.
        var factor = settings.TryResolvePresentationFactor(nombre, out var resuelto)
            ? resuelto
            : settings.DefaultPresentationFactor;

        return new FamiliaPresentacionInfo
        {
            Nombre = string.IsNullOrWhiteSpace(nombre) ? "(sin familia)" : nombre,
            Clave = clave,
            NombreObjetivo = NombreDeObjetivo(objetivo),
            ClaveObjetivo = objetivo,
            Origen = origenFactor,
            FactorEfectivo = factor,
            TieneValorPropioIgnorado = !esCanonica && tieneValorPropio && origenFactor == OrigenFactorPresentacion.Asignada,
        };
    }

    /// <summary>Canonical column name for a normalised key; other keys are returned unchanged.</summary>
    private static string NombreDeObjetivo(string clave)
    {
        foreach (var c in FamiliasCanonicas)
            if (string.Equals(FamilyPresentationDefaults.Normalize(c), clave, StringComparison.OrdinalIgnoreCase))
                return c;
        return clave;
    }

    internal static int ColumnIndex(BucketPresentacionInfo bucket)
    {
        for (var i = 0; i < FamiliasCanonicas.Count; i++)
            if (string.Equals(FamilyPresentationDefaults.Normalize(FamiliasCanonicas[i]), bucket.Clave, StringComparison.OrdinalIgnoreCase))
                return i;
        // Any non-canonical column sorts after every canonical one.
        return 1000;
    }
}
