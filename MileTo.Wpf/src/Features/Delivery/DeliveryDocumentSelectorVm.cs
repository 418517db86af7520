/*
 * Builds the fixed list of deliverable documents the user can tick, and turns the current session
 * plus the saved user preferences into an export context. Each item is stored in Documents and
 * also in exactly one of PrimaryDocuments or OptionalDocuments, so both grouped views share the
 * same instances and the same selection state. Each item's SelectionChanged is forwarded as one
 * selector-level event. GetSelectedDocumentIds reads the ticks in Documents order.
 * GetSelectedContext snapshots the session and asks the dashboard presenter for page state. It
 * applies the letterhead to a JSON copy of the offer settings, which then replaces the settings in
 * the snapshot.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Delivery;

/// <summary>
/// Represents a selectable document output in the delivery panel.
/// Each item wraps a document type with descriptive text and format hint.
/// </summary>
public sealed class DeliveryDocumentItemVm : INotifyPropertyChanged
{
    /// <summary>
    /// Writes the backing field rather than the IsSelected setter, so a default selection raises
    /// neither PropertyChanged nor SelectionChanged.
    /// </summary>
    public DeliveryDocumentItemVm(string id, string title, string description, string formatHint, bool isPrimary = false, bool isDefaultSelected = false)
    {
        Id = id;
        Title = title;
        Description = description;
        FormatHint = formatHint;
        IsPrimary = isPrimary;
        _isSelected = isDefaultSelected;
    }

    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string FormatHint { get; }
    public bool IsPrimary { get; }
    /// <summary>
    /// Backing field for IsSelected, seeded from isDefaultSelected in the constructor.
    /// </summary>
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Writing the same value returns early, so ticking an already ticked item raises no
            // events.
            if (_isSelected == value) return;
            _isSelected = value;
            // The checkbox follows a selection set in code (presets, select all/none).
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // Raised after PropertyChanged and carries no payload, so listeners must read
            // IsSelected or the selector's lists to learn the new state.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The selector subscribes to this in AddDoc to relay any item change as its own
    /// SelectionChanged.
    /// </summary>
    public event EventHandler? SelectionChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Manages document output selection with primary/secondary grouping.
/// </summary>
public sealed class DeliveryDocumentSelectorVm
{
    /// <summary>
    /// Used only by GetSelectedContext to turn a session snapshot into page state.
    /// </summary>
    private readonly DashboardPresenter dashboard;

    /// <summary>
    /// Holds all ten items in the order they are added; this order sets the order of
    /// GetSelectedDocumentIds and so the order of ExportAllAsync.
    /// </summary>
    public ObservableCollection<DeliveryDocumentItemVm> Documents { get; } = new();
    /// <summary>
    /// Four items have isPrimary set; only OfferLetter and ResumenExcel start selected.
    /// </summary>
    public ObservableCollection<DeliveryDocumentItemVm> PrimaryDocuments { get; } = new();
    /// <summary>
    /// The six secondary items, all unselected at start.
    /// </summary>
    public ObservableCollection<DeliveryDocumentItemVm> OptionalDocuments { get; } = new();

    public DeliveryDocumentSelectorVm(DashboardPresenter dashboard)
    {
        // Ids below must match the exact strings in DeliveryPreviewService.ExportSingleAsync; an
        // id it does not know produces a failed result rather than a file.
        this.dashboard = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
        // Primary documents (shown first, default selected)
        AddDoc(new DeliveryDocumentItemVm("OfferLetter", "Carta de oferta PDF",
            "Carta formal de presentación (1-2 págs) con logo, alcances, planos de referencia y valor total.",
            "PDF", isPrimary: true, isDefaultSelected: true));
        AddDoc(new DeliveryDocumentItemVm("ResumenExcel", "Resumen presupuesto Excel",
            "Hoja de cotización mandante en formato Excel con partidas, fórmulas vivas e IVA.",
            "XLSX", isPrimary: true, isDefaultSelected: true));
        // Primary optional: economic detail (off by default, user toggles)
        AddDoc(new DeliveryDocumentItemVm("PartidasAbiertasExcel", "Presupuesto con partidas abiertas Excel",
            "Desglose detallado partida por partida con sus materiales, cubicación y fórmulas vivas (formato DETALLE).",
            "XLSX", isPrimary: true))
            ;
        AddDoc(new DeliveryDocumentItemVm("LetterDocx", "Carta de oferta Word",
            "Carta de oferta formal en formato DOCX editable para el mandante.",
            "DOCX", isPrimary: true))
            ;

        // Secondary documents (optional, default off)
        AddDoc(new DeliveryDocumentItemVm("OfferPdf", "Dossier completo de oferta PDF",
            "Dossier formal de 5-15+ págs con portada institucional, gráficos de costos, áreas e itemizado completo.",
            "PDF"));
        AddDoc(new DeliveryDocumentItemVm("ResumenPdf", "Resumen ejecutivo mandante PDF",
            "Hoja de cotización oficial para el mandante en formato PDF cerrado (no editable).",
            "PDF"));
        AddDoc(new DeliveryDocumentItemVm("ControlExcel", "Excel interno de control",
            "Libro de control con trazabilidad completa, itemizado y cubicación.",
            "XLSX"));
        AddDoc(new DeliveryDocumentItemVm("MemoriaExcel", "Memoria cubicación Excel",
            "Detalle técnico de cubicación en formato Excel.",
            "XLSX"));
        AddDoc(new DeliveryDocumentItemVm("MemoriaPdf", "Memoria cubicación PDF",
            "Detalle técnico de cubicación en formato PDF.",
            "PDF"));
        AddDoc(new DeliveryDocumentItemVm("ReporteCSEC", "Reporte técnico C.SEC",
            "Reporte de tableros, circuitos, parámetros y materiales.",
            "XLSX"));
    }

    /// <summary>
    /// Registration must go through this method so that each item lands in both the full list and
    /// one group and gets its event relayed.
    /// </summary>
    private void AddDoc(DeliveryDocumentItemVm doc)
    {
        Documents.Add(doc);
        if (doc.IsPrimary)
            PrimaryDocuments.Add(doc);
        else
            OptionalDocuments.Add(doc);
        // The relayed event uses the selector as sender, so a listener cannot tell which item
        // changed.
        doc.SelectionChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires once per actual change of any item's IsSelected, including changes made in code.
    /// </summary>
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Builds an ExportProjectContext from the current session and selected options.
    /// </summary>
    public ExportProjectContext GetSelectedContext(BudgetProjectSession session)
    {
        // All later edits, such as replacing the offer settings, are made on this snapshot.
        var data = session.CreateSnapshot();
        // The dirty flag and state version go along with the data so the presenter can build page
        // state for this exact session state.
        var pageState = dashboard.BuildPageState(data, session.IsDirty, session.StateVersion);
        // Preferences are reloaded on every call, so letterhead, theme and template changes saved
        // since the last call are picked up.
        var prefs = MileTo.Infrastructure.UserPreferencesStore.Load();
        // A project without offer settings gets a new default instance; otherwise a JSON copy is
        // used, so Apply below writes to the copy and not to the original object.
        var offer = data.Proyecto.OfertaPdf != null ? CloneOfferSettings(data.Proyecto.OfertaPdf) : new OfferPdfSettings();
        LetterheadApplicator.Apply(prefs, offer);
        // The prepared settings replace the snapshot's own, so exporters reading ctx.Data see the
        // letterhead already applied.
        data.Proyecto.OfertaPdf = offer;

        var review = pageState.Alerts;
        // Issues are copied into a new list, so later changes to the page state's list do not
        // change the review the export sees.
        var reviewCopy = new FinalReviewSummary
        {
            Issues = review.Issues.ToList()
        };

        // Theme and template settings are copied field by field from preferences into
        // export-specific types; a null OrderedFields becomes an empty list.
        var ctx = new ExportProjectContext
        {
            Data = data,
            CurrentProjectPath = session.CurrentProjectPath,
            ExportedBy = session.CurrentUserName,
            ExportedAt = AppClock.Now,
            OfferNetAmountUf = pageState.Cost.TotalVentaNetoUf,
            ReviewSummary = reviewCopy,
            CorporateTheme = new ExportCorporateThemeSettings
            {
                Enabled = prefs.CorporateTheme.Enabled,
                Name = prefs.CorporateTheme.Name,
                CompanyName = prefs.CorporateTheme.CompanyName,
                LogoPath = prefs.CorporateTheme.LogoPath,
                PrimaryHex = prefs.CorporateTheme.PrimaryHex,
                AccentHex = prefs.CorporateTheme.AccentHex,
                BackgroundHex = prefs.CorporateTheme.BackgroundHex,
                FontFamily = prefs.CorporateTheme.FontFamily
            },
            ReportTemplate = new ExportReportTemplateSettings
            {
                TemplateName = prefs.ReportTemplate.TemplateName,
                CoverTitle = prefs.ReportTemplate.CoverTitle,
                CoverSubtitle = prefs.ReportTemplate.CoverSubtitle,
                ShowDraftWatermark = prefs.ReportTemplate.ShowDraftWatermark,
                ShowCover = prefs.ReportTemplate.ShowCover,
                ShowExecutiveSummary = prefs.ReportTemplate.ShowExecutiveSummary,
                ShowItemizedDetail = prefs.ReportTemplate.ShowItemizedDetail,
                ShowCubicacionDetail = prefs.ReportTemplate.ShowCubicacionDetail,
                ShowPriceValidity = prefs.ReportTemplate.ShowPriceValidity,
                ShowTermsAndConditions = prefs.ReportTemplate.ShowTermsAndConditions,
                ShowCoverTraceability = prefs.ReportTemplate.ShowCoverTraceability,
                OrderedFields = prefs.ReportTemplate.OrderedFields?.ToList() ?? new List<string>()
            }
        };

        return ctx;
    }

    /// <summary>
    /// Example: with only OfferLetter and ReporteCSEC ticked this returns ["OfferLetter",
    /// "ReporteCSEC"] in Documents order; with nothing ticked it returns an empty array.
    /// </summary>
    public string[] GetSelectedDocumentIds() =>
        Documents.Where(d => d.IsSelected).Select(d => d.Id).ToArray();

    /// <summary>
    /// A serialize-then-deserialize round trip copies the serializable public state; a null result
    /// from deserialization falls back to default settings.
    /// </summary>
    private static OfferPdfSettings CloneOfferSettings(OfferPdfSettings src)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(src);
        return System.Text.Json.JsonSerializer.Deserialize<OfferPdfSettings>(json) ?? new OfferPdfSettings();
    }
}
