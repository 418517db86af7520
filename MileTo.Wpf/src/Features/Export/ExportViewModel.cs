/*
 * Drives the export page. It reads the open project's session into display totals, alerts and
 * scope choices, edits offer settings, generates live previews and starts exports. Refresh
 * rebuilds all bound state with live preview suppressed, then loads one preview. Editor property
 * changes, document selection and wizard step changes feed ScheduleLivePreview, which either loads
 * at once or debounces. Previews and exports both start from BuildContext, which layers the
 * project's offer settings, letterhead preferences and editor values. Each export goes through
 * ExportExecutionCoordinator, gated by EnsureExportAllowedAsync, which checks permission,
 * read-only state and the price-freeze decision.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MileTo.Infrastructure;
using MileTo.Wpf.Controls.ExcelPreview;
using MileTo.Wpf.Features.Delivery;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Export;

/// <summary>
/// The session passed to the base constructor is also kept in a field here; OnSessionChanged,
/// overridden below, reruns Refresh on the UI dispatcher.
/// </summary>
public sealed class ExportViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    /// <summary>Binding estable entre ExportScopeMode.Area y la selección de la lista.</summary>
    private const string ScopeAreaLabel = "Área";

    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    private readonly IPermissionService permissions;
    private readonly DashboardPresenter dashboard;
    private readonly ExportPresenter exportPresenter;
    private readonly ProjectAuditRecorder audit;
    private readonly MileTo.Wpf.Infrastructure.IFileDialogService fileDialog;
    private readonly MileTo.Wpf.Infrastructure.IFileOpenService fileOpener;
    private readonly IPdfProjectExporter pdfExporter;
    private readonly IOfferLetterPdfExporter offerLetterExporter;
    private readonly IExcelProjectExporter excelExporter;
    private readonly IPresentationLetterDocxExporter wordLetterExporter;
    private readonly ICubicacionReportExcelExporter cubReportExcel;
    private readonly ICubicacionReportPdfExporter cubReportPdf;
    private readonly ICubicacionSCReportExcelExporter cubScReportExcel;
    private readonly IProjectRepository projectRepo;
    /// <summary>
    /// Optional. When it is null, OpenProjectCommand and the navigation commands are disabled, and
    /// SaveOfferSettingsAsync skips the project save but still shows its success notice.
    /// </summary>
    private readonly MileTo.Wpf.Shell.IShellNavigationHost? shell;
    /// <summary>
    /// Built in the constructor from the same exporter services plus the file dialog and
    /// repository. It carries out every export command, package delivery, image pick and folder
    /// open that this class delegates.
    /// </summary>
    private readonly ExportExecutionCoordinator executionCoordinator;
    private readonly RelayCommand refreshCommand;
    private readonly RelayCommand exportOfferPdfCommand;
    private readonly RelayCommand exportExcelCommand;
    private readonly RelayCommand exportLetterCommand;
    private readonly RelayCommand exportMemoriaExcelCommand;
    private readonly RelayCommand exportMemoriaPdfCommand;
    private readonly RelayCommand exportScTechnicalReportCommand;
    private readonly RelayCommand exportJsonCommand;
    private readonly RelayCommand exportPackageCommand;
    private readonly RelayCommand previewOfferCommand;
    private readonly RelayCommand showPdfPreviewCommand;
    private readonly RelayCommand showExcelPreviewCommand;
    /// <summary>
    /// Built in the constructor from the exporters. It produces the preview file for
    /// LoadPreviewDocumentAsync and is also handed to the coordinator during package delivery.
    /// </summary>
    private readonly MileTo.Wpf.Features.Delivery.DeliveryPreviewService previewService;

    // Timer para la vista previa en vivo con debounce de 400ms tras cualquier campo editado
    private System.Windows.Threading.DispatcherTimer? livePreviewTimer;
    /// <summary>
    /// Backs IsLivePreviewUpdating. Only the newest preview request clears it, as decided by
    /// currentPreviewSequence.
    /// </summary>
    private bool isLivePreviewUpdating;

    // Supresión de vista previa en vivo durante Refresh (suscripciones se reactivan tras cargar datos)
    private bool suppressLivePreview;

    public bool IsLivePreviewUpdating
    {
        get => isLivePreviewUpdating;
        private set => SetProperty(ref isLivePreviewUpdating, value);
    }

    /// <summary>
    /// Created in HookLivePreview. Its SelectedId names the document to preview, and wherever the
    /// switch or its id is null this class falls back to OfferLetter.
    /// </summary>
    public PreviewDocumentSwitch PreviewSwitch { get; private set; }

    // Propiedades útiles para vincular la visibilidad del trigger de pestaña
    public bool IsViewingExcelPreview => PreviewSwitch?.SelectedId == "ResumenPdf";
    public bool IsViewingPdfPreview => !IsViewingExcelPreview;

    /// <summary>
    /// Runs once the 400 ms debounce has elapsed. Stopping the timer first makes each start fire
    /// once, so a burst of edits yields a single preview load until ScheduleLivePreview starts the
    /// timer again.
    /// </summary>
    private void OnLivePreviewTimerTick(object? sender, EventArgs e)
    {
        livePreviewTimer?.Stop();
        var docId = PreviewSwitch?.SelectedId ?? "OfferLetter";
        _ = LoadPreviewDocumentAsync(docId);
    }

    /// <summary>
    /// Switches the preview to documentId. A different id goes through the switch's SelectCommand,
    /// while the id already selected forces an immediate reload directly. A null switch or a blank
    /// id does nothing. The two view flags are raised here because no other code in this class
    /// notifies them.
    /// </summary>
    public void SelectPreviewDocument(string documentId)
    {
        if (PreviewSwitch == null || string.IsNullOrWhiteSpace(documentId)) return;
        if (!string.Equals(PreviewSwitch.SelectedId, documentId, StringComparison.Ordinal))
        {
            PreviewSwitch.SelectCommand.Execute(documentId);
        }
        else
        {
            ScheduleLivePreview(immediate: true);
        }
        OnPropertyChanged(nameof(IsViewingExcelPreview));
        OnPropertyChanged(nameof(IsViewingPdfPreview));
    }

    /// <summary>
    /// Filters editor notifications. Nothing happens during Refresh, for a null or empty property
    /// name, or for any name outside DocumentAffectingProperties.
    /// </summary>
    private void OnOfferSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (suppressLivePreview || string.IsNullOrEmpty(e.PropertyName)) return;
        // Solo campos que afectan documentos; ExportScope* solo refleja el resumen de alcance.
        if (!DocumentAffectingProperties.Contains(e.PropertyName)) return;
        // A template change (TemplateOption or ExcelTemplateOption) reloads at once so the layout
        // switch shows immediately. Any other listed edit, such as typing in OfferTitle, waits for
        // the 400 ms debounce.
        var forceInstantSwitch = e.PropertyName is "ExcelTemplateOption" or "TemplateOption";
        ScheduleLivePreview(immediate: forceInstantSwitch);
    }

    /// <summary>
    /// Central entry for live previews; it does nothing while suppressed, with no open project, or
    /// without export permission. Stopping the timer first cancels any pending tick, so a debounced
    /// call restarts the full wait: edits at 0, 300 and 600 ms produce one load at about 1000 ms.
    /// Immediate mode loads right away and leaves the timer stopped.
    /// </summary>
    public void ScheduleLivePreview(bool immediate = false)
    {
        if (suppressLivePreview || !HasOpenProject || !permissions.CanExportDocuments) return;

        livePreviewTimer?.Stop();
        var docId = PreviewSwitch?.SelectedId ?? "OfferLetter";

        if (immediate)
        {
            _ = LoadPreviewDocumentAsync(docId);
        }
        else
        {
            livePreviewTimer?.Start();
        }
    }

    /// <summary>
    /// Incremented by each LoadPreviewDocumentAsync call. A call whose captured number is no longer
    /// current drops its result, so only the latest request updates the preview, the status texts
    /// and the loading flags.
    /// </summary>
    private int currentPreviewSequence;

    /// <summary>
    /// Generates a preview file for documentId and shows it. Requests can overlap. Say call 1 is
    /// still awaiting GeneratePreviewAsync when call 2 starts. Call 1 then sees 1 ≠ 2 and returns
    /// without touching the UI, and its catch and finally skip too, leaving call 2 to clear the
    /// flags. The check repeats after each await because the counter can change while awaiting.
    /// </summary>
    public async Task LoadPreviewDocumentAsync(string documentId)
    {
        if (!HasOpenProject || !permissions.CanExportDocuments) return;

        // Pre-increment, so the first request gets 1 and each later request a larger number.
        var sequence = ++currentPreviewSequence;

        try
        {
            // The loading flags are set before BuildContext so the UI shows progress. Every exit,
            // including the early returns below, passes through finally, which clears them only
            // for the latest request.
            IsLivePreviewUpdating = true;
            pdfPreview.IsLoading = true;
            // Only ResumenPdf gets its own wording; every other id is described as the letter.
            PreviewStatusText = documentId == "ResumenPdf"
                ? "Generando vista previa del Resumen…"
                : "Generando vista previa de la Carta…";

            var context = BuildContext();
            // BuildContext may return null. Returning here still runs finally, so the flags do not
            // stay stuck on.
            if (context == null || sequence != currentPreviewSequence) return;

            var result = await previewService.GeneratePreviewAsync(context, documentId);

            // The sequence is checked again after the await, because a newer request may have
            // started while the file was generated.
            if (sequence != currentPreviewSequence) return;

            if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.FilePath))
            {
                // Recording the path on ExportResult also re-evaluates OpenPreviewFolderCommand,
                // through the PropertyChanged hook set in InitializeOfferWizard, before the viewer
                // loads the file.
                ExportResult.SetPreview(result.FilePath, result.OpenResult);
                PreviewFileText = $"Vista previa en vivo · {Path.GetFileName(result.FilePath)}";
                PreviewStatusText = "Vista previa en vivo actualizada.";

                // The file goes into the PDF preview viewer whichever document id was requested.
                await pdfPreview.LoadAsync(result.FilePath);
            }
            else
            {
                // On failure or an empty path, the recorded preview is cleared with the same null
                // path and FileOpenResult.Success pair that ResetPreviewState uses.
                PreviewStatusText = result.ErrorMessage ?? "No se pudo generar la vista previa.";
                PreviewFileText = "Sin vista previa generada.";
                ExportResult.SetPreview(null, FileOpenResult.Success);
                pdfPreview.IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            // An exception becomes a user message only for the latest request; a stale request's
            // exception is dropped without any UI change.
            if (sequence == currentPreviewSequence)
            {
                PreviewStatusText = OperationFailureMessages.ToUserMessage(ex);
                PreviewFileText = "Sin vista previa generada.";
                ExportResult.SetPreview(null, FileOpenResult.Success);
                pdfPreview.IsLoading = false;
            }
        }
        finally
        {
            // Only the latest request resets the flags, so an older request finishing late cannot
            // hide the progress of the newer one.
            if (sequence == currentPreviewSequence)
            {
                IsLivePreviewUpdating = false;
                pdfPreview.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Convenience constructor. It takes every service from the host and forwards them, with the
    /// optional shell, to the injected constructor below.
    /// </summary>
    public ExportViewModel(WpfAppHost host, MileTo.Wpf.Shell.IShellNavigationHost? shell = null)
        : this(
            host.Session, host.ProjectWorkspace, host.Permissions, host.Dashboard, host.Export, host.Audit,
            host.FileDialog, host.FileOpener, host.PdfExporter, host.OfferLetterPdfExporter, host.ExcelExporter,
            host.WordLetterExporter, host.CubicacionReportExcelExporter, host.CubicacionReportPdfExporter,
            host.CubicacionSCReportExcelExporter, host.ProjectRepository, shell)
    {
    }

    /// <summary>
    /// Rebuilt on each Refresh as the fixed list of export cards, each bound to one of the export
    /// commands.
    /// </summary>
    private readonly ObservableCollection<ExportActionVm> actions = new();
    /// <summary>
    /// Complete and Partida are stored as enum names, while Area uses ScopeAreaLabel.
    /// ResolveScopeMode and UpdateScopeSummary match these exact strings to map the selection back.
    /// </summary>
    private readonly ObservableCollection<string> scopeModes = new()
    {
        ExportScopeMode.Complete.ToString(),
        ExportScopeMode.Partida.ToString(),
        ScopeAreaLabel,
    };
    private readonly ObservableCollection<ExportPartidaOptionVm> partidaOptions = new();
    private readonly ObservableCollection<string> areaOptions = new();
    /// <summary>
    /// The viewer that LoadPreviewDocumentAsync loads every preview file into; its IsLoading flag
    /// is driven from there.
    /// </summary>
    private readonly PdfPreviewViewModel pdfPreview = new();
    private readonly ExcelPreviewViewModel excelPreview = new();
    private string summaryText = "Sin proyecto abierto.";
    private string statusMessage = "El paquete de exportación aparece aquí cuando hay un proyecto cargado.";
    private string projectTitle = "Proyecto sin nombre";
    private string clientName = "Cliente sin nombre";
    private string stateText = "Borrador";
    private string versionText = "Rev 0";
    private string exportReadinessText = "Bloqueado";
    private string corporateThemeText = "Tema corporativo: Corporativo";
    private string reportTemplateText = "Plantilla de informe: Oferta profesional";
    private string deliveryPackageText = "PDF de oferta, Excel interno, carta DOCX, memorias de cubicación y respaldo JSON.";
    private string exportScopeSummaryText = "Exportación completa del proyecto.";
    private string previewStatusText = "Vista previa de la Carta de Oferta lista para revisar antes de exportar.";
    private string previewFileText = "Sin vista previa generada.";
    /// <summary>
    /// Starts on the complete-project scope, matching the first entry of scopeModes.
    /// </summary>
    private string selectedScopeMode = ExportScopeMode.Complete.ToString();
    private ExportPartidaOptionVm? selectedPartida;
    private string selectedArea = string.Empty;
    private string documentsSelectionText = "0 de 0";
    /// <summary>
    /// Replaced from user preferences on each Refresh and passed into every BuildContext. The
    /// constructor runs Refresh, so the defaults here are used only until then.
    /// </summary>
    private ExportCorporateThemeSettings _corporateTheme = new();
    private ExportReportTemplateSettings _reportTemplate = new();
    private string deliverySummaryText = "Selecciona los documentos para preparar la exportación.";
    private string selectedOfferPreset = string.Empty;
    /// <summary>
    /// Handed to the coordinator during package delivery; this class never writes to it itself.
    /// </summary>
    public ObservableCollection<string> DocumentErrors { get; } = new();
    private decimal totalUf;
    private decimal totalClp;
    private decimal confidencePct;
    private int blockers;
    private int warnings;
    private string quickEditTab = "Alcances";
    private bool showEmptyState;
    private bool isLoading;
    /// <summary>
    /// The policy decides whether an export must first ask about unfrozen prices. The service
    /// performs the freeze when the user picks FreezeAndProceed in EnsureExportAllowedAsync.
    /// </summary>
    private readonly ExportPriceFreezePolicy priceFreezePolicy = new();
    private readonly ProjectPriceFreezeService priceFreezeService = new();
    private bool isOptionalDocumentsExpanded;
    /// <summary>
    /// These are assigned in InitializeOfferWizard, which the constructor runs before Refresh. The
    /// public command properties rely on that when they use the null-forgiving operator.
    /// </summary>
    private RelayCommand? goToFinalReviewCommand;
    private RelayCommand? goToConfigureStepCommand;
    private RelayCommand? goToPreviewStepCommand;
    private RelayCommand? goToExportStepCommand;
    private RelayCommand? saveOfferSettingsCommand;
    private RelayCommand? deliverPackageCommand;
    private RelayCommand? pickLogoCommand;
    private RelayCommand? pickClientLogoCommand;
    private RelayCommand? pickSignatureCommand;
    private RelayCommand? openPreviewFolderCommand;
    private RelayCommand? selectAllDocumentsCommand;
    private RelayCommand? goToProjectScopeCommand;
    private RelayCommand? goToPreferencesCommand;
    private RelayCommand? goToDocumentsCommand;
    /// <summary>
    /// The wizard opens on the Configure step.
    /// </summary>
    private OfferWizardStep currentStep = OfferWizardStep.Configure;
    /// <summary>
    /// Set only around DeliverPackageAsync. Its setter re-evaluates every command listed in
    /// RaiseCanExecuteChanged.
    /// </summary>
    private bool isBusy;
    private RelayCommand<string>? applyOfferPresetCommand;
    private int configureSubTabIndex; // 0 = Documentos, 1 = Oferta PDF, 2 = Alcance, 3 = Membrete
    private RelayCommand<string>? setQuickEditTabCommand;

    public ExportPriceFreezePolicy PriceFreezePolicy => priceFreezePolicy;

    /// <summary>
    /// Marked so ActivatorUtilities picks this overload. The order inside matters. The commands and
    /// preview service must exist before InitializeOfferWizard builds the editor, selector, result
    /// and preview switch. Refresh dereferences all of these, so it runs last.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public ExportViewModel(
        BudgetProjectSession session,
        IProjectWorkspaceService projectWorkspace,
        IPermissionService permissions,
        DashboardPresenter dashboard,
        ExportPresenter exportPresenter,
        ProjectAuditRecorder audit,
        MileTo.Wpf.Infrastructure.IFileDialogService fileDialog,
        MileTo.Wpf.Infrastructure.IFileOpenService fileOpener,
        IPdfProjectExporter pdfExporter,
        IOfferLetterPdfExporter offerLetterExporter,
        IExcelProjectExporter excelExporter,
        IPresentationLetterDocxExporter wordLetterExporter,
        ICubicacionReportExcelExporter cubReportExcel,
        ICubicacionReportPdfExporter cubReportPdf,
        ICubicacionSCReportExcelExporter cubScReportExcel,
        IProjectRepository projectRepo,
        MileTo.Wpf.Shell.IShellNavigationHost? shell = null)
        : base(session)
    {
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.permissions = permissions;
        this.dashboard = dashboard;
        this.exportPresenter = exportPresenter;
        this.audit = audit;
        this.fileDialog = fileDialog;
        this.fileOpener = fileOpener;
        this.pdfExporter = pdfExporter;
        this.offerLetterExporter = offerLetterExporter;
        this.excelExporter = excelExporter;
        this.wordLetterExporter = wordLetterExporter;
        this.cubReportExcel = cubReportExcel;
        this.cubReportPdf = cubReportPdf;
        this.cubScReportExcel = cubScReportExcel;
        this.projectRepo = projectRepo;
        this.shell = shell;

        refreshCommand = new RelayCommand(Refresh);
        // Every export command shares CanExport: an open project, export permission and a writable
        // session.
        exportOfferPdfCommand = new RelayCommand(async () => await ExportOfferPdfAsync(), CanExport);
        exportExcelCommand = new RelayCommand(async () => await ExportExcelAsync(), CanExport);
        exportLetterCommand = new RelayCommand(async () => await ExportLetterAsync(), CanExport);
        exportMemoriaExcelCommand = new RelayCommand(async () => await ExportMemoriaExcelAsync(), CanExport);
        exportMemoriaPdfCommand = new RelayCommand(async () => await ExportMemoriaPdfAsync(), CanExport);
        exportScTechnicalReportCommand = new RelayCommand(async () => await ExportScTechnicalReportAsync(), CanExport);
        exportJsonCommand = new RelayCommand(async () => await ExportJsonAsync(), CanExport);
        exportPackageCommand = new RelayCommand(async () => await ExportPackageAsync(), CanExport);
        // Preview needs permission but not a writable session, unlike the exports. It loads
        // whichever document the switch currently has selected.
        previewOfferCommand = new RelayCommand(() =>
        {
            var doc = PreviewSwitch?.SelectedId ?? "OfferLetter";
            _ = LoadPreviewDocumentAsync(doc);
        }, CanPreview);
        // OfferLetter and ResumenPdf are the only document ids this class selects by name.
        showPdfPreviewCommand = new RelayCommand(() => SelectPreviewDocument("OfferLetter"));
        showExcelPreviewCommand = new RelayCommand(() => SelectPreviewDocument("ResumenPdf"));
        // The preview service and the coordinator receive the same exporter instances, so previews
        // and exports render through the same services.
        previewService = new MileTo.Wpf.Features.Delivery.DeliveryPreviewService(
            fileOpener,
            pdfExporter,
            excelExporter,
            wordLetterExporter,
            cubReportExcel,
            cubReportPdf,
            cubScReportExcel,
            offerLetterExporter);

        executionCoordinator = new ExportExecutionCoordinator(
            fileDialog,
            fileOpener,
            pdfExporter,
            excelExporter,
            wordLetterExporter,
            cubReportExcel,
            cubReportPdf,
            cubScReportExcel,
            projectRepo);

        InitializeOfferWizard();
        // Without a shell, the command is a permanently disabled no-op rather than null, so
        // bindings always have a command.
        OpenProjectCommand = shell != null
            ? new RelayCommand(() => _ = shell.OpenProjectAsync())
            : new RelayCommand(() => { }, () => false);
        Refresh();
    }

    /// <summary>
    /// Refresh is queued on the application dispatcher rather than run inline, so it executes on
    /// the UI thread after the current work. When there is no current Application, no refresh
    /// happens.
    /// </summary>
    protected override void OnSessionChanged(object sender, ProjectSessionChangedEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
    }

    /// <summary>
    /// Creates the wizard commands, then the editor, document selector and result objects, and last
    /// hooks live preview, which needs OfferSettings to exist. Most CanExecute lambdas read
    /// HasOpenProject and session.IsReadOnly live, so buttons only update when
    /// RaiseCanExecuteChanged runs.
    /// </summary>
    private void InitializeOfferWizard()
    {
        goToFinalReviewCommand = new RelayCommand(
            () => shell?.RequestNavigate(MileTo.Wpf.Navigation.ShellRoute.Review),
            () => shell != null && HasOpenProject);
        goToConfigureStepCommand = new RelayCommand(
            () => CurrentStep = OfferWizardStep.Configure,
            () => HasOpenProject);
        goToPreviewStepCommand = new RelayCommand(
            GoToPreviewStep,
            () => HasOpenProject);
        // Going to the Export step also requires CanExportActions from the eligibility evaluator,
        // not just an open project.
        goToExportStepCommand = new RelayCommand(
            () => CurrentStep = OfferWizardStep.Export,
            () => HasOpenProject && CanExportActions);
        saveOfferSettingsCommand = new RelayCommand(
            async () => await SaveOfferSettingsAsync(),
            () => HasOpenProject && !session.IsReadOnly);
        // Delivery re-runs the eligibility evaluator on each query, which takes in busy state and
        // whether any document is selected.
        deliverPackageCommand = new RelayCommand(
            async () => await DeliverPackageAsync(),
            CanDeliverPackage);
        pickLogoCommand = new RelayCommand(
            PickLogo,
            () => !session.IsReadOnly);
        pickClientLogoCommand = new RelayCommand(
            PickClientLogo,
            () => !session.IsReadOnly);
        pickSignatureCommand = new RelayCommand(
            PickSignature,
            () => !session.IsReadOnly);
        // Enabled only while a preview path or an export result path exists; the hook on
        // ExportResult below keeps it current.
        openPreviewFolderCommand = new RelayCommand(
            OpenPreviewFolder,
            () => GetExportTargetFolder() != null);
        applyOfferPresetCommand = new RelayCommand<string>(
            ApplyOfferPreset,
            _ => HasOpenProject && !session.IsReadOnly);
        selectAllDocumentsCommand = new RelayCommand(
            SelectAllDocuments,
            () => HasOpenProject && !session.IsReadOnly);
        goToProjectScopeCommand = new RelayCommand(
            GoToProjectScope,
            () => shell != null && HasOpenProject);
        goToPreferencesCommand = new RelayCommand(
            () => shell?.RequestNavigate(MileTo.Wpf.Navigation.ShellRoute.Preferences),
            () => shell != null);
        goToDocumentsCommand = new RelayCommand(
            GoToDocuments,
            () => shell != null && HasOpenProject);

        // Edit access and app-settings access are passed as delegates, so the editor reads the
        // current read-only state and permission each time it asks.
        OfferSettings = new OfferSettingsEditorVm(
            session,
            () => !session.IsReadOnly,
            () => permissions.CanManageAppSettings);

        // The editor gets this class's own navigation command instances, so their enabled state
        // follows this view model.
        OfferSettings.GoToDocumentsCommand = goToDocumentsCommand!;
        OfferSettings.GoToProjectScopeCommand = goToProjectScopeCommand!;

        DocumentSelector = new DeliveryDocumentSelectorVm(dashboard);
        DocumentSelector.SelectionChanged += (_, _) => OnDocumentSelectionChanged();

        ExportResult = new DeliveryExportResultVm();
        // Any change on the result object re-evaluates whether a folder can be opened.
        ExportResult.PropertyChanged += (_, _) => openPreviewFolderCommand.RaiseCanExecuteChanged();

        HookLivePreview();
    }

    /// <summary>
    /// Reloads the editor from the session and clears earlier export results. It runs inside
    /// Refresh while previews are suppressed, so notifications raised by LoadFromSession do not
    /// start preview loads.
    /// </summary>
    private void RefreshOfferWizard()
    {
        OfferSettings.LoadFromSession();
        OfferSettings.NotifyEditAccessChanged();
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(HasBlockers));
        ExportResult.Clear();
        OnDocumentSelectionChanged();
    }

    // Configurar debounce + suscripción de eventos de cada campo de oferta para Vista previa en vivo
    private void HookLivePreview()
    {
        // Created stopped. ScheduleLivePreview starts it and the tick handler stops it again.
        livePreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        livePreviewTimer.Tick += OnLivePreviewTimerTick;

        // The switch's callback is an immediate reload with no debounce.
        PreviewSwitch = new PreviewDocumentSwitch(() => ScheduleLivePreview(immediate: true));

        OfferSettings.PropertyChanged += OnOfferSettingsChanged;

        // Editor requests to show a given preview go through SelectPreviewDocument, the same path
        // as the two show commands.
        OfferSettings.RequestExcelPreview = () => SelectPreviewDocument("ResumenPdf");
        OfferSettings.RequestPdfPreview = () => SelectPreviewDocument("OfferLetter");
    }

    public PdfPreviewViewModel PdfPreview => pdfPreview;

    public ExcelPreviewViewModel ExcelPreview => excelPreview;

    public ObservableCollection<ExportActionVm> Actions => actions;

    public ObservableCollection<string> ScopeModes => scopeModes;

    public ObservableCollection<ExportPartidaOptionVm> PartidaOptions => partidaOptions;

    public ObservableCollection<string> AreaOptions => areaOptions;

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public string ProjectTitle
    {
        get => projectTitle;
        private set => SetProperty(ref projectTitle, value);
    }

    public string ClientName
    {
        get => clientName;
        private set => SetProperty(ref clientName, value);
    }

    public string StateText
    {
        get => stateText;
        private set => SetProperty(ref stateText, value);
    }

    public string VersionText
    {
        get => versionText;
        private set => SetProperty(ref versionText, value);
    }

    public string ExportReadinessText
    {
        get => exportReadinessText;
        private set => SetProperty(ref exportReadinessText, value);
    }

    public string CorporateThemeText
    {
        get => corporateThemeText;
        private set => SetProperty(ref corporateThemeText, value);
    }

    public string ReportTemplateText
    {
        get => reportTemplateText;
        private set => SetProperty(ref reportTemplateText, value);
    }

    public string DeliveryPackageText
    {
        get => deliveryPackageText;
        private set => SetProperty(ref deliveryPackageText, value);
    }

    public string PreviewStatusText
    {
        get => previewStatusText;
        private set => SetProperty(ref previewStatusText, value);
    }

    public string PreviewFileText
    {
        get => previewFileText;
        private set => SetProperty(ref previewFileText, value);
    }

    public string ExportScopeSummaryText
    {
        get => exportScopeSummaryText;
        private set => SetProperty(ref exportScopeSummaryText, value);
    }

    /// <summary>
    /// Only on a real change does the setter raise the two scope flags and rebuild the scope
    /// summary.
    /// </summary>
    public string SelectedScopeMode
    {
        get => selectedScopeMode;
        set
        {
            if (!SetProperty(ref selectedScopeMode, value)) return;
            OnPropertyChanged(nameof(IsPartidaScope));
            OnPropertyChanged(nameof(IsAreaScope));
            UpdateScopeSummary();
        }
    }

    public ExportPartidaOptionVm? SelectedPartida
    {
        get => selectedPartida;
        set
        {
            if (!SetProperty(ref selectedPartida, value)) return;
            UpdateScopeSummary();
        }
    }

    public string SelectedArea
    {
        get => selectedArea;
        set
        {
            if (!SetProperty(ref selectedArea, value)) return;
            UpdateScopeSummary();
        }
    }

    /// <summary>
    /// Both flags compare case-insensitively against the stored strings, so "partida" also counts
    /// as the partida scope.
    /// </summary>
    public bool IsPartidaScope => string.Equals(SelectedScopeMode, ExportScopeMode.Partida.ToString(), StringComparison.OrdinalIgnoreCase);
    public bool IsAreaScope => string.Equals(SelectedScopeMode, ScopeAreaLabel, StringComparison.OrdinalIgnoreCase);

    public decimal TotalUf
    {
        get => totalUf;
        private set => SetProperty(ref totalUf, value);
    }

    public decimal TotalClp
    {
        get => totalClp;
        private set => SetProperty(ref totalClp, value);
    }

    public decimal ConfidencePct
    {
        get => confidencePct;
        private set => SetProperty(ref confidencePct, value);
    }

    /// <summary>
    /// Changing the count also raises HasBlockers, which derives from it.
    /// </summary>
    public int Blockers
    {
        get => blockers;
        private set
        {
            if (!SetProperty(ref blockers, value)) return;
            OnPropertyChanged(nameof(HasBlockers));
        }
    }

    public int Warnings
    {
        get => warnings;
        private set => SetProperty(ref warnings, value);
    }

    /// <summary>
    /// Read live from the session on each access. Refresh raises this and both banner texts, so
    /// they follow a freeze after the next Refresh.
    /// </summary>
    public bool PreciosCongelados => session.ProjectInfo.PreciosCongelados;

    public string FreezeBannerTitle => PreciosCongelados
        ? "Precios congelados para la oferta"
        : "Precios sin congelar";

    /// <summary>
    /// The freeze date is shown as day-month-year with dashes.
    /// </summary>
    public string FreezeBannerDetail => PreciosCongelados
        ? $"Congelados el {session.ProjectInfo.FechaCongelamientoPrecios:dd-MM-yyyy} · se mantienen las ventas de las partidas existentes y los cambios del banco de precios no afectan esta oferta."
        : "Los cambios del banco de precios todavía afectan esta oferta. Al exportar se ofrecerá congelar precios y ventas de las partidas existentes.";

    /// <summary>
    /// UF is shown unless the budget currency is CLP, compared case-insensitively. A null currency
    /// or any other value also shows UF.
    /// </summary>
    private bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With TotalClp 1500000 and TotalUf 40.123 in UF mode, this reads "$ 1,500,000 CLP (40.123
    /// UF)" under a culture that groups with commas. In CLP mode it reads "$ 1,500,000 CLP".
    /// Grouping follows the current culture.
    /// </summary>
    public string TotalOfertaDisplay
    {
        get
        {
            if (!MuestraUf) return $"$ {TotalClp:N0} CLP";
            return $"$ {TotalClp:N0} CLP ({TotalUf:N3} UF)";
        }
    }

    public string TotalOfertaPillHeader => MuestraUf ? "Total UF" : "Total CLP";

    public string TotalOfertaPillText
    {
        get
        {
            if (!MuestraUf) return $"$ {TotalClp:N0}";
            return $"{TotalUf:N3} UF";
        }
    }

    public string TotalOfertaSecondaryTooltip
    {
        get
        {
            if (!MuestraUf) return $"Neto: $ {TotalClp:N0} CLP";
            // The rate falls back to the default when the project rate is zero or negative, the
            // same rule Refresh uses for the UF conversion.
            var uf = session.ProjectInfo.ValorUfClp > 0 ? session.ProjectInfo.ValorUfClp : PriceConversion.DefaultValorUfClp;
            return $"Neto: $ {TotalClp:N0} CLP · {TotalUf:N3} UF (Tasa UF: $ {uf:N0})";
        }
    }

    public ICommand RefreshCommand => refreshCommand;
    public ICommand ExportOfferPdfCommand => exportOfferPdfCommand;
    public ICommand ExportExcelCommand => exportExcelCommand;
    public ICommand ExportLetterCommand => exportLetterCommand;
    public ICommand ExportMemoriaExcelCommand => exportMemoriaExcelCommand;
    public ICommand ExportMemoriaPdfCommand => exportMemoriaPdfCommand;
    public ICommand ExportScTechnicalReportCommand => exportScTechnicalReportCommand;
    public ICommand ExportJsonCommand => exportJsonCommand;
    public ICommand ExportPackageCommand => exportPackageCommand;
    public ICommand PreviewOfferCommand => previewOfferCommand;
    public ICommand ShowPdfPreviewCommand => showPdfPreviewCommand;
    public ICommand ShowExcelPreviewCommand => showExcelPreviewCommand;
    public ICommand OpenProjectCommand { get; }

    public string DocumentsSelectionText
    {
        get => documentsSelectionText;
        private set => SetProperty(ref documentsSelectionText, value);
    }

    /// <summary>
    /// Derived from DocumentsSelectionText, so "3 de 8" becomes "3 / 8". OnDocumentSelectionChanged
    /// raises it by hand.
    /// </summary>
    public string DocumentsSelectionShortText => DocumentsSelectionText.Replace(" de ", " / ");

    public ICommand SelectAllDocumentsCommand => selectAllDocumentsCommand!;

    public bool IsOptionalDocumentsExpanded
    {
        get => isOptionalDocumentsExpanded;
        set => SetProperty(ref isOptionalDocumentsExpanded, value);
    }

    /// <summary>
    /// Counts the selected entries among the optional documents only; when no selector exists yet,
    /// a fixed text is returned.
    /// </summary>
    public string OptionalDocumentsSummaryText
    {
        get
        {
            if (DocumentSelector is not null)
            {
                var optCount = DocumentSelector.OptionalDocuments.Count(d => d.IsSelected);
                var total = DocumentSelector.OptionalDocuments.Count;
                return $"{optCount} de {total} seleccionados";
            }
            return "0 de 6 seleccionados";
        }
    }

    /// <summary>
    /// Updates the counters and the delivery summary, then schedules a debounced preview unless a
    /// Refresh is running. ScheduleLivePreview repeats that check itself.
    /// </summary>
    private void OnDocumentSelectionChanged()
    {
        DocumentsSelectionText = $"{DocumentSelector.Documents.Count(d => d.IsSelected)} de {DocumentSelector.Documents.Count}";
        OnPropertyChanged(nameof(DocumentsSelectionShortText));
        OnPropertyChanged(nameof(OptionalDocumentsSummaryText));
        UpdateDeliverySummary();
        if (!suppressLivePreview) ScheduleLivePreview();
    }

    /// <summary>
    /// Toggle. If every document is already selected, all are cleared; otherwise all are selected.
    /// With no documents, All is true and the loop does nothing.
    /// </summary>
    private void SelectAllDocuments()
    {
        var allSelected = DocumentSelector.Documents.All(d => d.IsSelected);
        foreach (var document in DocumentSelector.Documents)
        {
            document.IsSelected = !allSelected;
        }
        OnDocumentSelectionChanged();
    }

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }

    /// <summary>
    /// Rebuilds all page state from the session, dashboard and user preferences. Live preview is
    /// suppressed for the whole rebuild, so the many property changes raised here start no preview
    /// loads. After the finally block lifts suppression, at most one preview is loaded explicitly.
    /// </summary>
    public void Refresh()
    {
        // Suprimir vista previa en vivo mientras se repuebla todo.
        suppressLivePreview = true;
        IsLoading = true;

        try
        {
            // Pumping the dispatcher synchronously at Render priority lets the loading state set
            // above render before the synchronous rebuild below blocks the thread.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            ShowEmptyState = !projectWorkspace.HasOpenProject;
            var data = session.CreateSnapshot();
            var dashboardState = dashboard.BuildPageState(data, session.IsDirty, session.StateVersion);
            // Preferences are read from the store on every Refresh, so edits made elsewhere show
            // up on the next Refresh.
            var preferences = UserPreferencesStore.Load();
            var partidas = exportPresenter.BuildPartidaOptions(data).Select(o => new ExportPartidaOptionVm(o)).ToList();
            var areas = exportPresenter.BuildAreaOptions(data);

            ProjectTitle = session.ProjectInfo.Nombre;
            ClientName = session.ProjectInfo.Cliente;
            StateText = string.IsNullOrWhiteSpace(session.ProjectInfo.EstadoPresupuesto) ? "Borrador" : session.ProjectInfo.EstadoPresupuesto;
            VersionText = session.ProjectInfo.OfertaPdf?.RevisionTag ?? "Rev 0";
            // A zero or negative project UF rate falls back to PriceConversion.DefaultValorUfClp,
            // so the conversion below always has a positive rate.
            var ufValue = session.ProjectInfo.ValorUfClp > 0 ? session.ProjectInfo.ValorUfClp : PriceConversion.DefaultValorUfClp;

            // The dashboard's sale total is treated as the net CLP amount and converted to UF with
            // the rate above.
            var netoClp = dashboardState.Cost.TotalVentaUf;
            TotalClp = netoClp;
            TotalUf = PriceConversion.ClpToUf(netoClp, ufValue);
            // These are raised unconditionally because SetProperty stays silent when a value is
            // equal. The display strings also depend on the currency and the UF rate, which can
            // change while the totals stay the same.
            OnPropertyChanged(nameof(TotalClp));
            OnPropertyChanged(nameof(TotalUf));
            OnPropertyChanged(nameof(TotalOfertaDisplay));
            OnPropertyChanged(nameof(TotalOfertaPillHeader));
            OnPropertyChanged(nameof(TotalOfertaPillText));
            OnPropertyChanged(nameof(TotalOfertaSecondaryTooltip));
            OnPropertyChanged(nameof(PreciosCongelados));
            OnPropertyChanged(nameof(FreezeBannerTitle));
            OnPropertyChanged(nameof(FreezeBannerDetail));

            ConfidencePct = dashboardState.Alerts.ConfidencePct;
            Blockers = dashboardState.Alerts.BlockingCount;
            Warnings = dashboardState.Alerts.WarningCount;
            ExportReadinessText = dashboardState.Alerts.ReadyToExport
                ? "Listo para exportar"
                : "Revisar antes de exportar";
            DeliveryPackageText = "PDF de oferta, Excel interno, carta DOCX, memorias de cubicación y respaldo JSON.";

            // With no open project, the preview state goes back to the prompt texts, so no earlier
            // project's preview stays visible.
            if (!projectWorkspace.HasOpenProject)
            {
                ResetPreviewState();
            }

            // Only CommercialModelIncomplete issues are counted as incomplete commercial exceptions for the
            // status message; other blocking alerts are reflected only through Blockers.
            var incompleteExceptions = dashboardState.Alerts.Issues
                .Count(x => x.Category == FinalReviewCategory.CommercialModelIncomplete);
            SummaryText = projectWorkspace.HasOpenProject
                ? $"$ {dashboardState.Cost.TotalVentaUf:N0} CLP · {dashboardState.Alerts.TotalIssues:N0} alertas · Modelo: {CommercialCostingCatalog.DisplayName(session.ProjectInfo.CommercialModel)}"
                : "Sin proyecto abierto.";
            // Scope options are reloaded before StatusMessage, so the ExportScopeSummaryText
            // appended to it reflects the restored selection.
            LoadScopeOptions(partidas, areas);
            StatusMessage = projectWorkspace.HasOpenProject
                ? incompleteExceptions > 0
                    ? $"La exportación está bloqueada: {incompleteExceptions:N0} excepción(es) comercial(es) requiere(n) datos. Corrígelas en Itemizado → Modelo comercial de la partida."
                    : "Modelo comercial activo: " + CommercialCostingCatalog.DisplayName(session.ProjectInfo.CommercialModel) + ". Las excepciones están completas. " + ExportScopeSummaryText
                : "Abre un proyecto para habilitar exportaciones.";
            // The list is rebuilt from scratch each time. Insertion order is the display order,
            // and only the first card is marked primary.
            actions.Clear();
            actions.Add(new ExportActionVm(
                "Dossier completo",
                "Informe completo con portada, gráficos, áreas e itemizado.",
                "Exportar Dossier",
                ExportOfferPdfCommand,
                primary: true,
                iconText: "PDF"));
            actions.Add(new ExportActionVm(
                "Excel interno",
                "Libro integral de control, costos, APU y trazabilidad.",
                "Exportar Excel",
                ExportExcelCommand,
                iconText: "XLS"));
            actions.Add(new ExportActionVm(
                "Carta de presentación",
                "Crea la carta DOCX formal para acompañar la oferta.",
                "Exportar DOCX",
                ExportLetterCommand,
                iconText: "DOC"));
            actions.Add(new ExportActionVm(
                "Memoria cubicación",
                "Exporta la memoria técnica de cubicación en Excel.",
                "Exportar Excel",
                ExportMemoriaExcelCommand,
                primary: false,
                iconText: "XLS"));
            actions.Add(new ExportActionVm(
                "Memoria PDF",
                "Memoria técnica completa de cubicación por partida y área.",
                "Exportar PDF",
                ExportMemoriaPdfCommand,
                primary: false,
                iconText: "PDF"));
            actions.Add(new ExportActionVm(
                "Reporte técnico C.SEC",
                "Detalle técnico de tableros, circuitos, parámetros y materiales.",
                "Exportar C.SEC",
                ExportScTechnicalReportCommand,
                primary: false,
                iconText: "XLS"));
            actions.Add(new ExportActionVm(
                "Paquete JSON",
                "Guarda el snapshot actual como archivo JSON de respaldo.",
                "Exportar JSON",
                ExportJsonCommand,
                iconText: "JSON"));
            actions.Add(new ExportActionVm(
                "Paquete final",
                "Agrupa la oferta y respaldos en un ZIP de exportación.",
                "Crear ZIP",
                ExportPackageCommand,
                iconText: "ZIP"));

            // A new settings object is built from the preferences values. Preference changes reach
            // exports only after the next Refresh replaces it.
            _corporateTheme = new ExportCorporateThemeSettings
            {
                Enabled = preferences.CorporateTheme.Enabled,
                Name = preferences.CorporateTheme.Name,
                CompanyName = preferences.CorporateTheme.CompanyName,
                LogoPath = preferences.CorporateTheme.LogoPath,
                PrimaryHex = preferences.CorporateTheme.PrimaryHex,
                AccentHex = preferences.CorporateTheme.AccentHex,
                BackgroundHex = preferences.CorporateTheme.BackgroundHex,
                FontFamily = preferences.CorporateTheme.FontFamily,
            };
            _reportTemplate = new ExportReportTemplateSettings
            {
                TemplateName = preferences.ReportTemplate.TemplateName,
                CoverTitle = preferences.ReportTemplate.CoverTitle,
                CoverSubtitle = preferences.ReportTemplate.CoverSubtitle,
                ShowDraftWatermark = preferences.ReportTemplate.ShowDraftWatermark,
                ShowCover = preferences.ReportTemplate.ShowCover,
                ShowExecutiveSummary = preferences.ReportTemplate.ShowExecutiveSummary,
                ShowItemizedDetail = preferences.ReportTemplate.ShowItemizedDetail,
                ShowCubicacionDetail = preferences.ReportTemplate.ShowCubicacionDetail,
                ShowPriceValidity = preferences.ReportTemplate.ShowPriceValidity,
                ShowTermsAndConditions = preferences.ReportTemplate.ShowTermsAndConditions,
                ShowCoverTraceability = preferences.ReportTemplate.ShowCoverTraceability,
                OrderedFields = preferences.ReportTemplate.OrderedFields?.ToList() ?? new List<string>(),
            };
            CorporateThemeText = string.IsNullOrWhiteSpace(preferences.CorporateTheme.CompanyName)
                ? $"Tema corporativo: {preferences.CorporateTheme.Name}"
                : $"Tema corporativo: {preferences.CorporateTheme.Name} · {preferences.CorporateTheme.CompanyName}";
            ReportTemplateText = string.IsNullOrWhiteSpace(preferences.ReportTemplate.TemplateName)
                ? "Plantilla de informe: Oferta profesional"
                : $"Plantilla de informe: {preferences.ReportTemplate.TemplateName}";
            // Run again in case neither scope setter changed its value during LoadScopeOptions and
            // so skipped the summary update.
            UpdateScopeSummary();

            // Runs while suppression is still on, so the editor reload and selection recount do
            // not schedule previews.
            RefreshOfferWizard();

            // All command states are re-evaluated after the project, permission and blocker values
            // have changed.
            RaiseCanExecuteChanged();
        }
        finally
        {
            // The finally block lifts suppression and the loading flag even if the rebuild throws,
            // so live preview cannot stay disabled.
            suppressLivePreview = false;
            IsLoading = false;
        }

        // A single preview load after suppression is lifted; it is skipped with no open project or
        // without export permission.
        if (projectWorkspace.HasOpenProject && permissions.CanExportDocuments)
        {
            var doc = PreviewSwitch?.SelectedId ?? "OfferLetter";
            _ = LoadPreviewDocumentAsync(doc);
        }
    }

    /// <summary>
    /// Refills both option lists and restores the previous selections where they still exist. With
    /// the previous partida id "p-02", a reloaded option with id "P-02" is reselected, since ids
    /// match case-insensitively.
    /// </summary>
    private void LoadScopeOptions(
        IReadOnlyList<ExportPartidaOptionVm> partidas,
        IReadOnlyList<string> areas)
    {
        var previousPartidaId = SelectedPartida?.Id;
        var previousArea = SelectedArea;

        partidaOptions.Clear();
        foreach (var option in partidas)
        {
            partidaOptions.Add(option);
        }

        areaOptions.Clear();
        foreach (var area in areas)
        {
            areaOptions.Add(area);
        }

        // Fallback chain: the same id as before, else the first non-title option, else the first
        // option (even a title), else null on an empty list.
        var selectedPartida = partidaOptions.FirstOrDefault(x => string.Equals(x.Id, previousPartidaId, StringComparison.OrdinalIgnoreCase))
            ?? partidaOptions.FirstOrDefault(x => !x.IsTitle)
            ?? partidaOptions.FirstOrDefault();
        SelectedPartida = selectedPartida;

        // Area follows the same order. With no areas it becomes the empty string, which
        // UpdateScopeSummary treats as nothing selected.
        SelectedArea = areaOptions.FirstOrDefault(x => string.Equals(x, previousArea, StringComparison.OrdinalIgnoreCase))
            ?? areaOptions.FirstOrDefault()
            ?? string.Empty;
    }

    /// <summary>
    /// Matches the stored mode string exactly. Partida and Area ask for a selection when none
    /// exists, and any other value, including Complete, describes a full export.
    /// </summary>
    private void UpdateScopeSummary()
    {
        ExportScopeSummaryText = SelectedScopeMode switch
        {
            "Partida" when SelectedPartida != null =>
                $"Alcance parcial: partida {SelectedPartida.Label}.",
            "Partida" =>
                "Alcance parcial: seleccionar una partida.",
            ScopeAreaLabel when !string.IsNullOrWhiteSpace(SelectedArea) =>
                $"Alcance parcial: área {SelectedArea}.",
            ScopeAreaLabel =>
                "Alcance parcial: seleccionar un área.",
            _ => "Exportación completa del proyecto.",
        };
    }

    /// <summary>
    /// Export requires an open project, export permission and a writable session. Preview, in
    /// CanPreview, drops the read-only condition.
    /// </summary>
    private bool CanExport()
    {
        return projectWorkspace.HasOpenProject && permissions.CanExportDocuments && !session.IsReadOnly;
    }

    public bool CanPreviewOffer => CanPreview();

    private bool CanPreview()
    {
        return projectWorkspace.HasOpenProject && permissions.CanExportDocuments;
    }

    /// <summary>
    /// Re-queries CanExecute for commands whose predicates read project, permission, read-only,
    /// busy or selection state. It is called from Refresh and on every IsBusy change.
    /// </summary>
    private void RaiseCanExecuteChanged()
    {
        previewOfferCommand.RaiseCanExecuteChanged();
        exportOfferPdfCommand.RaiseCanExecuteChanged();
        exportExcelCommand.RaiseCanExecuteChanged();
        exportLetterCommand.RaiseCanExecuteChanged();
        exportMemoriaExcelCommand.RaiseCanExecuteChanged();
        exportMemoriaPdfCommand.RaiseCanExecuteChanged();
        exportScTechnicalReportCommand.RaiseCanExecuteChanged();
        exportJsonCommand.RaiseCanExecuteChanged();
        exportPackageCommand.RaiseCanExecuteChanged();
        deliverPackageCommand.RaiseCanExecuteChanged();
        applyOfferPresetCommand.RaiseCanExecuteChanged();
        selectAllDocumentsCommand.RaiseCanExecuteChanged();
        saveOfferSettingsCommand.RaiseCanExecuteChanged();
        pickLogoCommand.RaiseCanExecuteChanged();
        pickClientLogoCommand.RaiseCanExecuteChanged();
        pickSignatureCommand.RaiseCanExecuteChanged();
        goToFinalReviewCommand.RaiseCanExecuteChanged();
        goToConfigureStepCommand.RaiseCanExecuteChanged();
        goToPreviewStepCommand.RaiseCanExecuteChanged();
        goToExportStepCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Builds the context used by previews and exports from a fresh session snapshot. The offer
    /// settings are layered so that later steps overwrite earlier ones wherever they set the same
    /// field: the project's saved settings first, then letterhead preferences, then the editor's
    /// current values. The scope mode, selected partida id and area, theme and template are passed
    /// alongside.
    /// </summary>
    private ExportProjectContext? BuildContext()
    {
        var data = session.CreateSnapshot();

        // Raw proyecto OfertaPdf first (preserves extra fields and correct defaults), then apply wizard overrides via CopyTo()
        var settings = data.Proyecto.OfertaPdf != null
            ? CloneOfferSettings(data.Proyecto.OfertaPdf)
            : new OfferPdfSettings();

        // Aplica membrete y contacto desde las preferencias (perfil global) antes de sobreescribir con campos de proyecto
        var preferences = UserPreferencesStore.Load();
        LetterheadApplicator.Apply(preferences, settings);

        // The editor's unsaved values win here, so previews show edits before they are applied to
        // the session.
        OfferSettings?.CopyTo(settings);

        return exportPresenter.BuildContext(
            ResolveScopeMode(),
            SelectedPartida?.Id,
            SelectedArea,
            settings,
            _corporateTheme,
            _reportTemplate);
    }

    /// <summary>
    /// Round-trips through System.Text.Json with default options, so the editor overrides land on a
    /// new object graph holding what the serializer writes and reads back. A null result from
    /// deserializing falls back to fresh settings.
    /// </summary>
    private static OfferPdfSettings CloneOfferSettings(OfferPdfSettings src)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(src);
        return System.Text.Json.JsonSerializer.Deserialize<OfferPdfSettings>(json) ?? new OfferPdfSettings();
    }

    /// <summary>
    /// Maps the stored strings back to the enum; any unrecognised value means a complete export.
    /// </summary>
    private ExportScopeMode ResolveScopeMode()
    {
        return SelectedScopeMode switch
        {
            "Partida" => ExportScopeMode.Partida,
            ScopeAreaLabel => ExportScopeMode.Area,
            _ => ExportScopeMode.Complete,
        };
    }

    /// <summary>
    /// A blank value uses the fallback before sanitising. The validator gets "Proyecto" and a limit
    /// of 80, and a blank result also returns the fallback.
    /// </summary>
    private static string SafeFileName(string value, string fallback)
    {
        var safe = ProjectTextValidator.MakeSafeFileName(string.IsNullOrWhiteSpace(value) ? fallback : value, "Proyecto", 80);
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    /// <summary>
    /// Each export method has this same shape. BuildContext is evaluated when the method is called
    /// and may be null. The permission and freeze check is passed as a delegate, not run here, so
    /// the coordinator decides when it runs.
    /// </summary>
    private Task ExportOfferPdfAsync()
    {
        return executionCoordinator.ExportOfferPdfAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    /// <summary>
    /// Only triggers an immediate reload and returns a completed task at once; the load itself runs
    /// unobserved.
    /// </summary>
    public Task PreviewOfferAsync()
    {
        if (CanPreview())
        {
            ScheduleLivePreview(immediate: true);
        }
        return Task.CompletedTask;
    }

    private Task ExportExcelAsync()
    {
        return executionCoordinator.ExportExcelAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    private Task ExportLetterAsync()
    {
        return executionCoordinator.ExportLetterAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    private Task ExportMemoriaExcelAsync()
    {
        return executionCoordinator.ExportMemoriaExcelAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    private Task ExportMemoriaPdfAsync()
    {
        return executionCoordinator.ExportMemoriaPdfAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    private Task ExportScTechnicalReportAsync()
    {
        return executionCoordinator.ExportScTechnicalReportAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    private Task ExportJsonAsync()
    {
        return executionCoordinator.ExportJsonAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            ProjectTitle);
    }

    /// <summary>
    /// The package also receives the display metadata, including the totals and whether UF is
    /// shown, taken from the values of the last Refresh.
    /// </summary>
    private Task ExportPackageAsync()
    {
        return executionCoordinator.ExportPackageAsync(
            () => EnsureExportAllowedAsync(),
            BuildContext(),
            new ExportPackageMetadata(ProjectTitle, ClientName, StateText, VersionText, TotalClp, TotalUf, MuestraUf));
    }

    /// <summary>
    /// Thin pass-through to the coordinator's save dialog.
    /// </summary>
    private string? PromptSave(string title, string defaultName, string filter)
    {
        return executionCoordinator.PromptSave(title, defaultName, filter);
    }

    /// <summary>
    /// Thin pass-through to the coordinator's success prompt; pathIsFolder tells it whether path is
    /// a folder rather than a file.
    /// </summary>
    private void ShowExportSuccessWithFolderAction(string title, string message, string path, bool pathIsFolder = false)
    {
        executionCoordinator.ShowExportSuccessWithFolderAction(title, message, path, pathIsFolder);
    }

    /// <summary>
    /// Clears the recorded preview and resets the texts. The status wording depends on whether a
    /// project is open.
    /// </summary>
    private void ResetPreviewState()
    {
        ExportResult.SetPreview(null, FileOpenResult.Success);
        PreviewStatusText = projectWorkspace.HasOpenProject
            ? "Vista previa de oferta lista para revisar antes de exportar."
            : "Abre un proyecto para ver la oferta antes de exportar.";
        PreviewFileText = "Sin vista previa generada.";
    }

    // Propiedades del Wizard de Oferta PDF
    public OfferSettingsEditorVm OfferSettings { get; private set; } = null!;
    /// <summary>
    /// These three are set in InitializeOfferWizard, which the constructor always runs. The
    /// null-forgiving initializers only satisfy nullable analysis.
    /// </summary>
    public DeliveryDocumentSelectorVm DocumentSelector { get; private set; } = null!;
    public DeliveryExportResultVm ExportResult { get; private set; } = null!;

    // --- Pestañas de Configuración y Membrete ---
    public int ConfigureSubTabIndex
    {
        get => configureSubTabIndex;
        set
        {
            // On a real change, every tab flag is raised, including IsSubTabContenido, which
            // shares index 1 with IsSubTabOferta.
            if (SetProperty(ref configureSubTabIndex, value))
            {
                OnPropertyChanged(nameof(IsSubTabDocumentos));
                OnPropertyChanged(nameof(IsSubTabOferta));
                OnPropertyChanged(nameof(IsSubTabAlcances));
                OnPropertyChanged(nameof(IsSubTabMembrete));
                OnPropertyChanged(nameof(IsSubTabContenido));
            }
        }
    }

    /// <summary>
    /// Radio-style flags. Setting one to true selects its index, and setting false does nothing, so
    /// unchecking a tab cannot leave no tab selected.
    /// </summary>
    public bool IsSubTabDocumentos { get => configureSubTabIndex == 0; set { if (value) ConfigureSubTabIndex = 0; } }
    public bool IsSubTabOferta { get => configureSubTabIndex == 1; set { if (value) ConfigureSubTabIndex = 1; } }
    public bool IsSubTabAlcances { get => configureSubTabIndex == 2; set { if (value) ConfigureSubTabIndex = 2; } }
    public bool IsSubTabMembrete { get => configureSubTabIndex == 3; set { if (value) ConfigureSubTabIndex = 3; } }

    // --- Pestañas del Editor Simplificado ---
    public bool IsSubTabContenido { get => configureSubTabIndex == 1; set { if (value) ConfigureSubTabIndex = 1; } }

    // --- Pestañas Internas del QuickEditor (Alcances, Exclusiones, Observaciones) ---
    public string QuickEditTab
    {
        get => quickEditTab;
        set
        {
            // On a real change the three tab flags are raised. The flags compare
            // case-insensitively, so "alcances" also selects the first tab.
            if (SetProperty(ref quickEditTab, value))
            {
                OnPropertyChanged(nameof(IsQuickEditAlcances));
                OnPropertyChanged(nameof(IsQuickEditExclusiones));
                OnPropertyChanged(nameof(IsQuickEditObservaciones));
            }
        }
    }

    public bool IsQuickEditAlcances => string.Equals(quickEditTab, "Alcances", StringComparison.OrdinalIgnoreCase);
    public bool IsQuickEditExclusiones => string.Equals(quickEditTab, "Exclusiones", StringComparison.OrdinalIgnoreCase);
    public bool IsQuickEditObservaciones => string.Equals(quickEditTab, "Observaciones", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Created on first access. A null or empty parameter is ignored, so the current tab is kept.
    /// </summary>
    public ICommand SetQuickEditTabCommand => setQuickEditTabCommand ?? (setQuickEditTabCommand = new RelayCommand<string>(s =>
    {
        if (!string.IsNullOrEmpty(s)) QuickEditTab = s;
    }));

    // Propiedades adicionales expuestas al XAML
    public bool HasOpenProject => projectWorkspace.HasOpenProject;
    public bool IsReadOnly => session.IsReadOnly;
    public bool CanEdit => !session.IsReadOnly;
    /// <summary>
    /// Raised by the Blockers setter and by RefreshOfferWizard.
    /// </summary>
    public bool HasBlockers => Blockers > 0;

    // Step Navigation
    public OfferWizardStep CurrentStep
    {
        get => currentStep;
        set
        {
            // On a real change, all derived step flags and the title are raised. Entering
            // Configure or Preview also reloads the preview at once; entering Export does not.
            if (SetProperty(ref currentStep, value))
            {
                OnPropertyChanged(nameof(IsConfigureStep));
                OnPropertyChanged(nameof(IsPreviewStep));
                OnPropertyChanged(nameof(IsExportStep));
                OnPropertyChanged(nameof(WizardStepTitle));
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep1Completed));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(IsStep2Completed));
                OnPropertyChanged(nameof(IsStep3Active));
                OnPropertyChanged(nameof(IsStep3Completed));

                // Al entrar a Configurar (paso 1) o Vista previa (paso 2), forzar una actualización instantánea
                if (value == OfferWizardStep.Configure || value == OfferWizardStep.Preview)
                {
                    ScheduleLivePreview(immediate: true);
                }
            }
        }
    }
    
    public bool IsConfigureStep => CurrentStep == OfferWizardStep.Configure;
    public bool IsPreviewStep => CurrentStep == OfferWizardStep.Preview;
    public bool IsExportStep => CurrentStep == OfferWizardStep.Export;
    public bool IsStep1Active => CurrentStep == OfferWizardStep.Configure;
    /// <summary>
    /// The completed flags compare the enum's numeric values, so they depend on Configure, Preview
    /// and Export being declared in ascending order.
    /// </summary>
    public bool IsStep1Completed => CurrentStep > OfferWizardStep.Configure;
    public bool IsStep2Active => CurrentStep == OfferWizardStep.Preview;
    public bool IsStep2Completed => CurrentStep > OfferWizardStep.Preview;
    public bool IsStep3Active => CurrentStep == OfferWizardStep.Export;
    /// <summary>
    /// Always false; the Export step never shows as completed.
    /// </summary>
    public bool IsStep3Completed => false;

    /// <summary>
    /// Any value other than Configure or Preview shows the export title.
    /// </summary>
    public string WizardStepTitle => CurrentStep switch
    {
        OfferWizardStep.Configure => "1. Configurar oferta",
        OfferWizardStep.Preview => "2. Vista previa",
        _ => "3. Exportar paquete"
    };

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // Every command is re-evaluated on each change, so delivery and the other busy-aware
            // commands disable while a delivery runs.
            if (SetProperty(ref isBusy, value))
            {
                RaiseCanExecuteChanged();
            }
        }
    }

    public string DeliverySummaryText
    {
        get => deliverySummaryText;
        private set => SetProperty(ref deliverySummaryText, value);
    }

    public string SelectedOfferPreset
    {
        get => selectedOfferPreset;
        private set => SetProperty(ref selectedOfferPreset, value);
    }

    public ICommand GoToFinalReviewCommand => goToFinalReviewCommand!;
    public ICommand GoToConfigureStepCommand => goToConfigureStepCommand!;
    public ICommand GoToPreviewStepCommand => goToPreviewStepCommand!;
    public ICommand GoToExportStepCommand => goToExportStepCommand!;
    public ICommand SaveOfferSettingsCommand => saveOfferSettingsCommand!;
    public ICommand DeliverPackageCommand => deliverPackageCommand!;
    public ICommand PickLogoCommand => pickLogoCommand!;
    public ICommand PickClientLogoCommand => pickClientLogoCommand!;
    public ICommand PickSignatureCommand => pickSignatureCommand!;
    public ICommand OpenPreviewFolderCommand => openPreviewFolderCommand!;
    public ICommand ApplyOfferPresetCommand => applyOfferPresetCommand!;
    public ICommand GoToProjectScopeCommand => goToProjectScopeCommand!;
    public ICommand GoToPreferencesCommand => goToPreferencesCommand!;
    public ICommand GoToDocumentsCommand => goToDocumentsCommand!;

    /// <summary>
    /// With no open project, a fixed prompt is shown whatever is selected. Otherwise the text
    /// states the selected count or asks for at least one document.
    /// </summary>
    private void UpdateDeliverySummary()
    {
        var selected = DocumentSelector.Documents.Where(document => document.IsSelected).ToList();
        if (!HasOpenProject)
        {
            DeliverySummaryText = "Abre un proyecto para preparar la oferta.";
            return;
        }

        DeliverySummaryText = selected.Count == 0
            ? "Selecciona al menos un documento para incluir en el paquete."
            : $"{selected.Count} documento(s) seleccionado(s) para exportación.";
    }

    /// <summary>
    /// Applies a named package preset. Nothing happens in read-only mode, for a blank name, or
    /// without a selector. Every document is cleared first, so the preset defines the whole
    /// selection rather than adding to it.
    /// </summary>
    private void ApplyOfferPreset(string preset)
    {
        if (session.IsReadOnly || string.IsNullOrWhiteSpace(preset) || DocumentSelector is null) return;

        SelectedOfferPreset = preset.Trim();
        foreach (var document in DocumentSelector.Documents) document.IsSelected = false;
        // A null id list from the catalog means "everything", so all documents are selected.
        var ids = OfferPackagePresetCatalog.ResolveDocumentIds(SelectedOfferPreset);
        if (ids == null)
        {
            foreach (var document in DocumentSelector.Documents) document.IsSelected = true;
        }
        else
        {
            // Ids with no matching document are skipped by SetDocumentSelected.
            foreach (var id in ids) SetDocumentSelected(id, true);
        }

        // Abrir el grupo de opcionales si alguno quedó seleccionado, para que el usuario lo vea.
        IsOptionalDocumentsExpanded = DocumentSelector.OptionalDocuments.Any(d => d.IsSelected);

        UpdateDeliverySummary();
        // The preview reloads at once so the preset's effect shows without waiting for the
        // debounce.
        ScheduleLivePreview(immediate: true);
    }

    /// <summary>
    /// Finds the first document whose id matches case-insensitively; an unknown id changes nothing.
    /// </summary>
    private void SetDocumentSelected(string id, bool selected)
    {
        var document = DocumentSelector.Documents.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
        if (document != null) document.IsSelected = selected;
    }

    /// <summary>
    /// Both checks run the evaluator afresh on each query, so they always reflect the current
    /// blockers, busy state and selection.
    /// </summary>
    private bool CanExportActions => EvaluateExportEligibility().CanExportActions;

    private bool CanDeliverPackage() => EvaluateExportEligibility().CanDeliverPackage;

    /// <summary>
    /// Gathers every input to the eligibility rules in one place. Blockers comes from the last
    /// Refresh, while the selection is read live.
    /// </summary>
    private ExportEligibility EvaluateExportEligibility()
    {
        return ExportEligibilityEvaluator.Evaluate(
            hasOpenProject: HasOpenProject,
            canExportDocuments: permissions.CanExportDocuments,
            isReadOnly: session.IsReadOnly,
            blockingCount: Blockers,
            isBusy: IsBusy,
            hasSelectedDocuments: DocumentSelector.Documents.Any(d => d.IsSelected));
    }

    /// <summary>
    /// Writable sessions get the editor values flushed into the session before navigation, so the
    /// Documents page sees them. The shell may be null, in which case no navigation happens.
    /// </summary>
    private void GoToDocuments()
    {
        if (HasOpenProject && !session.IsReadOnly)
        {
            // Flush editor fields into session; do not mark dirty until the user saves the project.
            OfferSettings.ApplyToSession();
        }
        shell?.RequestNavigate(MileTo.Wpf.Navigation.ShellRoute.Documents);
    }

    /// <summary>
    /// Flushes the editor the same way, then opens the Project page on its "alcance" section.
    /// </summary>
    private void GoToProjectScope()
    {
        if (HasOpenProject && !session.IsReadOnly)
        {
            OfferSettings.ApplyToSession();
        }
        shell?.RequestNavigate(
            MileTo.Wpf.Navigation.ShellRoute.Project,
            new ProjectNavigationContext(Section: "alcance"));
    }

    /// <summary>
    /// The flush happens before the step changes, because setting CurrentStep to Preview triggers
    /// an immediate reload that should include these values.
    /// </summary>
    private void GoToPreviewStep()
    {
        if (HasOpenProject && !session.IsReadOnly)
        {
            // Flush editor fields into session; do not mark dirty until the user saves the project.
            OfferSettings.ApplyToSession();
        }
        CurrentStep = OfferWizardStep.Preview;
    }

    /// <summary>
    /// Synchronous wrapper that starts the save without awaiting it; it is passed to the
    /// coordinator as the save callback during delivery.
    /// </summary>
    private void SaveOfferSettings()
    {
        _ = SaveOfferSettingsAsync();
    }

    /// <summary>
    /// Applies the editor to the session, stores the values as defaults and marks the project info
    /// dirty. The project is saved through the shell when one exists. The preview is then reloaded
    /// and the success notice is shown in both cases.
    /// </summary>
    private async Task SaveOfferSettingsAsync()
    {
        if (!HasOpenProject || session.IsReadOnly) return;

        OfferSettings.ApplyToSession();
        OfferSettings.SaveAsDefaults();
        session.MarkDirty(ProjectDirtyScope.ProjectInfo);

        if (shell != null)
        {
            await shell.SaveProjectAsync();
        }

        ScheduleLivePreview(immediate: true);
        MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess(
            "Oferta guardada",
            "Configuración de oferta y membrete guardados en el proyecto.");
    }

    /// <summary>
    /// PickImage returning null keeps the existing path, so cancelling the dialog never clears a
    /// logo. The two methods below follow the same rule.
    /// </summary>
    private void PickLogo()
    {
        OfferSettings.LogoPath = executionCoordinator.PickImage() ?? OfferSettings.LogoPath;
    }

    private void PickClientLogo()
    {
        OfferSettings.ClientLogoPath = executionCoordinator.PickImage() ?? OfferSettings.ClientLogoPath;
    }

    private void PickSignature()
    {
        OfferSettings.SignatureImagePath = executionCoordinator.PickImage() ?? OfferSettings.SignatureImagePath;
    }

    /// <summary>
    /// Returns a file path, not a folder. The preview file wins, then the first export result with
    /// a path, else null, which disables OpenPreviewFolderCommand.
    /// </summary>
    private string? GetExportTargetFolder()
    {
        if (!string.IsNullOrWhiteSpace(ExportResult.PreviewFilePath))
            return ExportResult.PreviewFilePath;
        return ExportResult.Results.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.FilePath))?.FilePath;
    }

    /// <summary>
    /// The coordinator receives that file path and does the opening.
    /// </summary>
    private void OpenPreviewFolder()
    {
        var path = GetExportTargetFolder();
        if (path != null)
            executionCoordinator.OpenPreviewFolder(path);
    }

    /// <summary>
    /// Delivers the selected documents as a package. The IsBusy guard blocks a second run, and
    /// setting IsBusy also disables the command through RaiseCanExecuteChanged. The finally block
    /// resets busy even when delivery throws, then re-checks the folder command, since delivery may
    /// have produced result paths.
    /// </summary>
    private async Task DeliverPackageAsync()
    {
        if (!CanDeliverPackage() || IsBusy) return;

        IsBusy = true;
        try
        {
            await executionCoordinator.DeliverPackageAsync(
                () => EnsureExportAllowedAsync(),
                previewService,
                DocumentSelector,
                ExportResult,
                DocumentErrors,
                session,
                ProjectTitle,
                SaveOfferSettings);
        }
        finally
        {
            IsBusy = false;
            openPreviewFolderCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The gate handed to every export. It checks export permission first, then read-only state,
    /// then whether unfrozen prices need confirmation, and stops at the first failure. Each warning
    /// is shown through the application dispatcher, so it appears on the UI thread. Returns true
    /// only when the export may proceed.
    /// </summary>
    private async Task<bool> EnsureExportAllowedAsync()
    {
        if (!permissions.CanExportDocuments)
        {
            // A blank role message falls back to a generic text.
            var roleMsg = UserRolePermissions.GetRoleReadOnlyMessage(permissions.CurrentRole);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                MileTo.Wpf.Infrastructure.WpfDialogService.Warning(
                    "Exportar",
                    string.IsNullOrWhiteSpace(roleMsg) ? "Su rol no permite exportar documentos." : roleMsg));
            return false;
        }

        if (session.IsReadOnly)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                MileTo.Wpf.Infrastructure.WpfDialogService.Warning(
                    "Exportar",
                    "El proyecto está en solo lectura; no se puede exportar."));
            return false;
        }

        // When the policy needs no confirmation, the export proceeds without any prompt.
        if (!priceFreezePolicy.RequiresConfirmation(session.ProjectInfo))
        {
            return true;
        }

        var decision = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            MileTo.Wpf.Infrastructure.WpfDialogService.PromptExportWithoutFrozenPrices());

        switch (decision)
        {
            case ExportPriceFreezeDecision.FreezeAndProceed:
                // The cost is built from the session data before freezing and passed to the freeze
                // service. The project info is then marked dirty, so the freeze is kept on the
                // next save.
                var costBeforeFreeze = dashboard.BuildCost(session.Data);
                priceFreezeService.Freeze(session.Data, session.ProjectInfo.UsuarioNombre ?? string.Empty, costBeforeFreeze);
                session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                return true;
            case ExportPriceFreezeDecision.ProceedWithRisk:
                // Proceeding without a freeze is recorded as a lifecycle audit entry before the
                // export continues.
                audit.RecordLifecycle("ExportSinCongelar", "Exportación sin congelar precios del proyecto");
                return true;
            // Any other decision, such as cancelling the prompt, stops the export.
            default:
                return false;
        }
    }
    /// <summary>
    /// Editor properties whose change should refresh the preview; OnOfferSettingsChanged ignores
    /// every other name. Entries use nameof, so renaming an editor property keeps this set in step,
    /// while a new editor property needs adding here to trigger previews.
    /// </summary>
    private static readonly HashSet<string> DocumentAffectingProperties = new(StringComparer.Ordinal)
    {
        nameof(OfferSettingsEditorVm.TemplateOption),
        nameof(OfferSettingsEditorVm.ExcelTemplateOption),
        nameof(OfferSettingsEditorVm.OfferTitle),
        nameof(OfferSettingsEditorVm.OfferNumber),
        nameof(OfferSettingsEditorVm.RevisionTag),
        nameof(OfferSettingsEditorVm.OfferDate),
        nameof(OfferSettingsEditorVm.RecipientName),
        nameof(OfferSettingsEditorVm.RecipientCompany),
        nameof(OfferSettingsEditorVm.Reference),
        nameof(OfferSettingsEditorVm.MontajeText),
        nameof(OfferSettingsEditorVm.ScopeText),
        nameof(OfferSettingsEditorVm.ExclusionsText),
        nameof(OfferSettingsEditorVm.CommercialConditionsText),
        nameof(OfferSettingsEditorVm.ObservationsText),
        nameof(OfferSettingsEditorVm.IncludeDrawingList),
        nameof(OfferSettingsEditorVm.IncludePresentationLetter),
        nameof(OfferSettingsEditorVm.PresentationLetterTitle),
        nameof(OfferSettingsEditorVm.PresentationLetterText),
        nameof(OfferSettingsEditorVm.CompanyName),
        nameof(OfferSettingsEditorVm.CompanyRut),
        nameof(OfferSettingsEditorVm.CompanyAddress),
        nameof(OfferSettingsEditorVm.CompanyPhone),
        nameof(OfferSettingsEditorVm.CompanyEmail),
        nameof(OfferSettingsEditorVm.CompanyWebsite),
        nameof(OfferSettingsEditorVm.LogoPath),
        nameof(OfferSettingsEditorVm.ClientLogoPath),
        nameof(OfferSettingsEditorVm.SignatureName),
        nameof(OfferSettingsEditorVm.SignatureRole),
        nameof(OfferSettingsEditorVm.SignatureRut),
        nameof(OfferSettingsEditorVm.SignaturePhone),
        nameof(OfferSettingsEditorVm.SignatureEmail),
        nameof(OfferSettingsEditorVm.SignatureImagePath),
        nameof(OfferSettingsEditorVm.IncludeIvaNote),
        nameof(OfferSettingsEditorVm.ShowUnitPricesInItemizado),
        nameof(OfferSettingsEditorVm.ShowCostComponentDistribution),
        nameof(OfferSettingsEditorVm.OcultarGgYUtilidadEnResumen),
        nameof(OfferSettingsEditorVm.IncludeEquipmentBrands),
        nameof(OfferSettingsEditorVm.EquipmentBrandsText),
    };
}
