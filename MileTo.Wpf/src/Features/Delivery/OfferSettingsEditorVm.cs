/*
 * Edits a budget project's offer settings: provider and recipient data, cover letter, signature,
 * template choices for the two deliverables, commercial conditions, drawing list and brand rows.
 * LoadFromSession first passes the user preferences and the session's OfferPdfSettings to
 * LetterheadApplicator.Apply, then copies those settings into observable properties and row
 * collections. ApplyToSession and CopyTo write them back, rebuilding the conditions text and fresh
 * drawing and product lists. Commercial conditions exist both as rows and as one text block: each
 * row edit rewrites the text, and loading parses the text back into rows. Signature sizes also go
 * to user preferences, and optional delegates decide edit and global-management rights.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Delivery;

/// <summary>Pestaña Oferta: proveedor, destinatario, carta y entregables (PDF técnico / presupuesto).</summary>
public sealed partial class OfferSettingsEditorVm : ObservableObject
{
    /// <summary>
    /// The project session whose OfferPdfSettings and uploaded technical documents this editor
    /// reads and writes; the constructor requires it to be non-null.
    /// </summary>
    private readonly BudgetProjectSession _session;
    /// <summary>
    /// Optional delegate queried on every access to the edit-permission properties; when it is
    /// null, editing is allowed.
    /// </summary>
    private readonly Func<bool>? canEdit;
    /// <summary>
    /// Optional delegate for the right to save global defaults; when it is null, the right is
    /// granted.
    /// </summary>
    private readonly Func<bool>? canManageGlobals;

    /// <summary>
    /// Both permission delegates may be left out, in which case every permission check returns
    /// true.
    /// </summary>
    public OfferSettingsEditorVm(BudgetProjectSession session, Func<bool>? canEdit = null, Func<bool>? canManageGlobals = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        this.canEdit = canEdit;
        this.canManageGlobals = canManageGlobals;
    }

    /// <summary>
    /// Evaluated on each read rather than cached, so the answer follows the delegate's current
    /// state; bindings only see a change after NotifyEditAccessChanged.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    public bool CanEdit => AllowEdit;
    public bool IsReadOnly => !AllowEdit;

    /// <summary>Solo Propietario/Admin pueden guardar en la nube, template y defaults de marca.</summary>
    public bool CanManageGlobals => canManageGlobals?.Invoke() ?? true;

    /// <summary>
    /// Call this after the caller's permission state changes, because the permission properties are
    /// computed and raise no change notifications of their own.
    /// </summary>
    public void NotifyEditAccessChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanManageGlobals));
    }

    /// <summary>
    /// Radio-button adapter for the PDF template. The setter ignores false, so when WPF unchecks
    /// the previously selected button the option is not cleared; only the newly checked button
    /// writes its number.
    /// </summary>
    public bool IsTemplateOption1
    {
        get => TemplateOption == 1;
        set { if (value) TemplateOption = 1; }
    }

    public bool IsTemplateOption2
    {
        get => TemplateOption == 2;
        set { if (value) TemplateOption = 2; }
    }

    public bool IsTemplateOption3
    {
        get => TemplateOption == 3;
        set { if (value) TemplateOption = 3; }
    }

    /// <summary>Callback opcional para refrescar vista previa de Excel en la ventana.</summary>
    public Action? RequestExcelPreview { get; set; }

    /// <summary>Callback opcional para refrescar vista previa de PDF al cambiar template.</summary>
    public Action? RequestPdfPreview { get; set; }

    /// <summary>
    /// Same radio adapter pattern as the PDF template flags, applied to the Excel template option.
    /// </summary>
    public bool IsExcelTemplateOption1
    {
        get => ExcelTemplateOption == 1;
        set { if (value) ExcelTemplateOption = 1; }
    }

    public bool IsExcelTemplateOption2
    {
        get => ExcelTemplateOption == 2;
        set { if (value) ExcelTemplateOption = 2; }
    }

    public bool IsExcelTemplateOption3
    {
        get => ExcelTemplateOption == 3;
        set { if (value) ExcelTemplateOption = 3; }
    }

    /// <summary>
    /// Runs when the generated TemplateOption property changes. It refreshes all three radio flags
    /// so only the matching one reads true, then asks the window for a new PDF preview if a
    /// callback is set.
    /// </summary>
    partial void OnTemplateOptionChanged(int value)
    {
        OnPropertyChanged(nameof(IsTemplateOption1));
        OnPropertyChanged(nameof(IsTemplateOption2));
        OnPropertyChanged(nameof(IsTemplateOption3));
        RequestPdfPreview?.Invoke();
    }

    /// <summary>
    /// Same refresh for the Excel template: re-raises the three flags and invokes the Excel preview
    /// callback when one is attached.
    /// </summary>
    partial void OnExcelTemplateOptionChanged(int value)
    {
        OnPropertyChanged(nameof(IsExcelTemplateOption1));
        OnPropertyChanged(nameof(IsExcelTemplateOption2));
        OnPropertyChanged(nameof(IsExcelTemplateOption3));
        RequestExcelPreview?.Invoke();
    }

    /// <summary>
    /// Each [ObservableProperty] field generates a public property that raises PropertyChanged and
    /// calls the matching On…Changed partial method, if one exists, only when the value actually
    /// changes. This flag is true when preferences mark the data as cloud synced or carry an
    /// organization name.
    /// </summary>
    [ObservableProperty]
    private bool isCloudSynced;

    /// <summary>Carta de presentación en una sola página (codo de página tras la carta).</summary>
    [ObservableProperty]
    private bool pageBreakAfterPresentationLetter;

    // --- Proveedor ---
    [ObservableProperty]
    private string companyName = "";

    /// <summary>
    /// The field initializers here and below are defaults until LoadFromSession overwrites them
    /// from the session settings.
    /// </summary>
    [ObservableProperty]
    private string companyRut = "";

    [ObservableProperty]
    private string companyAddress = "";

    [ObservableProperty]
    private string companyPhone = "";

    [ObservableProperty]
    private string companyEmail = "";

    [ObservableProperty]
    private string companyWebsite = "";

    [ObservableProperty]
    private string logoPath = "";

    /// <summary>
    /// Stored separately from LogoPath and copied to its own setting and letterhead preference.
    /// </summary>
    [ObservableProperty]
    private string clientLogoPath = "";

    // --- Identificación oferta ---
    [ObservableProperty]
    private string cloudOrgName = "";

    /// <summary>
    /// CloudOrgName, set above, is filled only from preferences in LoadFromSession and is never
    /// written back to the session.
    /// </summary>
    [ObservableProperty]
    private string offerNumber = "";

    [ObservableProperty]
    private string revisionTag = "Rev 0";

    [ObservableProperty]
    private string offerTitle = "PRESUPUESTO INSTALACIONES ELÉCTRICAS";

    [ObservableProperty]
    private DateTime offerDate = DateTime.Today;

    // --- Destinatario ---
    [ObservableProperty]
    private string recipientName = "Sr.";

    [ObservableProperty]
    private string recipientCompany = "";

    [ObservableProperty]
    private string reference = "Presupuesto Instalaciones Eléctricas";

    // --- Carta ---
    [ObservableProperty]
    private string montajeText = "Instalaciones Eléctricas y Canalización de corrientes débiles.";

    /// <summary>
    /// PlanosHint is not part of the session settings; ImportUploadedPlanos replaces it with a
    /// status message.
    /// </summary>
    [ObservableProperty]
    private string planosHint = "Si esta lista está vacía, la carta usa los planos que subiste en Antecedentes. Cada especialidad (eléctricos, CCDD, teleco) sale solo si tiene planos.";

    [ObservableProperty]
    private string projectDuration = "18 meses";

    /// <summary>
    /// Copied to the session without range checks; this class imposes no limits on the day count.
    /// </summary>
    [ObservableProperty]
    private int validityDays = 30;

    // --- Entregable Técnico (Memoria + Cálculo + Tableros + Protecciones) ---
    [ObservableProperty]
    private int templateOption = 1;

    // --- Entregable Presupuesto (carta compacta + totales) ---
    [ObservableProperty]
    private int excelTemplateOption = 1;

    [ObservableProperty]
    private bool includeIvaNote = true;

    [ObservableProperty]
    private bool showUnitPricesInItemizado = true;

    [ObservableProperty]
    private bool showCostComponentDistribution = true;

    [ObservableProperty]
    private bool ocultarGgYUtilidadEnResumen = true;

    // --- Ámbitos ---
    [ObservableProperty]
    private string scopeText = "...";

    [ObservableProperty]
    private string exclusionsText = "...";

    /// <summary>
    /// Kept in step with the Conditions rows by SyncConditionsToText; assigning it directly does
    /// not rebuild the rows.
    /// </summary>
    [ObservableProperty]
    private string commercialConditionsText = "...";

    [ObservableProperty]
    private string normativeAssumptionsText = "...";

    [ObservableProperty]
    private string observationsText = "...";

    [ObservableProperty]
    private bool includeEquipmentBrands = true;

    [ObservableProperty]
    private string equipmentBrandsText = "...";

    [ObservableProperty]
    private bool includeDrawingList = true;

    /// <summary>Incluir carta de presentación semiformal al visualizar/imprimir el PDF.</summary>
    [ObservableProperty]
    private bool includePresentationLetter = true;

    [ObservableProperty]
    private string presentationLetterTitle = "CARTA DE PRESENTACIÓN";

    [ObservableProperty]
    private string presentationLetterText = "...";

    // --- Firma (ingeniero / contratista) ---
    [ObservableProperty]
    private string signatureName = "";

    [ObservableProperty]
    private string signatureRut = "";

    [ObservableProperty]
    private string signatureRole = "";

    [ObservableProperty]
    private string signatureRegistroSec = "";

    [ObservableProperty]
    private string signatureSecClass = "Clase A";

    [ObservableProperty]
    private string signaturePhone = "";

    [ObservableProperty]
    private string signatureEmail = "";

    [ObservableProperty]
    private string signatureImagePath = "";

    /// <summary>
    /// Signature size in millimetres. A positive value written here is also saved to the user
    /// preferences by OnSignatureWidthMmChanged and OnSignatureHeightMmChanged.
    /// </summary>
    [ObservableProperty]
    private int signatureWidthMm = 46;

    [ObservableProperty]
    private int signatureHeightMm = 16;

    // --- Defaults hint ---
    [ObservableProperty]
    private string defaultsHint = "";

    [ObservableProperty]
    private ICommand goToProjectScopeCommand;

    [ObservableProperty]
    private ICommand goToDocumentsCommand;

    /// <summary>
    /// Commercial condition rows. Each row in the collection has OnConditionRowChanged attached, so
    /// editing a row rewrites CommercialConditionsText.
    /// </summary>
    public ObservableCollection<OfferCommercialConditionRowVm> Conditions { get; } = [];

    /// <summary>
    /// Changing the selection re-raises RemoveConditionCommand so the button's enabled state is
    /// checked again.
    /// </summary>
    [ObservableProperty]
    private OfferCommercialConditionRowVm? selectedCondition;

    /// <summary>
    /// Drawing rows that go into the offer. They are rebuilt from the session on load and exported
    /// as new objects on save.
    /// </summary>
    public ObservableCollection<OfferPlanRowVm> Planos { get; } = [];

    [ObservableProperty]
    private OfferPlanRowVm? selectedPlano;

    /// <summary>
    /// Brand or product specification rows, exported to the session's Productos list.
    /// </summary>
    public ObservableCollection<OfferBrandRowVm> Marcas { get; } = [];

    [ObservableProperty]
    private OfferBrandRowVm? selectedMarca;

    /// <summary>
    /// RemoveConditionCommand builds a new RelayCommand on every read. Raising its property name
    /// makes bindings fetch a fresh instance, whose can-execute check sees the new selection.
    /// </summary>
    partial void OnSelectedConditionChanged(OfferCommercialConditionRowVm? value)
    {
        OnPropertyChanged(nameof(RemoveConditionCommand));
    }

    /// <summary>
    /// Same rebinding for RemovePlanoCommand when the selected drawing changes.
    /// </summary>
    partial void OnSelectedPlanoChanged(OfferPlanRowVm? value)
    {
        OnPropertyChanged(nameof(RemovePlanoCommand));
    }

    /// <summary>
    /// Same rebinding for RemoveMarcaCommand when the selected brand row changes.
    /// </summary>
    partial void OnSelectedMarcaChanged(OfferBrandRowVm? value)
    {
        OnPropertyChanged(nameof(RemoveMarcaCommand));
    }

    /// <summary>Cantidad de planos vigentes en Antecedentes (para botón Importar).</summary>
    public int UploadedPlanosCount =>
        OfferLetterPlanCatalog.FromUploads(_session.AntecedentesTecnicos).Count;

    /// <summary>Resumen para el badge "N planos" en Datos del proveedor.</summary>
    public string PlanosCountSummary
    {
        // The rows already in the offer take priority, then the count of drawings uploaded to the
        // session's technical documents, then a fixed text. Example: 0 rows and 4 uploads gives "4
        // plano(s) vigentes en Antecedentes".
        get
        {
            if (Planos.Count > 0)
                return $"{Planos.Count} plano(s) en oferta";
            // Recomputed through OfferLetterPlanCatalog on each read, so the value follows the
            // session's current uploads.
            var up = UploadedPlanosCount;
            if (up > 0)
                return $"{up} plano(s) vigentes en Antecedentes";
            return "Sin planos vigentes cargados";
        }
    }

    // --- Resúmenes y estados computados para DataTriggers de la UI ---

    /// <summary>Texto de estado de planos.</summary>
    public string PlanosStatusText =>
        IncludeDrawingList
            ? "Mostrando planos en la oferta"
            : "Ocultando planos en la oferta";

    /// <summary>Texto de acción del botón de toggle de planos.</summary>
    public string PlanosToggleActionText =>
        IncludeDrawingList ? "Desactivar (no mostrar)" : "Activar (mostrar)";

    /// <summary>
    /// The toolkit generates a ToggleIncludeDrawingListCommand property from this method for the
    /// toggle button.
    /// </summary>
    [RelayCommand]
    private void ToggleIncludeDrawingList()
    {
        IncludeDrawingList = !IncludeDrawingList;
    }

    /// <summary>
    /// The status and button texts are derived from IncludeDrawingList, so they are re-raised here;
    /// the count badge is refreshed along with them.
    /// </summary>
    partial void OnIncludeDrawingListChanged(bool value)
    {
        OnPropertyChanged(nameof(PlanosStatusText));
        OnPropertyChanged(nameof(PlanosToggleActionText));
        OnPropertyChanged(nameof(PlanosCountSummary));
    }

    /// <summary>
    /// Uses the raw length, whitespace included, formatted with group separators for the current
    /// culture; a blank or empty text shows "Sin especificar".
    /// </summary>
    public string ScopeSummaryText =>
        !string.IsNullOrWhiteSpace(ScopeText)
            ? $"{ScopeText.Length:N0} caracteres"
            : "Sin especificar";

    public string ExclusionsSummaryText =>
        !string.IsNullOrWhiteSpace(ExclusionsText)
            ? $"{ExclusionsText.Length:N0} caracteres"
            : "Sin especificar";

    /// <summary>
    /// With rows present it reports the row count and the length of the generated text, for example
    /// 12 rows and 1,840 characters. Without rows it falls back to the text alone.
    /// </summary>
    public string ConditionsSummaryText =>
        Conditions.Count > 0
            ? $"{Conditions.Count} condición(es) ({CommercialConditionsText.Length:N0} caracteres)"
            : (!string.IsNullOrWhiteSpace(CommercialConditionsText)
                ? $"{CommercialConditionsText.Length:N0} caracteres"
                : "Sin especificar");

    /// <summary>
    /// Keeps the scope summary badge in step with every edit of the scope text.
    /// </summary>
    partial void OnScopeTextChanged(string value)
    {
        OnPropertyChanged(nameof(ScopeSummaryText));
    }

    partial void OnExclusionsTextChanged(string value)
    {
        OnPropertyChanged(nameof(ExclusionsSummaryText));
    }

    /// <summary>
    /// Also raised from SyncConditionsToText, so the badge updates whether the text changes
    /// directly or through the rows.
    /// </summary>
    partial void OnCommercialConditionsTextChanged(string value)
    {
        OnPropertyChanged(nameof(ConditionsSummaryText));
    }

    /// <summary>
    /// Fills the editor from the session. Because the assignments go through the generated
    /// properties, they can trigger change handlers along the way: the template handlers request
    /// previews, and the signature size handlers write to preferences.
    /// </summary>
    public void LoadFromSession()
    {
        // Preferences are applied to the session settings before any field is read, so the values
        // read below already include whatever LetterheadApplicator.Apply writes.
        var prefs = UserPreferencesStore.Load();
        LetterheadApplicator.Apply(prefs, _session.OfferPdfSettings);
        IsCloudSynced = prefs.IsCloudSynced || !string.IsNullOrWhiteSpace(prefs.OrganizationName);
        // Uses the organization name when it is present; otherwise the letterhead company name.
        CloudOrgName = !string.IsNullOrWhiteSpace(prefs.OrganizationName)
            ? prefs.OrganizationName
            : prefs.LetterheadCompanyName;

        var s = _session.OfferPdfSettings;
        CompanyName = s.CompanyName;
        CompanyRut = s.CompanyRut;
        CompanyAddress = s.CompanyAddress;
        CompanyPhone = s.CompanyPhone;
        CompanyEmail = s.CompanyEmail;
        CompanyWebsite = s.CompanyWebsite;
        LogoPath = s.LogoPath;
        ClientLogoPath = s.ClientLogoPath;
        OfferNumber = s.OfferNumber;
        RevisionTag = s.RevisionTag;
        OfferTitle = s.OfferTitle;
        OfferDate = s.OfferDate;
        RecipientName = s.RecipientName;
        RecipientCompany = s.RecipientCompany;
        Reference = s.Reference;
        // A blank stored value falls back to the same default text as the field initializer.
        MontajeText = string.IsNullOrWhiteSpace(s.MontajeText)
            ? "Instalaciones Eléctricas y Canalización de corrientes débiles."
            : s.MontajeText;
        // ProjectDuration must be set before LoadConditionsFromText runs. When the default
        // conditions are loaded, their "Plazos" row takes this value, or "10 meses" if it is
        // blank.
        ProjectDuration = s.ProjectDuration;
        ValidityDays = s.ValidityDays;
        // Stored zero or negative values become 1, so one PDF radio button is always checked for
        // valid settings. Example: stored 0 → 1, stored 3 → 3.
        TemplateOption = s.TemplateOption <= 0 ? 1 : s.TemplateOption;
        ExcelTemplateOption = s.ExcelTemplateOption <= 0 ? 1 : s.ExcelTemplateOption;
        IncludeIvaNote = s.IncludeIvaNote;
        ShowUnitPricesInItemizado = s.ShowUnitPricesInItemizado;
        ShowCostComponentDistribution = s.ShowCostComponentDistribution;
        OcultarGgYUtilidadEnResumen = s.OcultarGgYUtilidadEnResumen;
        ScopeText = s.ScopeText;
        ExclusionsText = s.ExclusionsText;
        // The text is assigned first and then parsed into rows. If defaults are loaded, the sync
        // inside them overwrites this text with the rebuilt version.
        CommercialConditionsText = s.CommercialConditionsText;
        LoadConditionsFromText(CommercialConditionsText);
        NormativeAssumptionsText = s.NormativeAssumptionsText;
        ObservationsText = s.ObservationsText;
        IncludeEquipmentBrands = s.IncludeEquipmentBrands;
        EquipmentBrandsText = s.EquipmentBrandsText;
        IncludeDrawingList = s.IncludeDrawingList;
        IncludePresentationLetter = s.IncludePresentationLetter;
        PageBreakAfterPresentationLetter = s.PageBreakAfterPresentationLetter;
        PresentationLetterTitle = s.PresentationLetterTitle;
        PresentationLetterText = s.PresentationLetterText;
        // Cargar campos de firma
        SignatureName = s.SignatureName;
        SignatureRut = s.SignatureRut;
        SignatureRole = s.SignatureRole;
        SignatureRegistroSec = s.SignatureRegistroSec;
        // A blank class falls back to "Clase A", matching the field default.
        SignatureSecClass = string.IsNullOrWhiteSpace(s.SignatureSecClass) ? "Clase A" : s.SignatureSecClass;
        SignaturePhone = s.SignaturePhone;
        SignatureEmail = s.SignatureEmail;
        SignatureImagePath = s.SignatureImagePath;

        // --- Cargar dimensiones persistentes desde preferencias ---
        int width = s.SignatureWidthMm;
        // The session value wins when it is positive; otherwise the preference value is used.
        // Example: session 0, preference 50 → 50.
        if (width <= 0 && prefs.ProfessionalSignatureWidthMm > 0)
            width = prefs.ProfessionalSignatureWidthMm;

        // Same fallback for the height, checked independently of the width.
        int height = s.SignatureHeightMm;
        if (height <= 0 && prefs.ProfessionalSignatureHeightMm > 0)
            height = prefs.ProfessionalSignatureHeightMm;

        // Si no hay valores guardados, poner padrones Chile (46x16 mm)
        SignatureWidthMm = width <= 0 ? 46 : width;
        SignatureHeightMm = height <= 0 ? 16 : height;

        DefaultsHint = "";
        // Rows are rebuilt from the session lists, replacing any rows added before this load.
        LoadPlanos(s.Planos);
        LoadMarcas(s.Productos);
        // Re-raises the permission properties so bindings reflect the delegates' current answers
        // after a reload.
        NotifyEditAccessChanged();

        // Notificar al badge de cobertura que el count pudo cambiar.
        OnPropertyChanged(nameof(PlanosCountSummary));
        // IncludeDrawingList raises its handler only when its value changes, so these texts are
        // raised here explicitly to cover a reload that leaves it unchanged.
        OnPropertyChanged(nameof(PlanosStatusText));
        OnPropertyChanged(nameof(PlanosToggleActionText));
    }

    /// <summary>
    /// Writes the editor back into the session's settings object. Nothing is written when editing
    /// is not allowed.
    /// </summary>
    public void ApplyToSession()
    {
        if (!AllowEdit) return;

        var s = _session.OfferPdfSettings;
        s.CompanyName = CompanyName;
        s.CompanyRut = CompanyRut;
        s.CompanyAddress = CompanyAddress;
        s.CompanyPhone = CompanyPhone;
        s.CompanyEmail = CompanyEmail;
        s.CompanyWebsite = CompanyWebsite;
        s.LogoPath = LogoPath;
        s.ClientLogoPath = ClientLogoPath;
        s.OfferNumber = OfferNumber;
        s.RevisionTag = RevisionTag;
        s.OfferTitle = OfferTitle;
        s.OfferDate = OfferDate;
        s.RecipientName = RecipientName;
        s.RecipientCompany = RecipientCompany;
        s.Reference = Reference;
        s.MontajeText = MontajeText;
        s.ProjectDuration = ProjectDuration;
        s.ValidityDays = ValidityDays;
        s.TemplateOption = TemplateOption;
        s.ExcelTemplateOption = ExcelTemplateOption;
        s.IncludeIvaNote = IncludeIvaNote;
        s.ShowUnitPricesInItemizado = ShowUnitPricesInItemizado;
        s.ShowCostComponentDistribution = ShowCostComponentDistribution;
        s.OcultarGgYUtilidadEnResumen = OcultarGgYUtilidadEnResumen;
        s.ScopeText = ScopeText;
        s.ExclusionsText = ExclusionsText;
        // Rebuilds the conditions text from the current rows first, so the session gets the text
        // that matches the table.
        SyncConditionsToText();
        s.CommercialConditionsText = CommercialConditionsText;
        s.NormativeAssumptionsText = NormativeAssumptionsText;
        s.ObservationsText = ObservationsText;
        s.IncludeEquipmentBrands = IncludeEquipmentBrands;
        s.EquipmentBrandsText = EquipmentBrandsText;
        s.IncludeDrawingList = IncludeDrawingList;
        s.IncludePresentationLetter = IncludePresentationLetter;
        s.PageBreakAfterPresentationLetter = PageBreakAfterPresentationLetter;
        s.PresentationLetterTitle = PresentationLetterTitle;
        s.PresentationLetterText = PresentationLetterText;
        s.SignatureName = SignatureName;
        s.SignatureRut = SignatureRut;
        s.SignatureRole = SignatureRole;
        s.SignatureRegistroSec = SignatureRegistroSec;
        s.SignatureSecClass = SignatureSecClass;
        s.SignaturePhone = SignaturePhone;
        s.SignatureEmail = SignatureEmail;
        s.SignatureImagePath = SignatureImagePath;
        s.SignatureWidthMm = SignatureWidthMm;
        s.SignatureHeightMm = SignatureHeightMm;

        // --- GUARDAR dimensiones en preferencias globales (para reutilizar en otros proyectos) ---
        if (SignatureWidthMm > 0 && SignatureHeightMm > 0)
        {
            SaveSignatureDimensionsToPreferences(SignatureWidthMm, SignatureHeightMm);
        }

        // New lists of new row objects are assigned, so the session does not share row instances
        // with the editor.
        s.Planos = ExportPlanos();
        s.Productos = ExportProductos();
    }

    /// <summary>
    /// Each positive width, for example every value typed into a bound field, is saved right away;
    /// zero or negative values are not saved.
    /// </summary>
    partial void OnSignatureWidthMmChanged(int value)
    {
        if (value > 0)
            SaveSignatureDimensionsToPreferences(value, SignatureHeightMm);
    }

    /// <summary>
    /// Same as the width handler; the current width is passed along but only saved if it is
    /// positive and has changed.
    /// </summary>
    partial void OnSignatureHeightMmChanged(int value)
    {
        if (value > 0)
            SaveSignatureDimensionsToPreferences(SignatureWidthMm, value);
    }

    /// <summary>
    /// Guarda las dimensiones de firma en el archivo de preferencias del usuario
    /// para que persistan entre proyectos.
    /// </summary>
    private static void SaveSignatureDimensionsToPreferences(int width, int height)
    {
        // Loads the preferences, updates only positive values that differ, and saves only when
        // something changed. Example: stored 46 × 16, new 50 × 16 → only the width is updated and
        // one save happens.
        try
        {
            var prefs = UserPreferencesStore.Load();
            bool changed = false;

            if (width > 0 && prefs.ProfessionalSignatureWidthMm != width)
            {
                prefs.ProfessionalSignatureWidthMm = width;
                changed = true;
            }

            if (height > 0 && prefs.ProfessionalSignatureHeightMm != height)
            {
                prefs.ProfessionalSignatureHeightMm = height;
                changed = true;
            }

            if (changed)
            {
                UserPreferencesStore.Save(prefs);
            }
        }
        catch
        {
            // Ignorar errores al guardar - no interrumpir el flujo principal
        }
    }

    /// <summary>
    /// A new command is created on each read; its can-execute check reads CanManageGlobals.
    /// </summary>
    public ICommand SaveAsDefaultsCommand =>
        new RelayCommand(SaveAsDefaults, () => CanManageGlobals);

    /// <summary>
    /// Copies provider and signature data into the user preferences as defaults for other projects.
    /// The method checks CanManageGlobals again, so direct calls are gated too.
    /// </summary>
    public void SaveAsDefaults()
    {
        if (!CanManageGlobals) return;

        var prefs = UserPreferencesStore.Load();
        prefs.LetterheadCompanyName = CompanyName;
        // The company name goes to both the letterhead and the corporate theme preferences.
        prefs.CorporateTheme.CompanyName = CompanyName;
        prefs.LetterheadRut = CompanyRut;
        prefs.LetterheadAddress = CompanyAddress;
        prefs.LetterheadPhone = CompanyPhone;
        prefs.LetterheadEmail = CompanyEmail;
        prefs.LetterheadWebsite = CompanyWebsite;
        prefs.LetterheadLogoPath = LogoPath;
        prefs.LetterheadClientLogoPath = ClientLogoPath;
        prefs.ProfessionalName = SignatureName;
        prefs.ProfessionalRut = SignatureRut;
        prefs.ProfessionalRole = SignatureRole;
        prefs.ProfessionalRegistroSec = SignatureRegistroSec;
        prefs.ProfessionalSignatureImagePath = SignatureImagePath;
        prefs.ProfessionalPhone = SignaturePhone;
        prefs.ProfessionalEmail = SignatureEmail;
        prefs.ProfessionalSecClass = SignatureSecClass;
        // Sizes are saved as they are, including zero; SaveSignatureDimensionsToPreferences, by
        // contrast, skips values that are not positive.
        prefs.ProfessionalSignatureWidthMm = SignatureWidthMm;
        prefs.ProfessionalSignatureHeightMm = SignatureHeightMm;
        UserPreferencesStore.Save(prefs);
        DefaultsHint = "Guardado. Los proyectos sin estos datos usarán estos valores.";
    }

    /// <summary>
    /// Same field mapping as ApplyToSession, but it targets a settings object supplied by the
    /// caller, does not check edit access, and does not touch signature size preferences.
    /// </summary>
    public void CopyTo(global::MileTo.OfferPdfSettings settings)
    {
        settings.CompanyName = CompanyName;
        settings.CompanyRut = CompanyRut;
        settings.CompanyAddress = CompanyAddress;
        settings.CompanyPhone = CompanyPhone;
        settings.CompanyEmail = CompanyEmail;
        settings.CompanyWebsite = CompanyWebsite;
        settings.LogoPath = LogoPath;
        settings.ClientLogoPath = ClientLogoPath;
        settings.OfferNumber = OfferNumber;
        settings.RevisionTag = RevisionTag;
        settings.OfferTitle = OfferTitle;
        settings.OfferDate = OfferDate;
        settings.RecipientName = RecipientName;
        settings.RecipientCompany = RecipientCompany;
        settings.Reference = Reference;
        settings.MontajeText = MontajeText;
        settings.ProjectDuration = ProjectDuration;
        settings.ValidityDays = ValidityDays;
        settings.TemplateOption = TemplateOption;
        settings.ExcelTemplateOption = ExcelTemplateOption;
        settings.IncludeIvaNote = IncludeIvaNote;
        settings.ShowUnitPricesInItemizado = ShowUnitPricesInItemizado;
        settings.ShowCostComponentDistribution = ShowCostComponentDistribution;
        settings.OcultarGgYUtilidadEnResumen = OcultarGgYUtilidadEnResumen;
        settings.ScopeText = ScopeText;
        settings.ExclusionsText = ExclusionsText;
        // This also rewrites the editor's own CommercialConditionsText before copying it.
        SyncConditionsToText();
        settings.CommercialConditionsText = CommercialConditionsText;
        settings.NormativeAssumptionsText = NormativeAssumptionsText;
        settings.ObservationsText = ObservationsText;
        settings.IncludeEquipmentBrands = IncludeEquipmentBrands;
        settings.EquipmentBrandsText = EquipmentBrandsText;
        settings.IncludeDrawingList = IncludeDrawingList;
        settings.IncludePresentationLetter = IncludePresentationLetter;
        settings.PageBreakAfterPresentationLetter = PageBreakAfterPresentationLetter;
        settings.PresentationLetterTitle = PresentationLetterTitle;
        settings.PresentationLetterText = PresentationLetterText;
        settings.SignatureName = SignatureName;
        settings.SignatureRut = SignatureRut;
        settings.SignatureRole = SignatureRole;
        settings.SignatureRegistroSec = SignatureRegistroSec;
        settings.SignatureSecClass = SignatureSecClass;
        settings.SignaturePhone = SignaturePhone;
        settings.SignatureEmail = SignatureEmail;
        settings.SignatureImagePath = SignatureImagePath;
        settings.SignatureWidthMm = SignatureWidthMm;
        settings.SignatureHeightMm = SignatureHeightMm;
        settings.Planos = ExportPlanos();
        settings.Productos = ExportProductos();
    }

    /// <summary>
    /// Each of these command properties returns a new RelayCommand on every read.
    /// </summary>
    public ICommand AddConditionCommand => new RelayCommand(AddCondition);
    public ICommand RemoveConditionCommand => new RelayCommand(RemoveCondition, () => SelectedCondition != null);
    public ICommand LoadDefaultConditionsCommand => new RelayCommand(LoadDefaultConditions);

    /// <summary>
    /// Appends a placeholder row, attaches the sync handler, and rewrites the conditions text so it
    /// includes the new row. The selection finally moves to the first row.
    /// </summary>
    private void AddCondition()
    {
        var item = new OfferCommercialConditionRowVm { Concepto = "Nueva condición", Detalle = "" };
        HookCondition(item);

        Conditions.Add(item);
        SelectedCondition = item;
        SyncConditionsToText();
        SelectedCondition = Conditions.FirstOrDefault();
    }

    /// <summary>
    /// Detaches the handler before removal, so later edits to the removed row object no longer
    /// rewrite the text.
    /// </summary>
    private void RemoveCondition()
    {
        if (SelectedCondition != null)
        {
            SelectedCondition.PropertyChanged -= OnConditionRowChanged;
            Conditions.Remove(SelectedCondition);
            SyncConditionsToText();
        }
    }

    /// <summary>
    /// Replaces all rows with the built-in default set. Handlers are detached first, because
    /// clearing the collection leaves the old rows still subscribed.
    /// </summary>
    public void LoadDefaultConditions()
    {
        foreach (var c in Conditions) c.PropertyChanged -= OnConditionRowChanged;
        Conditions.Clear();
        // Concept–detail pairs. Only "Plazos" is dynamic: it uses the project duration, or "10
        // meses" when that is blank.
        var defaults = new[]
        {
            ("Monto", "De acuerdo con valor Neto Indicado en Oferta Comercial"),
            ("Impuestos", "Se debe agregar 19% IVA"),
            ("Moneda del Contrato", "El contrato será firmado en Unidades de Fomento (UF)"),
            ("Anticipo", "15 % Contado contra entrega de póliza de garantía"),
            ("Saldo", "Estados de Pago Mensuales conforme a avances (Pago a 30 días de recepción de factura); se considera el pago de intereses -máximo convencional- por pagos fuera de plazos establecidos."),
            ("Suministro de Equipos", "Todos los equipos de la presente oferta serán facturados y cobrados al 100% del suministro, de acuerdo con el programa oficial de Obra y Contrato."),
            ("Plazos", string.IsNullOrWhiteSpace(ProjectDuration) ? "10 meses" : ProjectDuration),
            ("Póliza de Garantía", "15% Por Anticipo · 5% Por concepto de Fiel Cumplimiento de contrato."),
            ("Retenciones", "5% de Cada Estado de Pago hasta enterar un 5% del monto total de la oferta."),
            ("Devolución de Retenciones", "Canjeable por póliza de garantía a la Recepción Provisoria de la obra, con vigencia hasta un año después de terminada la obra."),
            ("Multas", "0,1% (1 por mil) Por cada día de atraso imputable a la empresa contratista, con tope del 5% del monto del contrato. Carácter compensatorio y avalúo anticipado de perjuicios."),
            ("Gastos Generales y Obras Extraordinarias", "Cobro proporcional de GG si la obra se extiende por causas no imputables; aumentos/disminuciones sobre 5% reevaluados entre las partes. Obras extraordinarias solo con aprobación formal previa.")
        };
        // Each row is hooked before it is added, so later edits keep the text in step.
        foreach (var (c, d) in defaults)
        {
            var item = new OfferCommercialConditionRowVm { Concepto = c, Detalle = d };
            HookCondition(item);
            Conditions.Add(item);
        }
        // Rewrites CommercialConditionsText from the new rows, overwriting any previous text.
        SyncConditionsToText();
    }

    /// <summary>
    /// Subscribes the shared handler. Every hooked row must be unhooked before it leaves the
    /// collection, as RemoveCondition and the load methods do.
    /// </summary>
    private void HookCondition(OfferCommercialConditionRowVm row)
    {
        row.PropertyChanged += OnConditionRowChanged;
    }

    /// <summary>
    /// Any property change on a row, whichever property it is, rebuilds the whole conditions text.
    /// </summary>
    private void OnConditionRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncConditionsToText();
    }

    /// <summary>
    /// Builds one line per row as "Concepto: Detalle", or just the detail when the concept is
    /// blank. Rows with both parts blank are skipped. The trailing line break is trimmed. Example:
    /// rows (Anticipo, 15 %) and ("", Nota) give "Anticipo: 15 %", a line break, and "Nota".
    /// </summary>
    public void SyncConditionsToText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in Conditions)
        {
            if (!string.IsNullOrWhiteSpace(c.Concepto) || !string.IsNullOrWhiteSpace(c.Detalle))
            {
                if (!string.IsNullOrWhiteSpace(c.Concepto))
                    sb.AppendLine($"{c.Concepto.Trim()}: {c.Detalle.Trim()}");
                else
                    sb.AppendLine(c.Detalle.Trim());
            }
        }
        CommercialConditionsText = sb.ToString().TrimEnd();
        OnPropertyChanged(nameof(ConditionsSummaryText));
    }

    /// <summary>
    /// Inverse of SyncConditionsToText. It splits the text into lines and creates one hooked row
    /// per non-blank line.
    /// </summary>
    private void LoadConditionsFromText(string? text)
    {
        foreach (var c in Conditions) c.PropertyChanged -= OnConditionRowChanged;
        Conditions.Clear();

        // An empty or blank text, or the "..." placeholder, loads the default set instead of
        // parsing.
        if (string.IsNullOrWhiteSpace(text) || text == "...")
        {
            LoadDefaultConditions();
            return;
        }

        // Removing carriage returns lets both CRLF and LF text split on line feeds.
        var lines = text.Replace("\r", "").Split('\n');
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var idx = line.IndexOf(':');
            OfferCommercialConditionRowVm item;
            // Only the first colon splits the line, and only when it is not the first character.
            // "Multas: 0,1%: x" gives concept "Multas" and detail "0,1%: x", while ":x" becomes a
            // detail-only row.
            if (idx > 0)
            {
                item = new OfferCommercialConditionRowVm
                {
                    Concepto = line.Substring(0, idx).Trim(),
                    Detalle = line.Substring(idx + 1).Trim()
                };
            }
            else
            {
                item = new OfferCommercialConditionRowVm
                {
                    Concepto = "",
                    Detalle = line.Trim()
                };
            }
            HookCondition(item);
            Conditions.Add(item);
        }

        // Only reachable when every line was blank; defaults are loaded then, just as for empty
        // text.
        if (Conditions.Count == 0)
        {
            LoadDefaultConditions();
            return;
        }

        // The defaults branches return early, so this selection only happens for parsed rows.
        SelectedCondition = Conditions.FirstOrDefault();
    }

    // --- Planos ---

    public ICommand AddPlanoCommand => new RelayCommand(AddPlano);
    public ICommand RemovePlanoCommand => new RelayCommand(RemovePlano, () => SelectedPlano != null);
    public ICommand ImportUploadedPlanosCommand => new RelayCommand(ImportUploadedPlanos);

    /// <summary>
    /// Replaces the current drawing rows with the drawings the catalog finds among the session's
    /// uploads. When none are found, it sets a hint and leaves the rows unchanged.
    /// </summary>
    private void ImportUploadedPlanos()
    {
        var imported = OfferLetterPlanCatalog.FromUploads(_session.AntecedentesTecnicos);
        if (imported.Count == 0)
        {
            PlanosHint = "No hay planos vigentes en Antecedentes. Súbelos en Planos y antecedentes, o agrégalos aquí.";
            return;
        }

        // Reemplaza lo que haya escrito antes con los planos cargados (con revisión /REV X y disciplina).
        Planos.Clear();
        foreach (var p in imported)
            Planos.Add(new OfferPlanRowVm
            {
                Codigo = p.Codigo,
                Revision = p.Revision,
                Descripcion = p.Descripcion,
                Disciplina = p.Disciplina
            });

        // Turns the drawing list on. If it was already on, no change handler runs, which is why
        // the count badge is raised explicitly at the end.
        IncludeDrawingList = true;
        PlanosHint = $"{imported.Count:N0} planos traídos. Eléctricos, corrientes débiles y teleco salen en secciones distintas. " +
                     "Si no quieres imprimirlos, desmarca el listado.";
        // Needed because adding to Planos raises no notification for the computed summary.
        OnPropertyChanged(nameof(PlanosCountSummary));
    }

    private void AddPlano()
    {
        // New rows start with the "Electricidad" discipline and become the selection, so a bound
        // detail editor shows them.
        var item = new OfferPlanRowVm { Disciplina = "Electricidad" };
        Planos.Add(item);
        SelectedPlano = item;
    }

    private void RemovePlano()
    {
        if (SelectedPlano != null) Planos.Remove(SelectedPlano);
    }

    /// <summary>
    /// Copies the session rows into new editor rows; it clears first, so calling it again replaces
    /// the rows instead of appending.
    /// </summary>
    private void LoadPlanos(IEnumerable<global::MileTo.OfferPlanReferenceRow> source)
    {
        Planos.Clear();
        foreach (var p in source)
            Planos.Add(new OfferPlanRowVm { Codigo = p.Codigo, Revision = p.Revision, Descripcion = p.Descripcion, Disciplina = p.Disciplina });
    }

    /// <summary>
    /// Maps the editor rows back to session rows, one for one and in collection order.
    /// </summary>
    private List<global::MileTo.OfferPlanReferenceRow> ExportPlanos() =>
        Planos.Select(p => new global::MileTo.OfferPlanReferenceRow
        {
            Codigo = p.Codigo,
            Revision = p.Revision,
            Descripcion = p.Descripcion,
            Disciplina = p.Disciplina
        }).ToList();

    // --- Marcas ---

    public ICommand AddMarcaCommand => new RelayCommand(AddMarca);
    public ICommand RemoveMarcaCommand => new RelayCommand(RemoveMarca, () => SelectedMarca != null);

    /// <summary>
    /// New brand rows start with an empty category and are selected right away.
    /// </summary>
    private void AddMarca()
    {
        var item = new OfferBrandRowVm { Categoria = "" };
        Marcas.Add(item);
        SelectedMarca = item;
    }

    private void RemoveMarca()
    {
        if (SelectedMarca != null) Marcas.Remove(SelectedMarca);
    }

    /// <summary>
    /// Copies category, brand and specification from each session row into a new editor row,
    /// replacing the previous rows.
    /// </summary>
    private void LoadMarcas(IEnumerable<global::MileTo.OfferProductSpecificationRow> source)
    {
        Marcas.Clear();
        foreach (var m in source)
            Marcas.Add(new OfferBrandRowVm { Categoria = m.Categoria, Marca = m.Marca, Especificacion = m.Especificacion });
    }

    /// <summary>
    /// Builds a fresh list of product rows in the same order as Marcas, for ApplyToSession and
    /// CopyTo.
    /// </summary>
    private List<global::MileTo.OfferProductSpecificationRow> ExportProductos() =>
        Marcas.Select(m => new global::MileTo.OfferProductSpecificationRow
        {
            Categoria = m.Categoria,
            Marca = m.Marca,
            Especificacion = m.Especificacion
        }).ToList();
}
