namespace MileTo;

/// <summary>
/// Snapshot welded onto an APU line, Itemizado row, and MIG row the moment
/// the user adds a material from the Materiales picker. Captured for
/// traceability: each insertion records the UF base price AND the UF value in
/// effect that day so later updates to either dimension can be detected.
/// </summary>
public sealed class PrecioCongeladoRow
{
    /// <summary>Material price in CLP (frozen at the time it was added).</summary>
    public decimal MatClp { get; set; }
    /// <summary>MO price in CLP (frozen at the time it was added).</summary>
    public decimal MoClp { get; set; }
    /// <summary>UF base price for material (frozen at the time it was added).</summary>
    public decimal MatUf { get; set; }
    /// <summary>UF value MO price for the line (frozen at the time it was originaly added).</summary>
    public decimal MoUf { get; set; }
    /// <summary>UF value ($) in effect when the line was inserted.</summary>
    public decimal UfUsadaClp { get; set; }
    /// <summary>USD/CLP exchange rate in effect when the line was inserted.</summary>
    public decimal TipoCambioUsdClp { get; set; }
    public string Proveedor { get; set; } = "";
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public string MonedaPrecio { get; set; } = "CLP";
    public DateTime CongeladoEn { get; set; } = AppClock.Now;

    /// <summary>
    /// Returns the effective material amount in CLP. If MatClp is populated, uses it directly.
    /// Otherwise, correctly infers whether MatUf is CLP or UF based on size thresholds
    /// and the active MonedaPrecio to ensure non-zero totals across different screens.
    /// </summary>
    public decimal ResolveMatClp()
    {
        // A stored CLP price always wins; the steps below only infer a value for rows that lack
        // one.
        if (MatClp > 0m) return MatClp;
        if (MatUf <= 0m) return 0m;
        // Values above 1000 are read as pesos already stored in the UF field, since no material is
        // priced above 1000 UF.
        if (MatUf > 1000m) return MatUf;
        // Example: 0.5 UF at 39,000 gives 19,500 CLP, rounded to whole pesos with halves away from
        // zero.
        if (UfUsadaClp > 0m) return Math.Round(MatUf * UfUsadaClp, 0, MidpointRounding.AwayFromZero);
        // With no UF rate, only a CLP-tagged value of at least 1 is taken as pesos; anything else
        // resolves to 0.
        if (string.Equals(MonedaPrecio, "CLP", StringComparison.OrdinalIgnoreCase) && MatUf >= 1m) return MatUf;
        return 0m;
    }

    public decimal ResolveMoClp()
    {
        if (MoClp > 0m) return MoClp;
        if (MoUf <= 0m) return 0m;
        // Labour uses a lower limit than materials: MO values above 15 are taken as pesos.
        if (MoUf > 15m) return MoUf;
        if (UfUsadaClp > 0m) return Math.Round(MoUf * UfUsadaClp, 0, MidpointRounding.AwayFromZero);
        if (string.Equals(MonedaPrecio, "CLP", StringComparison.OrdinalIgnoreCase) && MoUf >= 1m) return MoUf;
        return 0m;
    }
}

/// <summary>
/// UF/CLP conversion helpers.
/// Project policy:
///   1. Materiales operativos and APU: <see cref="PrecioCongeladoRow.MatClp"/> / <see cref="PrecioCongeladoRow.MoClp"/> in CLP (operational truth).
///   2. Listas de precio: UF per line that the client pays a supplier/subcontractor.
///   3. Optional UF equivalent at the configured UF value only for traceability / listas_uf reference.
/// The UF value is used for UF⇄CLP display, equivalent fields, and legacy inference.
/// </summary>
public static class PriceConversion
{
    /// <summary>Median UF value in 2026 — fallback when no rate is configured.</summary>
    public const decimal DefaultValorUfClp = 39_000m;

    /// <summary>
    /// Days after which a material price is considered stale and feedback
    /// flags it for review. Anything <see cref="VigenteDiasUmbral"/> days or
    /// older counts as "vencido".
    /// </summary>
    public const int VigenteDiasUmbral = 180;

    /// <summary>CLP → UF (4 decimals). <paramref name="valorUfClp"/> falls back to <see cref="DefaultValorUfClp"/>.</summary>
    public static decimal ClpToUf(decimal clp, decimal valorUfClp)
    {
        // Division by a zero or negative rate is avoided by using the default. Example: 19,500 CLP
        // at 39,000 gives 0.5000 UF.
        var uf = valorUfClp > 0m ? valorUfClp : DefaultValorUfClp;
        return Math.Round(clp / uf, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>UF → CLP rounded to whole pesos. Returns 0 when UF rate is unconfigured.</summary>
    public static decimal UfToClp(decimal uf, decimal valorUfClp)
    {
        // Unlike ClpToUf, no default rate is used here; an unset rate gives 0, not an estimated
        // peso amount.
        if (valorUfClp <= 0m) return 0m;
        return Math.Round(uf * valorUfClp, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Migration for legacy rows:
    /// detects whether a legacy row's UF/CLP field actually holds CLP
    /// (anything above 1,000 for materials, 15 for MO) and returns the CLP
    /// value to use as the truth.
    /// </summary>
    public static decimal LegacyUfFieldToClp(decimal ufField, decimal valorUfClp, bool isMo = false)
    {
        if (ufField <= 0m) return 0m;
        var threshold = isMo ? 15m : 1000m;
        // Example: material 850.5 is at most 1000, so it continues below; MO 20 is above 15, so it
        // is returned as 20 pesos.
        if (ufField > threshold) return ufField;
        // Fractions below 1 can only be UF. Without a rate they give 0 rather than a guess.
        if (ufField < 1m)
        {
            if (valorUfClp <= 0m) return 0m;
            return Math.Round(ufField * valorUfClp, 0, MidpointRounding.AwayFromZero);
        }

        // Integer values in [1, 1000] for materials are legacy CLP rows
        // (e.g. 850 = $850). Decimal values ≤1000 are true UF.
        if (isMo) return valorUfClp > 0m ? Math.Round(ufField * valorUfClp, 0, MidpointRounding.AwayFromZero) : 0m;
        // Whole numbers are treated as pesos (850 stays 850), while 2.5 UF at 39,000 gives 97,500
        // CLP.
        if (ufField == decimal.Truncate(ufField)) return ufField;
        if (valorUfClp <= 0m) return 0m;
        return Math.Round(ufField * valorUfClp, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>CLP amount converted to display currency. Falls back to default rates when a rate is unconfigured.</summary>
    public static decimal ConvertToDeliveryCurrency(
        decimal amountClp,
        string currency,
        decimal valorUfClp,
        decimal usdClp,
        decimal eurClp)
    {
        // Zero returns early and skips the currency switch; negative amounts are still converted.
        if (amountClp == 0m) return 0m;
        // A null or unknown currency falls to UF. Missing rates fall back to fixed values: 950 for
        // USD, 1050 for EUR, DefaultValorUfClp for UF.
        return (currency ?? "UF").Trim().ToUpperInvariant() switch
        {
            "CLP" => amountClp,
            "USD" => usdClp > 0m ? amountClp / usdClp : amountClp / 950m,
            "EUR" => eurClp > 0m ? amountClp / eurClp : amountClp / 1050m,
            _ => valorUfClp > 0m ? amountClp / valorUfClp : amountClp / DefaultValorUfClp
        };
    }

    /// <summary>Application human format: 3 decimals for UF, whole units for CLP, USD and EUR.</summary>
    public static string FormatDeliveryPrice(decimal amountInCurrency, string currency, bool isUnitPrice)
    {
        // Zero and negative amounts both show as a dash, so a negative figure can never appear in
        // a delivery list.
        if (amountInCurrency <= 0m) return "—";
        return (currency ?? "UF").Trim().ToUpperInvariant() switch
        {
            "CLP" => amountInCurrency.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            "USD" => amountInCurrency.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            "EUR" => amountInCurrency.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            _ => amountInCurrency.ToString("N3", System.Globalization.CultureInfo.CurrentCulture)
        };
    }

    /// <summary>Column header suffix for delivery lists.</summary>
    public static string GetCurrencyHeaderLabel(string baseLabel, string currency)
    {
        var suffix = (currency ?? "UF").Trim().ToUpperInvariant() switch
        {
            "CLP" => "$",
            "USD" => "USD",
            "EUR" => "€",
            _ => "UF"
        };
        return $"{baseLabel} ({suffix})";
    }
}

/// <summary>
/// One row of the Master Pricing Table: every distinct material that has a
/// price attached somewhere in the app, with the last frozen / operative price
/// and its traceability metadata. Read-only snapshot — the underlying "price"
/// is wherever the row was last frozen (Mat or MO list, Itemizado row, APU
/// line, BC, Cubicacion).
/// </summary>
public sealed class PriceTraceabilityRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    /// <summary>Moneda of the operative price: "CLP", "UF" or "USD". Defaults to "UF".</summary>
    public string Moneda { get; set; } = "UF";
    /// <summary>Current operative price in the row's own currency.</summary>
    public decimal PrecioUf { get; set; }
    /// <summary>UF value at the time of last freeze (kept for traceability).</summary>
    public decimal UfUsadaClp { get; set; }
    public string Proveedor { get; set; } = "";
    public string Origen { get; set; } = "Lista de precios";
    public string Usuario { get; set; } = "";
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public DateTime UltimaActualizacion { get; set; } = AppClock.Now;
    public string UsadoEn { get; set; } = "";
    public string Observacion { get; set; } = "";
    public PriceTraceStatus Estado { get; set; }

    /// <summary>
    /// Any status not listed below displays as "Revisar".
    /// </summary>
    public string EstadoTexto => Estado switch
    {
        PriceTraceStatus.OK                  => "OK",
        PriceTraceStatus.FaltaPrecio         => "Falta precio",
        PriceTraceStatus.PrecioVencido       => "Precio vencido",
        PriceTraceStatus.RevisarProveedor    => "Revisar proveedor",
        PriceTraceStatus.ManualSinRespaldo   => "Manual sin respaldo",
        PriceTraceStatus.ImportadoSinValidar => "Importado sin validar",
        _                                    => "Revisar"
    };
}

/// <summary>
/// Versioning helpers. Keeps the visible app version separate from data formats.
/// </summary>
public static class ProductVersionInfo
{
    public const string UpdateFeedUrl = "https://qubicost-updates.example/updates/";

    /// <summary>
    /// Each value comes from AssemblyMetadata with the given key; a missing key or a non-integer
    /// value falls back to the literal default.
    /// </summary>
    public static int DatabaseSchemaVersion =>
        ReadMetadataInt("DatabaseSchemaVersion", 20);

    public static int ProjectFormatVersion =>
        ReadMetadataInt("ProjectFormatVersion", 6);

    public static int CalculationEngineVersion =>
        ReadMetadataInt("CalculationEngineVersion", 2);

    public static string ProductVersion => AssemblyVersion(3);

    public static string ProductVersionLabel => $"v{ProductVersion}";
    public static string ProjectFormatLabel => $"qce-{ProjectFormatVersion}";
    public static string CalculationEngineLabel => $"cost-engine-{CalculationEngineVersion}";

    public static string TechnicalSummary =>
        $"Producto {ProductVersionLabel} · DB {DatabaseSchemaVersion} · Proyecto {ProjectFormatVersion} · Motor {CalculationEngineVersion}";

    private static int ReadMetadataInt(string key, int defaultValue)
    {
        var metadata = typeof(ProductVersionInfo).Assembly
            .GetCustomAttributes(inherit: false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

        // Parsing uses the current culture, so the metadata value should be a plain integer.
        return metadata?.Value is { } value && int.TryParse(value, out var parsed)
            ? parsed
            : defaultValue;
    }

    private static string AssemblyVersion(int fieldCount)
    {
        var version = typeof(ProductVersionInfo).Assembly.GetName().Version;
        return version is null
            ? "0.0.0"
            : fieldCount switch
            {
                1 => $"{version.Major}",
                2 => $"{version.Major}.{version.Minor}",
                3 => $"{version.Major}.{version.Minor}.{version.Build}",
                _ => version.ToString()
            };
    }
}

/// <summary>
/// A named snapshot of the project's planilla data. Captures all material
/// prices, quantities, APU lines, MO, EPP, gastos and negotiation settings
/// at the moment a budget version is created.  The pestaña Materiales always
/// shows the live project data; version snapshots let the user compare or
/// restore a previously quoted state.
/// </summary>
public sealed class BudgetVersionData
{
    public ProjectInfoRow                    Proyecto       { get; set; } = new();
    public List<ItemizadoRow>                Itemizado      { get; set; } = new();
    public List<MaterialRow>                 Materiales     { get; set; } = new();
    public List<CubicacionRow>               Cubicacion     { get; set; } = new();
    public List<TemplateRow>                 Plantillas     { get; set; } = new();
    public List<ConjuntoElectricoRow>        ConjuntosElectricos         { get; set; } = new();
    public List<CubicacionRecursoRow>        CubicacionRecursos          { get; set; } = new();
    public List<CubicacionZonaCantidadRow>   CubicacionZonaCantidades     { get; set; } = new();
    public List<CubicacionValorizacionRow>   CubicacionValorizaciones     { get; set; } = new();
    public List<PartidaApuVinculoRow>        PartidaApuVinculos          { get; set; } = new();
    public Dictionary<string, string[]>      QtyHeadersByItem            { get; set; } = new();
    public List<ZonaProyecto>                Zonas                       { get; set; } = new();
    public List<MeasurementLineRow>          Mediciones                  { get; set; } = new();
    public List<ApuRow>                      Apus           { get; set; } = new();
    public List<ChangeOrderRow>              OrdenesCambio  { get; set; } = new();
    public List<CuadroCargaSCRow>            CubicacionSC   { get; set; } = new();
    public CubicacionScConfig                CubicacionScConfig { get; set; } = CubicacionScConfig.Default();
    public List<SolicitudItemRow>            Solicitudes    { get; set; } = new();
    public List<MoDirectaRow>                MoDirecta      { get; set; } = new();
    public List<MoIndirectaRow>              MoIndirecta    { get; set; } = new();
    public List<GastoOperacionalRow>         GastosOperacionales { get; set; } = new();
    public List<MoProjectionTaskRow>         MoProjectionTasks { get; set; } = new();
    public List<NegotiatedDiscountRow>       NegotiatedDiscounts { get; set; } = new();
    public List<StaffingRoleRow>             StaffingPlan { get; set; } = new();
    public EppBudgetData                     Epp            { get; set; } = EppBudgetData.Default();
    public ClosingPolicySelection            ClosingPolicy  { get; set; } = ClosingPolicySelection.Default();
    public TipologiasEdificioData            Tipologias     { get; set; } = TipologiasEdificioData.Default();

    /// <summary>
    /// Lists and objects are assigned by reference rather than cloned, so the snapshot and the
    /// source share the same instances after this call.
    /// </summary>
    public static BudgetVersionData FromProjectFileData(ProjectFileData source)
    {
        // A null source is replaced by an empty project, and Ensure runs before the copy so the
        // snapshot takes the adjusted collections.
        source ??= new ProjectFileData();
        ProjectSnapshotIntegrity.Ensure(source);
        return new BudgetVersionData
        {
            Proyecto   = source.Proyecto,
            Itemizado  = source.Itemizado,
            Materiales = source.Materiales,
            Cubicacion = source.Cubicacion,
            Plantillas = source.Plantillas,
            ConjuntosElectricos = source.ConjuntosElectricos,
            CubicacionRecursos = source.CubicacionRecursos,
            CubicacionZonaCantidades = source.CubicacionZonaCantidades,
            CubicacionValorizaciones = source.CubicacionValorizaciones,
            PartidaApuVinculos = source.PartidaApuVinculos,
            QtyHeadersByItem = source.QtyHeadersByItem,
            Zonas      = source.Zonas,
            Mediciones = source.Mediciones,
            Apus       = source.Apus,
            OrdenesCambio = source.OrdenesCambio,
            CubicacionSC = source.CubicacionSC,
            CubicacionScConfig = source.CubicacionScConfig,
            Solicitudes = source.Solicitudes,
            MoDirecta  = source.MoDirecta,
            MoIndirecta = source.MoIndirecta,
            GastosOperacionales = source.GastosOperacionales,
            MoProjectionTasks = source.MoProjectionTasks,
            NegotiatedDiscounts = source.NegotiatedDiscounts,
            StaffingPlan = source.StaffingPlan,
            Epp        = source.Epp,
            ClosingPolicy = source.ClosingPolicy,
            Tipologias = source.Tipologias
        };
    }

    /// <summary>
    /// These are the same references the version holds; a restored project changed afterwards also
    /// changes this snapshot.
    /// </summary>
    public ProjectFileData ToProjectFileData(List<BudgetVersionRow>? versiones = null, string? activeVersionId = null)
    {
        var data = new ProjectFileData
        {
            Proyecto   = Proyecto,
            Itemizado  = Itemizado,
            Materiales = Materiales,
            Cubicacion = Cubicacion,
            Plantillas = Plantillas,
            ConjuntosElectricos = ConjuntosElectricos,
            CubicacionRecursos = CubicacionRecursos,
            CubicacionZonaCantidades = CubicacionZonaCantidades,
            CubicacionValorizaciones = CubicacionValorizaciones,
            PartidaApuVinculos = PartidaApuVinculos,
            QtyHeadersByItem = QtyHeadersByItem,
            Zonas      = Zonas,
            Mediciones = Mediciones,
            Apus       = Apus,
            OrdenesCambio = OrdenesCambio,
            CubicacionSC = CubicacionSC,
            CubicacionScConfig = CubicacionScConfig,
            Solicitudes = Solicitudes,
            MoDirecta  = MoDirecta,
            MoIndirecta = MoIndirecta,
            GastosOperacionales = GastosOperacionales,
            MoProjectionTasks = MoProjectionTasks,
            NegotiatedDiscounts = NegotiatedDiscounts,
            StaffingPlan = StaffingPlan,
            Epp        = Epp,
            ClosingPolicy = ClosingPolicy,
            Tipologias = Tipologias,
            Versiones  = versiones ?? new List<BudgetVersionRow>(),
            ActiveVersionId = activeVersionId ?? ""
        };
        // Ensure runs after Versiones and ActiveVersionId are set, so it sees the complete file.
        ProjectSnapshotIntegrity.Ensure(data);
        return data;
    }
}

/// <summary>
/// A named, point-in-time snapshot of all commercial project data.
/// Stored under <see cref="ProjectFileData.Versiones"/>.
/// </summary>
public sealed class BudgetVersionRow
{
    public string Id                { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo            { get; set; } = "V1";
    public string Nombre            { get; set; } = "Versión preliminar";
    public string Estado            { get; set; } = "Preliminar";
    public string Nota              { get; set; } = "";
    public string CreadoPor         { get; set; } = "";
    public DateTime FechaCreacion   { get; set; } = AppClock.Now;
    public DateTime FechaModificacion { get; set; }  = AppClock.Now;
    /// <summary>
    /// Snapshot defaults to an empty data set, never null.
    /// </summary>
    public BudgetVersionData Snapshot { get; set; } = new();

    // Convenience numeric summaries (can be recomputed, stored for display only).
    public decimal MontoVentaUf     { get; set; }
}

/// <summary>
/// Seccion (zona) del proyecto: agrupa recintos de cubicacion por dependencia.
/// Ej: E1 Urgencia, E2 Box, E3 Observacion. Cada <see cref="CubicacionRow"/> puede
/// referenciar una zona via <c>ZonaId</c>; sin zona cae a "General".
/// Per-zone quantities live in <see cref="CubicacionZonaCantidadRow"/>.
/// </summary>
public sealed class ZonaProyecto
{
    public string Id     { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "";
    public bool   Activa { get; set; } = true;
    public int    Orden  { get; set; }
}

public sealed class HojaCubicacionFila
{
    public bool IsLabelRow { get; set; }
    public bool IsPicked { get; set; }
    public string? PickedTargetKey { get; set; }
    public string Descripcion { get; set; } = "";
    public List<string> Valores { get; set; } = new();
}

public sealed class HojaCubicacionItem
{
    public bool IsPicked { get; set; }
    public string? PickedTargetKey { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Orden { get; set; }
    public string Codigo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Unidad { get; set; } = "ml";
    public List<HojaCubicacionFila> Filas { get; set; } = new();
}
