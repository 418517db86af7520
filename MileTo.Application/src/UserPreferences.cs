namespace MileTo;

public sealed class UserPreferences
{
    public bool AutosaveEnabled { get; set; }

    public string DefaultProjectFolder { get; set; } = "";

    public string PriceBankDatabasePath { get; set; } = "";

    public bool MoInstalacionPorRendimientoDefault { get; set; }

    public decimal DefaultMermasPct { get; set; }

    public decimal DefaultHerramientasPct { get; set; }

    public decimal DefaultRiesgoPct { get; set; }

    public decimal DefaultDescuentoPct { get; set; }

    public bool FaAutomatico { get; set; }

    public string LastUserEmail { get; set; } = "";

    public bool RecentProjectsInitialized { get; set; }

    public bool AutoCheckUpdatesOnStartup { get; set; } = true;

    public bool DarkMode { get; set; }

    public bool ReduceMotion { get; set; }

    public bool OnboardingCompleted { get; set; }

    // --- Economic defaults (pre-populate configure-values panel) ---

    public decimal DefaultGastosGeneralesPct { get; set; } = 14m;

    public decimal DefaultUtilidadPct { get; set; } = 18m;

    public decimal DefaultIvaPct { get; set; } = 19m;

    /// <summary>
    /// Default monthly wages per role code, used to pre-fill the values panel; codes are matched
    /// exactly as written.
    /// </summary>
    public Dictionary<string, decimal> DefaultSueldos { get; set; } = new()
    {
        ["M1"] = 750_000m,
        ["AA"] = 650_000m,
        ["AD"] = 1_237_500m,
        ["SV"] = 1_466_667m,
        ["CA"] = 916_667m,
        ["OT"] = 779_167m,
        ["BG"] = 595_833m,
        ["PR"] = 641_667m
    };

    public int DefaultMoDuracionMeses { get; set; } = 12;

    public decimal DefaultLeyesSocialesMoPct { get; set; } = 35m;

    public string DefaultMoCurvePreset { get; set; } = "bell";

    public Dictionary<string, decimal> DefaultGastosOperacionalesPrecios { get; set; } = new();

    public List<GastoOperacionalRow> DefaultGastosOperacionalesPlantilla { get; set; } = new();

    public string DefaultMoneda { get; set; } = "CLP";

    public string DefaultCubicacionMode { get; set; } = "Libre";

    public List<string> RecentFiles { get; set; } = new();

    public List<string> PinnedRecentFiles { get; set; } = new();

    /// <summary>Estado guardado de cada grupo del menú lateral (key = nombre del grupo, value = expandido true/false).</summary>
    public Dictionary<string, bool> SidebarGroupsExpanded { get; set; } = new();

    /// <summary>True = modo reducido del menú (iconos con tooltips, sin textos). False = modo completo (iconos + textos).</summary>
    public bool SidebarCompactMode { get; set; } = true;

    public float FontSize { get; set; } = 9.0f;

    public string ThemeName { get; set; } = "Default";

    public CorporateThemePreferences CorporateTheme { get; set; } = new();

    public DashboardWidgetLayoutPreferences DashboardWidgetLayout { get; set; } = new();

    public ReportTemplatePreferences ReportTemplate { get; set; } = new();

    public bool QuietNavigationLoading { get; set; } = true;

    public string OnboardingVersion { get; set; } = "";

    // ──── WYSIWYG letterhead (single source of truth for company + professional data) ────
    // Copied into offer-specific fields through LetterheadApplicator.
    // Removes the duplicated entry of company data on the offer screen.

    public string LetterheadCompanyName { get; set; } = "";

    public string LetterheadRut { get; set; } = "";

    public string LetterheadAddress { get; set; } = "";

    public string LetterheadPhone { get; set; } = "";

    public string LetterheadEmail { get; set; } = "";

    public string LetterheadWebsite { get; set; } = "";

    public string LetterheadLogoPath { get; set; } = "";

    public string ProfessionalName { get; set; } = "";

    public string ProfessionalRut { get; set; } = "";

    public string ProfessionalRole { get; set; } = "Ingeniero Eléctrico";

    public string ProfessionalRegistroSec { get; set; } = "";

    public string ProfessionalSignatureImagePath { get; set; } = "";

    public string ProfessionalPhone { get; set; } = "";

    public string ProfessionalEmail { get; set; } = "";

    public string ProfessionalSecClass { get; set; } = "";

    /// <summary>
    /// Zero means unset: LetterheadApplicator copies these only when greater than zero.
    /// </summary>
    public int ProfessionalSignatureWidthMm { get; set; }

    public int ProfessionalSignatureHeightMm { get; set; }

    public string LetterheadClientLogoPath { get; set; } = "";

    public string DefaultCommercialConditionsText { get; set; } = "";

    public string DefaultScopeText { get; set; } = "";

    public string DefaultExclusionsText { get; set; } = "";

    /// <summary>
    /// LetterheadApplicator copies this only over an offer's missing or 30-day validity, so 30 here
    /// changes nothing on such offers.
    /// </summary>
    public int DefaultOfferValidityDays { get; set; } = 30;

    /// <summary>
    /// Replaces an offer duration that is empty or "18 meses"; any other duration already on the
    /// offer is kept.
    /// </summary>
    public string DefaultProjectDurationText { get; set; } = "30 días hábiles";

    // ──── Organization ────

    public string OrganizationName { get; set; } = "";

    public bool ExperimentalFeaturesEnabled { get; set; }

    /// <summary>Maximum license seats granted to this account. Defaults to 1.</summary>
    public int OrganizationTotalSeats { get; set; } = 1;

    public bool IsCloudSynced { get; set; }

    public DateTime? CloudSyncedAt { get; set; }

    /// <summary>
    /// Shows as synced only when the flag is set and an organization name exists; otherwise the
    /// offline text.
    /// </summary>
    public string CloudSyncStatusText => IsCloudSynced && !string.IsNullOrWhiteSpace(OrganizationName)
        ? $"Sincronizado con {OrganizationName}"
        : "Sin conexión a la nube";

    /// <summary>Max rows per materials DataGrid page (user-configurable, default 250).</summary>
    public int MaterialsPageSize { get; set; } = 250;

    /// <summary>Width in pixels of the left wizard/panel column in cubicación (default 485).</summary>
    public int CubicacionPanelWidth { get; set; } = 485;

    public List<string> PriceFeedUrls { get; set; } = new();

    public PinSecurityPolicy PinSecurity { get; set; } = new();

    /// <summary>
    /// User-defined keyboard shortcuts. Key = action id (e.g. "cubicacion.addRow"),
    /// value = gesture text ("Ctrl+Shift+N"). Missing entries fall back to catalog defaults.
    /// </summary>
    public Dictionary<string, string> KeyboardShortcuts { get; set; } = new();

    /// <summary>Recurring observations remembered across sessions (efficiency memory).</summary>
    public List<string> RecentObservations { get; set; } = new()
    {
        "Por compañía eléctrica",
        "Suministrado por Mandante",
        "Valor proforma",
        "No considerado en bases técnicas",
        "Alternativa / Opcional",
        "Se incluye en ítem matriz"
    };
}
