/*
 * Prepares what an export needs: month and budget-state labels, theme and report-template options,
 * a cover layout resolved from field names, a project context over loaded data, and a currency
 * presenter for amounts. The context reads every collection and text field from its Data with
 * fallbacks, so exporters can read them without null checks. The template's OrderedFields are
 * meant to be fed to ReportTemplateCoverLayout.Resolve, which reads them regardless of case,
 * accents or surrounding spaces. Each read of Currency builds a new presenter from the project's
 * currency, UF value and exchange rate.
 */
namespace MileTo;

public static class EstadoPagoExportText
{
    public static readonly string[] MesesNombres =
    {
        "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
    };

    /// <summary>
    /// Months are 1-based, so 3 reads index 2 and gives "Marzo"; 0, 13 or negatives give an empty
    /// string instead of throwing.
    /// </summary>
    public static string MesNombre(int mes)
    {
        if (mes is < 1 or > 12) return "";
        return MesesNombres[mes - 1];
    }

    /// <summary>
    /// Matches are exact and case-sensitive, so "Pago", null or any unknown state all fall through
    /// to "Pendiente".
    /// </summary>
    public static string EstadoLabel(string estado) => estado switch
    {
        "borrador" => "Borrador",
        "revision" => "Revisión",
        "pago" => "Pago",
        _ => "Pendiente"
    };
}

public sealed class ExportCorporateThemeSettings
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "Corporativo";
    public string CompanyName { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string PrimaryHex { get; set; } = "#0C3B5E";
    public string AccentHex { get; set; } = "#0F6CBD";
    public string BackgroundHex { get; set; } = "#F7F9FC";
    public string FontFamily { get; set; } = "Segoe UI";
}

public sealed class ExportReportTemplateSettings
{
    public string TemplateName { get; set; } = "Oferta profesional";
    public string CoverTitle { get; set; } = "Oferta comercial";
    public string CoverSubtitle { get; set; } = "Resumen ejecutivo";
    public bool ShowDraftWatermark { get; set; } = true;
    public bool ShowCover { get; set; } = true;
    public bool ShowExecutiveSummary { get; set; } = true;
    public bool ShowItemizedDetail { get; set; } = true;
    public bool ShowPriceValidity { get; set; } = true;
    public bool ShowTermsAndConditions { get; set; } = true;
    /// <summary>
    /// Only this flag defaults to false, so itemized quantity detail is left out unless a template
    /// turns it on.
    /// </summary>
    public bool ShowCubicacionDetail { get; set; }
    public bool ShowNormativeAssumptions { get; set; } = true;
    public bool ShowChapterDistributionChart { get; set; } = true;
    public bool ShowCoverTraceability { get; set; } = true;
    /// <summary>
    /// Holds the same names as DefaultOrderedFields, but each settings object gets its own mutable
    /// list.
    /// </summary>
    public List<string> OrderedFields { get; set; } = ["Logo", "Proyecto", "Cliente", "Resumen UF", "Itemizado", "Condiciones", "Firma"];
}

public sealed record ReportTemplateCoverLayout(
    IReadOnlyList<ReportCoverSectionKind> Sections,
    bool ShowLogo)
{
    public static IReadOnlyList<string> DefaultOrderedFields { get; } =
        ["Logo", "Proyecto", "Cliente", "Resumen UF", "Itemizado", "Condiciones", "Firma"];

    public static IReadOnlyList<ReportCoverSectionKind> DefaultSections { get; } =
    [
        ReportCoverSectionKind.Project,
        ReportCoverSectionKind.Client,
        ReportCoverSectionKind.Summary,
        ReportCoverSectionKind.Itemized,
        ReportCoverSectionKind.Conditions,
        ReportCoverSectionKind.Signature
    ];

    /// <summary>
    /// Builds sections in first-seen order, dropping duplicates and unknown names, and treats
    /// "Logo" only as a flag. For example ["Firma", " CLIENTE ", "firma"] yields Signature then
    /// Client with no logo.
    /// </summary>
    public static ReportTemplateCoverLayout Resolve(IEnumerable<string>? orderedFields)
    {
        var sections = new List<ReportCoverSectionKind>();
        var showLogo = false;
        var hasFields = false;

        foreach (var field in orderedFields ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(field))
                continue;

            hasFields = true;
            var normalized = Normalize(field);
            if (normalized == "logo")
            {
                showLogo = true;
                continue;
            }

            if (TryMap(normalized, out var section) && !sections.Contains(section))
                sections.Add(section);
        }

        // If nothing mapped to a section, even when names were given, the default sections are
        // used and the logo is forced on; so ["Logo"] alone or ["xyz"] both give the full default
        // cover.
        if (sections.Count == 0)
        {
            sections.AddRange(DefaultSections);
            showLogo = true;
        }

        // A null or all-blank list counts as no preference, so the logo is shown.
        if (!hasFields)
            showLogo = true;

        return new ReportTemplateCoverLayout(sections, showLogo);
    }

    /// <summary>
    /// Several aliases share one section, e.g. "partidas" and "itemizado" both map to Itemized.
    /// Tokens must already be passed through Normalize.
    /// </summary>
    private static bool TryMap(string token, out ReportCoverSectionKind section)
    {
        switch (token)
        {
            case "proyecto":
                section = ReportCoverSectionKind.Project;
                return true;
            case "cliente":
                section = ReportCoverSectionKind.Client;
                return true;
            case "valor uf":
            case "resumen":
            case "resumen uf":
                section = ReportCoverSectionKind.Summary;
                return true;
            case "partidas":
            case "itemizado":
                section = ReportCoverSectionKind.Itemized;
                return true;
            case "condiciones":
            case "condiciones comerciales":
                section = ReportCoverSectionKind.Conditions;
                return true;
            case "firma":
                section = ReportCoverSectionKind.Signature;
                return true;
            default:
                // The out value must be assigned, but a false return tells Resolve to ignore it.
                section = ReportCoverSectionKind.Project;
                return false;
        }
    }

    /// <summary>
    /// Trims and lowercases, then decomposes to FormD so accented letters split into a base letter
    /// plus a combining mark, and drops those marks; " Proyecto " becomes "proyecto" and "Revisión"
    /// becomes "revision".
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }
}

public sealed record ExportPartidaOption(string Id, string Label, bool IsTitle);

public sealed class ExportProjectContext
{
    public ProjectFileData Data { get; set; } = new();
    public string CurrentProjectPath { get; set; } = "";
    public string ExportedBy { get; set; } = "";
    /// <summary>
    /// Taken from AppClock when the context is constructed, not when the export runs, unless a
    /// caller sets it.
    /// </summary>
    public DateTime ExportedAt { get; set; } = AppClock.Now;
    public ExportCorporateThemeSettings CorporateTheme { get; set; } = new();
    public ExportReportTemplateSettings ReportTemplate { get; set; } = new();
    public decimal SensitivityMaterialPct { get; set; }
    public decimal OfferNetAmountUf { get; set; }
    public FinalReviewSummary ReviewSummary { get; set; }

    public string ProductVersion => ProductVersionInfo.ProductVersion;
    public int ProjectFormatVersion => ProductVersionInfo.ProjectFormatVersion;
    public int DatabaseSchemaVersion => ProductVersionInfo.DatabaseSchemaVersion;
    public int CalculationEngineVersion => ProductVersionInfo.CalculationEngineVersion;
    public string VersionSummary => ProductVersionInfo.TechnicalSummary;

    /// <summary>
    /// When Data or one of its members is null, each read returns a new empty fallback, so changes
    /// made to that fallback are not kept.
    /// </summary>
    public ProjectInfoRow Project => Data?.Proyecto ?? new ProjectInfoRow();
    public IReadOnlyList<ItemizadoRow> Itemizado => Data?.Itemizado ?? new List<ItemizadoRow>();
    public IReadOnlyList<MaterialRow> Materiales => Data?.Materiales ?? new List<MaterialRow>();
    public IReadOnlyList<CubicacionRow> Cubicacion => Data?.Cubicacion ?? new List<CubicacionRow>();
    public IReadOnlyList<ApuRow> Apus => Data?.Apus ?? new List<ApuRow>();
    public IReadOnlyList<ChangeOrderRow> OrdenesCambio => Data?.OrdenesCambio ?? new List<ChangeOrderRow>();
    public IReadOnlyDictionary<string, string[]> QtyHeadersByItem => Data?.QtyHeadersByItem ?? new Dictionary<string, string[]>();

    /// <summary>
    /// Blank or whitespace-only values are replaced with placeholder text, so these titles are
    /// never empty.
    /// </summary>
    public string ProjectTitle => string.IsNullOrWhiteSpace(Project.Nombre) ? "Proyecto sin nombre" : Project.Nombre;
    public string ClientName => string.IsNullOrWhiteSpace(Project.Cliente) ? "Cliente sin nombre" : Project.Cliente;
    public string Location => string.IsNullOrWhiteSpace(Project.Ubicacion) ? "Sin ubicación" : Project.Ubicacion;
    public string BudgetStatus => string.IsNullOrWhiteSpace(Project.EstadoPresupuesto) ? "Borrador" : Project.EstadoPresupuesto;
    /// <summary>
    /// A blank status also counts as a draft, because BudgetStatus falls back to "Borrador".
    /// </summary>
    public bool IsDraft => string.Equals(BudgetStatus, "Borrador", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Trimmed and uppercased, so " uf " shows as "UF"; a blank value means CLP.
    /// </summary>
    public string CurrencyLabel => string.IsNullOrWhiteSpace(Project.MonedaPresupuesto)
        ? "CLP"
        : Project.MonedaPresupuesto.Trim().ToUpperInvariant();
    /// <summary>
    /// True for any label other than CLP, not only UF.
    /// </summary>
    public bool MuestraUf => !string.Equals(CurrencyLabel, "CLP", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Receives the raw MonedaPresupuesto, not CurrencyLabel. The presenter normalizes it itself
    /// through CurrencyConversionService.
    /// </summary>
    public ExportCurrencyPresenter Currency => new(
        Project.MonedaPresupuesto,
        Project.ValorUfClp,
        Project.TipoCambioUsdClp);
    /// <summary>
    /// Rebuilt from the project and Data on every read, so callers that need it repeatedly should
    /// keep one instance.
    /// </summary>
    public BudgetSettings BudgetSettings => ExcelCostosBridge.EnrichFromProjectData(
        BudgetSettings.FromProject(Project),
        Data);
    public OfferPdfSettings OfferSettings => Project.OfertaPdf ?? new OfferPdfSettings();
}

public sealed class ExportCurrencyPresenter
{
    private readonly CurrencyConversionService conversion = new();

    /// <summary>
    /// A zero or negative UF value falls back to PriceConversion.DefaultValorUfClp so UF-to-peso
    /// products stay meaningful. The USD rate is stored as given.
    /// </summary>
    public ExportCurrencyPresenter(string? moneda, decimal valorUfClp, decimal tipoCambioUsdClp)
    {
        Moneda = conversion.NormalizeCurrency(moneda);
        ValorUfClp = valorUfClp > 0m ? valorUfClp : PriceConversion.DefaultValorUfClp;
        TipoCambioUsdClp = tipoCambioUsdClp;
    }

    public string Moneda { get; }
    public decimal ValorUfClp { get; }
    public decimal TipoCambioUsdClp { get; }
    public bool MuestraUf => !string.Equals(Moneda, "CLP", StringComparison.Ordinal);

    /// <summary>
    /// In CLP mode there is one "$" column; otherwise the main column is headed by the currency
    /// code and a second "$" column carries the peso equivalent, matching ColumnasMoneda.
    /// </summary>
    public string EncabezadoPrincipal => MuestraUf ? Moneda : "$";
    public string EncabezadoEquivalenteClp => MuestraUf ? "$" : "";
    public string Encabezado(string concepto) => $"{concepto} {EncabezadoPrincipal}";
    public int ColumnasMoneda => MuestraUf ? 2 : 1;

    public string DesdeClp(decimal clp) =>
        conversion.FormatMoneyFromClp(clp, Moneda, ValorUfClp, TipoCambioUsdClp);
    public string EquivalenteClp(decimal clp) => MuestraUf ? Pesos(clp) : "";
    /// <summary>
    /// In CLP mode a UF amount is converted to pesos directly, e.g. 2 UF at ValorUfClp 37000
    /// becomes 74000 pesos before formatting.
    /// </summary>
    public string DesdeUf(decimal uf) => MuestraUf
        ? conversion.FormatMoneyFromUf(uf, Moneda, ValorUfClp, TipoCambioUsdClp)
        : Pesos(uf * ValorUfClp);
    public string EquivalenteClpDesdeUf(decimal uf) => MuestraUf ? Pesos(uf * ValorUfClp) : "";
    /// <summary>
    /// Rounded with Money.Round and shown with no decimals after a "$ " prefix, using the current
    /// culture's group separator.
    /// </summary>
    private static string Pesos(decimal valor) => $"$ {Money.Round(valor):N0}";
}
