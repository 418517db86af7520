/*
 * Backs the page that lists an open project's technical antecedent documents. Load reads rows from
 * the documents workspace service into a master list of AntecedenteRowVm wrappers, each given
 * OnRowEdited as its edit callback, and ApplyFilter rebuilds the bound FilteredRows from that list
 * by tipo, plano discipline, inspection state and search text. Add, duplicate, remove and vigente
 * actions go through the service, then update the master list, set a local dirty flag and
 * re-announce the KPI properties, which are all computed on demand from the master list. Save
 * writes the cut-off date, commits through the service and reloads, while Cancel discards and
 * reloads. File preview state lives in a DocumentsPreviewCoordinator whose change notifications
 * are forwarded under the same property names.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Infrastructure.Security;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Documents;

/// <summary>
/// Implements the shell's page contracts: HasPendingChanges reports the local dirty flag,
/// TryDiscardChanges reloads to drop edits, and Refresh simply calls Load.
/// </summary>
public sealed class DocumentsViewModel : ViewModelBase, IPageWithPendingChanges, IRefreshablePage
{
    /// <summary>
    /// Used to open a project and to refresh the shell chrome whenever dirty state or offer data
    /// change.
    /// </summary>
    private readonly IShellNavigationHost shell;
    /// <summary>
    /// Supplies IsReadOnly, which gates every editing command and method, and ProjectInfo for the
    /// PDF export; it also receives MarkDirty when planos or exclusions are pushed into the offer.
    /// </summary>
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService projectWorkspace;
    /// <summary>
    /// Only CanExportDocuments is read, to enable the PDF export command.
    /// </summary>
    private readonly IPermissionService permissions;
    /// <summary>
    /// Source of the row models and owner of add, duplicate, remove, vigente marking, save, discard
    /// and offer synchronisation.
    /// </summary>
    private readonly IDocumentsWorkspaceService documents;
    private readonly DocumentsPreviewCoordinator previewCoordinator;
    /// <summary>
    /// Backing field for SelectedRow; assign through the property so selection commands and the
    /// preview refresh.
    /// </summary>
    private AntecedenteRowVm? selectedRow;
    /// <summary>
    /// Paired with sinFechaCorte: the FechaCorte setter clears sinFechaCorte for a non-null date,
    /// and the SinFechaCorte setter nulls the date when switched on. Load writes both fields
    /// directly so a reload never marks the page dirty.
    /// </summary>
    private DateTime? fechaCorte;
    /// <summary>
    /// Set by MarkDirtyLocal (never in a read-only session) and cleared by Load and Save; it drives
    /// the Save and Cancel commands.
    /// </summary>
    private bool isDirty;
    /// <summary>
    /// Every row of the project regardless of filters; ApplyFilter always rebuilds FilteredRows
    /// from it and every KPI counts over it.
    /// </summary>
    private readonly List<AntecedenteRowVm> allRows = new();
    private string searchText = "";
    private string tipoFilter = "Todos";
    private bool sinFechaCorte = true;
    private string summaryText = "";
    private string statusMessage = "";
    /// <summary>
    /// Starts true so the commands that need an open project stay disabled until Load finds one.
    /// </summary>
    private bool showEmptyState = true;
    /// <summary>
    /// Discipline chosen under the Plano filter; null or blank means all plano disciplines.
    /// </summary>
    private string? selectedPlanoDisciplina;
    /// <summary>
    /// Raw target last passed to SelectNavFilter, such as "Plano_Esp:Electricidad" or
    /// "Planos_Todos", used by the IsNav flags.
    /// </summary>
    private string selectedNavFilter = "Todos";
    private string inspectionFilter = "Todos";

    /// <summary>
    /// One item per discipline that has plano rows, with its row count and selection flag;
    /// UpdateEspecialidadesPlanos updates existing items in place and only adds or removes the ones
    /// that change.
    /// </summary>
    public ObservableCollection<PlanoEspecialidadFilterItem> EspecialidadesPlanos { get; } = new();

    /// <summary>
    /// Pulls the services from the app host and chains to the injectable constructor.
    /// </summary>
    public DocumentsViewModel(IShellNavigationHost shell, WpfAppHost host) : this(shell, host.Session, host.ProjectWorkspace, host.Permissions, host.Documents) { }

    /// <summary>
    /// The attribute makes ActivatorUtilities choose this overload when the view model is resolved
    /// through dependency injection.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public DocumentsViewModel(IShellNavigationHost shell, BudgetProjectSession session, IProjectWorkspaceService projectWorkspace, IPermissionService permissions, IDocumentsWorkspaceService documents)
    {
        this.shell = shell;
        this.session = session;
        this.projectWorkspace = projectWorkspace;
        this.permissions = permissions;
        this.documents = documents;
        FilteredRows = new ObservableCollection<AntecedenteRowVm>();
        TipoOptions = new ObservableCollection<string>(new[] { "Todos" }.Concat(AntecedenteTecnicoTipo.All));

        // Add, sync and append need an open project and a writable session; selection-based
        // commands need a selected row. Enabled states are re-read only when
        // RaiseCanExecuteChanged is called from RaiseToolbarCommandStates, RaiseSelectionCommands,
        // NotifyDirty or the SearchText setter.
        AddAntecedenteCommand = new RelayCommand(AddAntecedenteConTipo, () => !ShowEmptyState && !session.IsReadOnly);
        DuplicateCommand = new RelayCommand(DuplicateSelected, () => SelectedRow is not null && !session.IsReadOnly);
        RemoveCommand = new RelayCommand(RemoveSelected, () => SelectedRow is not null && !session.IsReadOnly);
        MarkVigenteCommand = new RelayCommand(MarkVigente, () => SelectedRow is not null && !session.IsReadOnly);
        AttachFileCommand = new RelayCommand(AttachFile, () => SelectedRow is not null && !session.IsReadOnly);
        // Enabled when either the row passed as the command parameter, such as a list item's
        // button, or the selected row has a non-blank file path; OpenAttachedFile prefers the
        // parameter row.
        OpenAttachedFileCommand = new RelayCommand<object?>(OpenAttachedFile, param =>
            (param is AntecedenteRowVm row && !string.IsNullOrWhiteSpace(row.RutaArchivo))
            || (SelectedRow is not null && !string.IsNullOrWhiteSpace(SelectedRow.RutaArchivo)));
        OpenContainingFolderCommand = new RelayCommand(OpenContainingFolder, () => SelectedRow is not null && !string.IsNullOrWhiteSpace(SelectedRow.RutaArchivo));
        SaveCommand = new RelayCommand(Save, () => HasPendingChanges && !session.IsReadOnly);
        CancelCommand = new RelayCommand(Cancel, () => HasPendingChanges && !session.IsReadOnly);
        SyncPlanosCommand = new RelayCommand(SyncPlanos, () => !ShowEmptyState && !session.IsReadOnly);
        AppendExclusionsCommand = new RelayCommand(() => AppendExclusions(false), () => !ShowEmptyState && !session.IsReadOnly);
        // Has no CanExecute predicate, so it stays available in the empty state where no project
        // is open.
        OpenProjectCommand = new RelayCommand(() => shell.OpenProjectAsync(), null);
        ExportPdfCommand = new RelayCommand(ExportPdf, () => !ShowEmptyState && permissions.CanExportDocuments);
        SelectTipoFilterCommand = new RelayCommand<string>(SelectTipoFilter);
        SelectNavFilterCommand = new RelayCommand<string>(SelectNavFilter);
        ToggleInspectionFilterCommand = new RelayCommand<string>(ToggleInspectionFilter);

        // The coordinator reads the current selection through this delegate each time it updates,
        // so it keeps no copy of the selection itself.
        previewCoordinator = new DocumentsPreviewCoordinator(() => SelectedRow);
        // Re-raises each coordinator change under the same property name, which is why the preview
        // properties below can simply forward to the coordinator.
        previewCoordinator.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not null)
            {
                OnPropertyChanged(e.PropertyName);
            }
        };
        PreviousPreviewPageCommand = previewCoordinator.PreviousPreviewPageCommand;
        NextPreviewPageCommand = previewCoordinator.NextPreviewPageCommand;
        // Enabled only while there is search text; the SearchText setter re-evaluates it.
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => !string.IsNullOrEmpty(SearchText));
        CopyFilePathCommand = new RelayCommand(CopyFilePath, () => SelectedRow is not null && !string.IsNullOrWhiteSpace(SelectedRow.RutaArchivo));
    }

    /// <summary>
    /// Computed on demand but announced only from Load, so bindings pick up a change when the page
    /// loads.
    /// </summary>
    public bool CanEdit => !ShowEmptyState && !session.IsReadOnly;
    public bool IsReadOnly => session.IsReadOnly;
    /// <summary>
    /// Set and announced only by Load, around the reload.
    /// </summary>
    public bool IsLoading { get; private set; }

    public ObservableCollection<AntecedenteRowVm> FilteredRows { get; }
    public ObservableCollection<string> TipoOptions { get; }

    public System.Windows.Media.ImageSource? PreviewImage => previewCoordinator.PreviewImage;
    public bool HasPreviewImage => previewCoordinator.HasPreviewImage;
    public bool IsPreviewLoading => previewCoordinator.IsPreviewLoading;
    public string? SelectedFileExtensionBadge => previewCoordinator.SelectedFileExtensionBadge;
    public string? SelectedFileSizeText => previewCoordinator.SelectedFileSizeText;
    public bool SelectedFileExists => previewCoordinator.SelectedFileExists;
    public bool IsPdfMultiPage => previewCoordinator.IsPdfMultiPage;
    public string? PreviewPageIndicator => previewCoordinator.PreviewPageIndicator;
    public ICommand PreviousPreviewPageCommand { get; }
    public ICommand NextPreviewPageCommand { get; }

    /// <summary>
    /// The setter raises HasSelectedRow, re-evaluates the selection commands and refreshes the
    /// preview even when the same row is assigned again, since the SetProperty result is not
    /// checked.
    /// </summary>
    public AntecedenteRowVm? SelectedRow
    {
        get => selectedRow;
        set
        {
            SetProperty(ref selectedRow, value);
            OnPropertyChanged(nameof(HasSelectedRow));
            RaiseSelectionCommands();
            UpdateFilePreview();
        }
    }

    public bool HasSelectedRow => SelectedRow is not null;

    /// <summary>
    /// Each change reruns the filter at once, updates the count label and re-evaluates
    /// ClearSearchCommand.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                ApplyFilter();
                NotifyListMeta();
                ((RelayCommand)ClearSearchCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The setter path used by EnsureVisibleInFilter; it reruns the filter and raises the IsTipo
    /// flags and the count label.
    /// </summary>
    public string TipoFilter
    {
        get => tipoFilter;
        set
        {
            if (!SetProperty(ref tipoFilter, value))
            {
                return;
            }

            ApplyFilter();
            NotifyTipoFlags();
            NotifyListMeta();
        }
    }

    /// <summary>
    /// Switching it on clears FechaCorte through that property's setter; switching it off keeps any
    /// existing date. Either way the page is marked dirty and the status shows pending changes.
    /// </summary>
    public bool SinFechaCorte
    {
        get => sinFechaCorte;
        set
        {
            if (!SetProperty(ref sinFechaCorte, value))
            {
                return;
            }

            if (value)
            {
                FechaCorte = null;
            }

            OnPropertyChanged(nameof(FechaCorteChip));
            MarkDirtyLocal();
            StatusMessage = "Cambios pendientes de guardar";
        }
    }

    /// <summary>
    /// A non-null date also turns off the no-date flag through its field, then SinFechaCorte is
    /// announced by hand; setting null leaves the flag as it was.
    /// </summary>
    public DateTime? FechaCorte
    {
        get => fechaCorte;
        set
        {
            if (!SetProperty(ref fechaCorte, value))
            {
                return;
            }

            if (value is not null)
            {
                sinFechaCorte = false;
            }

            OnPropertyChanged(nameof(SinFechaCorte));
            OnPropertyChanged(nameof(FechaCorteChip));
            MarkDirtyLocal();
            StatusMessage = "Cambios pendientes de guardar";
        }
    }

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

    /// <summary>
    /// True when no project is open; a change re-evaluates the toolbar commands whose guards read
    /// it.
    /// </summary>
    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set
        {
            if (!SetProperty(ref showEmptyState, value))
            {
                return;
            }

            RaiseToolbarCommandStates();
        }
    }

    /// <summary>
    /// Reports only this page's local flag, not the session's dirty state.
    /// </summary>
    public bool HasPendingChanges => isDirty;
    
    /// <summary>
    /// Type counts compare Tipo case-insensitively with literal type names and ignore every active
    /// filter.
    /// </summary>
    public int KpiPlanosCount => allRows.Count(r => string.Equals(r.Tipo, "Plano", StringComparison.OrdinalIgnoreCase));
    public int KpiEspecCount => allRows.Count(r => string.Equals(r.Tipo, "Especificación", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Counts both "Addenda" and "Aclaración" rows.
    /// </summary>
    public int KpiAddendasCount => allRows.Count(r => string.Equals(r.Tipo, "Addenda", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Tipo, "Aclaración", StringComparison.OrdinalIgnoreCase));
    public int KpiConsultasCount => allRows.Count(r => string.Equals(r.Tipo, "Consulta", StringComparison.OrdinalIgnoreCase));
    public int KpiTotalCount => allRows.Count;
    /// <summary>
    /// A row pending confirmation by the mandante is never counted as vigente, even when its
    /// EsVigente flag is set.
    /// </summary>
    public int KpiVigentesCount => allRows.Count(r => r.EsVigente && !r.EsPendienteMandante);
    public int KpiPendientesMandanteCount => allRows.Count(r => r.EsPendienteMandante);
    public bool HasPendingAddendas => KpiAddendasCount > 0;

    /// <summary>
    /// Example: 7 vigentes of 9 rows gives 77.78, rounded to "78%"; 1 of 8 gives 12.5, rounded away
    /// from zero to "13%". With no rows it returns "0%" instead of dividing by zero.
    /// </summary>
    public string KpiReadinessPercent
    {
        get
        {
            if (KpiTotalCount == 0) return "0%";
            var pct = (int)Math.Round(KpiVigentesCount * 100.0 / KpiTotalCount, MidpointRounding.AwayFromZero);
            return $"{pct}%";
        }
    }

    public string KpiReadinessLabel
    {
        get
        {
            if (KpiTotalCount == 0) return "Aun no hay documentos incorporados";
            return $"{KpiVigentesCount} vigentes · {KpiPendientesMandanteCount} pendientes de confirmar";
        }
    }

    public string KpiLastReviewLabel
    {
        get
        {
            // Takes the latest document date without its time part; DefaultIfEmpty makes Max
            // return default(DateTime) when no row has a date, which becomes "Sin registro".
            // Today's date shows "Hoy", any other is formatted "dd MMM" in es-CL.
            var latest = allRows
                .Select(row => row.FechaDocumento)
                .Where(date => date.HasValue)
                .Select(date => date!.Value.Date)
                .DefaultIfEmpty()
                .Max();
            if (latest == default)
                return "Sin registro";
            if (latest == DateTime.Today)
                return "Hoy";
            return latest.ToString("dd MMM", CultureInfo.GetCultureInfo("es-CL"));
        }
    }

    public string KpiLastReviewResponsible
    {
        get
        {
            // Walks dated rows from newest to oldest and takes the first non-blank trimmed
            // responsible, so an older row supplies the name when the newest has none; undated
            // rows are never considered.
            var latestResponsable = allRows
                .Where(row => row.FechaDocumento.HasValue)
                .OrderByDescending(row => row.FechaDocumento)
                .Select(row => row.ResponsableRevision?.Trim())
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
            return string.IsNullOrWhiteSpace(latestResponsable)
                ? "Sin responsable asignado"
                : $"Responsable: {latestResponsable}";
        }
    }

    public string KpiExpedienteSubtext
    {
        get
        {
            if (KpiTotalCount == 0) return "Sin documentos incorporados";
            // Anexos adds addendas, aclaraciones and consultas. Example: 3 planos, 2
            // especificaciones, 1 addenda and 2 consultas give "3 Planos · 2 EETT · 3 Anexos".
            return $"{KpiPlanosCount} Planos · {KpiEspecCount} EETT · {KpiAddendasCount + KpiConsultasCount} Anexos";
        }
    }

    public string KpiVigentesRatioText
    {
        get
        {
            if (KpiTotalCount == 0) return "0 / 0";
            return $"{KpiVigentesCount} / {KpiTotalCount} ({KpiReadinessPercent})";
        }
    }

    public string KpiVigenciaSubtext
    {
        get
        {
            // Rows that are neither vigente nor pending count as superseded; pending rows fall in
            // neither this count nor the vigente count.
            var superseded = allRows.Count(r => !r.EsVigente && !r.EsPendienteMandante);
            if (superseded > 0) return $"● {superseded} revisiones archivadas/sustituidas";
            return "● Todo el expediente vigente";
        }
    }

    /// <summary>
    /// Matches "débil" or "ccdd" in the discipline, or "ccdd" in the code, case-insensitively; a
    /// null field yields a null index, which compares false with 0, so the row does not count.
    /// </summary>
    public int KpiCcddCount => allRows.Count(r =>
        r.Disciplina?.IndexOf("débil", StringComparison.OrdinalIgnoreCase) >= 0 ||
        r.Disciplina?.IndexOf("ccdd", StringComparison.OrdinalIgnoreCase) >= 0 ||
        r.Codigo?.IndexOf("ccdd", StringComparison.OrdinalIgnoreCase) >= 0);
    public int KpiConArchivoCount => allRows.Count(r => r.HasFile);
    /// <summary>
    /// Shows the placeholder whenever the no-date flag is set, even if a date value is still
    /// stored; otherwise formats the date as "dd MMM yyyy" in es-CL.
    /// </summary>
    public string FechaCorteChip => SinFechaCorte || FechaCorte is null
        ? "Sin fecha de corte"
        : "Corte · " + FechaCorte.Value.ToString("dd MMM yyyy", CultureInfo.GetCultureInfo("es-CL"));

    /// <summary>
    /// Counts only the visible rows, with the singular wording for exactly one.
    /// </summary>
    public string ListCountLabel
    {
        get
        {
            var n = FilteredRows.Count;
            return n == 1 ? "1 documento" : $"{n} documentos";
        }
    }

    public string SelectedNavFilter => selectedNavFilter;
    public string? SelectedPlanoDisciplina => selectedPlanoDisciplina;
    public string InspectionFilter => inspectionFilter;

    /// <summary>
    /// These flags read the tipo filter and are raised together by NotifyTipoFlags.
    /// </summary>
    public bool IsTipoTodos => string.Equals(TipoFilter, "Todos", StringComparison.OrdinalIgnoreCase);
    public bool IsTipoPlano => string.Equals(TipoFilter, "Plano", StringComparison.OrdinalIgnoreCase);
    public bool IsTipoEspec => string.Equals(TipoFilter, "Especificación", StringComparison.OrdinalIgnoreCase);
    public bool IsTipoAddenda => string.Equals(TipoFilter, "Addenda", StringComparison.OrdinalIgnoreCase);
    public bool IsTipoConsulta => string.Equals(TipoFilter, "Consulta", StringComparison.OrdinalIgnoreCase);

    public bool IsNavTodos => string.Equals(selectedNavFilter, "Todos", StringComparison.OrdinalIgnoreCase) && string.Equals(inspectionFilter, "Todos", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Also true when tipo is Plano with no discipline chosen, for example after the target
    /// "Plano".
    /// </summary>
    public bool IsNavPlanosTodos => string.Equals(selectedNavFilter, "Planos_Todos", StringComparison.OrdinalIgnoreCase) || (string.Equals(TipoFilter, "Plano", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(selectedPlanoDisciplina));
    public bool IsNavEspec => string.Equals(selectedNavFilter, "Especificación", StringComparison.OrdinalIgnoreCase) || string.Equals(TipoFilter, "Especificación", StringComparison.OrdinalIgnoreCase);
    public bool IsNavAddenda => string.Equals(selectedNavFilter, "Addenda", StringComparison.OrdinalIgnoreCase) || string.Equals(TipoFilter, "Addenda", StringComparison.OrdinalIgnoreCase);
    public bool IsNavConsulta => string.Equals(selectedNavFilter, "Consulta", StringComparison.OrdinalIgnoreCase) || string.Equals(TipoFilter, "Consulta", StringComparison.OrdinalIgnoreCase);
    public bool IsFilterSoloVigentes => string.Equals(inspectionFilter, "SoloVigentes", StringComparison.OrdinalIgnoreCase);
    public bool IsFilterConArchivo => string.Equals(inspectionFilter, "ConArchivo", StringComparison.OrdinalIgnoreCase);
    public string SyncPlanosHelp => "Copia planos vigentes al listado de planos de la oferta PDF.";
    public string AppendExclusionsHelp => "Agrega exclusiones marcadas al texto de exclusiones de la oferta.";

    public ICommand AddAntecedenteCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand MarkVigenteCommand { get; }
    public ICommand AttachFileCommand { get; }
    public ICommand OpenAttachedFileCommand { get; }
    public ICommand OpenContainingFolderCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SyncPlanosCommand { get; }
    public ICommand AppendExclusionsCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand SelectTipoFilterCommand { get; }
    public ICommand SelectNavFilterCommand { get; }
    public ICommand ToggleInspectionFilterCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand CopyFilePathCommand { get; }

    /// <summary>
    /// Tipo buttons go through the nav logic so the tipo, discipline and nav highlighting stay
    /// consistent.
    /// </summary>
    private void SelectTipoFilter(string? tipo) => SelectNavFilter(tipo);

    public void SelectNavFilter(string? target)
    {
        var t = string.IsNullOrWhiteSpace(target) ? "Todos" : target.Trim();
        selectedNavFilter = t;
        
        // The prefix is matched case-insensitively and the discipline is whatever follows it,
        // after the whole target was trimmed.
        if (t.StartsWith("Plano_Esp:", StringComparison.OrdinalIgnoreCase))
        {
            tipoFilter = "Plano";
            selectedPlanoDisciplina = t.Substring("Plano_Esp:".Length);
        }
        else if (t.Equals("Planos_Todos", StringComparison.OrdinalIgnoreCase) || t.Equals("Plano", StringComparison.OrdinalIgnoreCase))
        {
            tipoFilter = "Plano";
            selectedPlanoDisciplina = null;
        }
        else
        {
            // Unknown values are stored too; ApplyFilter then applies no type filter because none
            // of its branches match.
            tipoFilter = t;
            selectedPlanoDisciplina = null;
        }

        UpdatePlanoEspecialidadSelection();
        ApplyFilter();
        NotifyNavFlags();
    }

    public void ToggleInspectionFilter(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        inspectionFilter = string.Equals(inspectionFilter, target, StringComparison.OrdinalIgnoreCase)
            ? "Todos"
            : target;
        ApplyFilter();
        NotifyNavFlags();
    }

    /// <summary>
    /// Also raises the IsTipo flags, since the IsNav flags depend on the tipo filter too.
    /// </summary>
    private void NotifyNavFlags()
    {
        OnPropertyChanged(nameof(SelectedNavFilter));
        OnPropertyChanged(nameof(SelectedPlanoDisciplina));
        OnPropertyChanged(nameof(InspectionFilter));
        OnPropertyChanged(nameof(IsNavTodos));
        OnPropertyChanged(nameof(IsNavPlanosTodos));
        OnPropertyChanged(nameof(IsNavEspec));
        OnPropertyChanged(nameof(IsNavAddenda));
        OnPropertyChanged(nameof(IsNavConsulta));
        OnPropertyChanged(nameof(IsFilterSoloVigentes));
        OnPropertyChanged(nameof(IsFilterConArchivo));
        NotifyTipoFlags();
    }

    private void NotifyTipoFlags()
    {
        OnPropertyChanged(nameof(IsTipoTodos));
        OnPropertyChanged(nameof(IsTipoPlano));
        OnPropertyChanged(nameof(IsTipoEspec));
        OnPropertyChanged(nameof(IsTipoAddenda));
        OnPropertyChanged(nameof(IsTipoConsulta));
    }

    /// <summary>
    /// Plano rows are grouped by trimmed discipline, ignoring case, with blank disciplines under
    /// "Sin clasificar", then sorted by the current culture.
    /// </summary>
    private void UpdateEspecialidadesPlanos()
    {
        var distributions = allRows
            .Where(r => r.IsTipoPlano)
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Disciplina) ? "Sin clasificar" : r.Disciplina!.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Existing items are looked up case-insensitively so their counts and selection update in
        // place and the bound objects stay the same.
        var existing = EspecialidadesPlanos.ToDictionary(x => x.Disciplina, StringComparer.OrdinalIgnoreCase);

        // Remove disciplines that no longer have any plans
        foreach (var toRemove in EspecialidadesPlanos.Where(x => !distributions.Any(g => string.Equals(g.Key, x.Disciplina, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // Removal is done over a ToList snapshot because the collection cannot change while it
            // is enumerated.
            EspecialidadesPlanos.Remove(toRemove);
        }

        // Existing items get a new count and selection flag; the icon is assigned only when an
        // item is created.
        foreach (var grp in distributions)
        {
            var disc = grp.Key;
            var count = grp.Count();
            var icon = GetIconForDisciplina(disc);
            var isSelected = string.Equals(tipoFilter, "Plano", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(selectedPlanoDisciplina) && string.Equals(selectedPlanoDisciplina, disc, StringComparison.OrdinalIgnoreCase);

            if (existing.TryGetValue(disc, out var item))
            {
                item.Count = count;
                item.IsSelected = isSelected;
            }
            else
            {
                // The command captures the group key, so clicking it navigates with "Plano_Esp:"
                // plus this exact discipline text.
                var newItem = new PlanoEspecialidadFilterItem
                {
                    Disciplina = disc,
                    DisplayName = disc,
                    Icon = icon,
                    Count = count,
                    IsSelected = isSelected,
                    SelectCommand = new RelayCommand(() => SelectNavFilter($"Plano_Esp:{disc}"))
                };
                EspecialidadesPlanos.Add(newItem);
            }
        }

        // Reapplies the selection rule to every item, including those added above.
        UpdatePlanoEspecialidadSelection();
    }

    /// <summary>
    /// An item is selected only when the tipo filter is Plano, a discipline is chosen and it equals
    /// the item's discipline ignoring case.
    /// </summary>
    private void UpdatePlanoEspecialidadSelection()
    {
        foreach (var item in EspecialidadesPlanos)
        {
            item.IsSelected = string.Equals(tipoFilter, "Plano", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(selectedPlanoDisciplina)
                && string.Equals(item.Disciplina, selectedPlanoDisciplina, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Substrings are tested in order and the first match wins, so "Electricidad y redes" gets ⚡
    /// before the "red" test is reached; blank or unmatched names get 📐.
    /// </summary>
    private static string GetIconForDisciplina(string? disciplina)
    {
        if (string.IsNullOrWhiteSpace(disciplina)) return "📐";
        var d = disciplina.Trim();
        if (d.IndexOf("eléctr", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("electr", StringComparison.OrdinalIgnoreCase) >= 0) return "⚡";
        if (d.IndexOf("débil", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("debil", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("ccdd", StringComparison.OrdinalIgnoreCase) >= 0) return "📡";
        if (d.IndexOf("telecom", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("red", StringComparison.OrdinalIgnoreCase) >= 0) return "📶";
        if (d.IndexOf("clima", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("hvac", StringComparison.OrdinalIgnoreCase) >= 0) return "❄️";
        if (d.IndexOf("sanitar", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("agua", StringComparison.OrdinalIgnoreCase) >= 0) return "💧";
        if (d.IndexOf("arquitec", StringComparison.OrdinalIgnoreCase) >= 0) return "🏛️";
        if (d.IndexOf("estructur", StringComparison.OrdinalIgnoreCase) >= 0) return "🏗️";
        if (d.IndexOf("seguridad", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("incendio", StringComparison.OrdinalIgnoreCase) >= 0) return "🚨";
        return "📐";
    }

    private void NotifyListMeta()
    {
        OnPropertyChanged(nameof(ListCountLabel));
    }

    /// <summary>
    /// Because Load discards the service's pending changes, a refresh also drops unsaved edits.
    /// </summary>
    public void Refresh() => Load();

    public void Load()
    {
        // IsLoading has a private setter with no notification, so the change is announced by hand
        // here and in the finally block.
        IsLoading = true;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            // With no open project the lists and dirty flag are cleared and the service is not
            // touched.
            ShowEmptyState = !projectWorkspace.HasOpenProject;
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(IsReadOnly));
            if (ShowEmptyState)
            {
                allRows.Clear();
                FilteredRows.Clear();
                SummaryText = "";
                isDirty = false;
                return;
            }

            // Drops any pending changes in the service before reading, so the rows reflect its
            // last saved state.
            documents.DiscardChanges();
            allRows.Clear();
            foreach (var row in documents.GetRows())
            {
                // Each wrapper gets OnRowEdited, so inline edits mark the page dirty and refresh
                // the KPIs and discipline list.
                allRows.Add(new AntecedenteRowVm(row, OnRowEdited));
            }

            // Written to the fields so the reload does not run the setters' dirty marking; both
            // properties are announced by hand.
            fechaCorte = documents.GetFechaCorte();
            sinFechaCorte = fechaCorte is null;
            OnPropertyChanged(nameof(FechaCorte));
            OnPropertyChanged(nameof(SinFechaCorte));

            // The summary line comes from the service's own totals, not from the master list.
            var sum = documents.Summarize();
            SummaryText = $"{sum.Total} documentos · {sum.Planos} planos · {sum.PendientesMandante} pendientes";
            isDirty = false;
            StatusMessage = "";
            // Disciplines are rebuilt before filtering so the selection flags match the restored
            // filter; ApplyFilter may then pick the first visible row.
            UpdateEspecialidadesPlanos();
            ApplyFilter();
            NotifyDirty();
            NotifyKpisChanged();
        }
        finally
        {
            // Runs even if the service throws, so the loading indicator is always reset.
            IsLoading = false;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>
    /// Always returns true: with pending changes it discards them and reloads before allowing the
    /// page to be left.
    /// </summary>
    public bool TryDiscardChanges()
    {
        if (!HasPendingChanges)
        {
            return true;
        }

        Cancel();
        return true;
    }

    private void AddAntecedenteConTipo()
    {
        if (session.IsReadOnly) return;
        // A null choice means the user cancelled, and nothing is added.
        var tipo = WpfDialogService.PromptChoice(
            "Agregar antecedente",
            "Tipo de antecedente a agregar:",
            AntecedenteTecnicoTipo.All);
        if (tipo is null) return;
        AddNew(tipo);
    }

    /// <summary>
    /// For planos it asks the discipline (defaulting to Electricidad) and then file or folder
    /// selection; other types ask only file or folder. Any cancelled dialog or empty selection
    /// returns without changes.
    /// </summary>
    private void AddNew(string tipo)
    {
        if (session.IsReadOnly) return;

        string? disciplina = null;
        if (string.Equals(tipo, "Plano", StringComparison.OrdinalIgnoreCase))
        {
            disciplina = WpfDialogService.PromptChoice(
                "Especialidad del plano",
                "¿De qué especialidad son los planos a agregar?",
                AntecedenteDisciplina.All,
                "Electricidad");
            if (disciplina is null) return;

            var selectionMode = WpfDialogService.PromptChoice(
                "Incorporar planos · " + disciplina,
                "Seleccione cómo desea seleccionar los planos:",
                new[] { "Seleccionar archivos de planos (con vista previa)", "Importar carpeta completa" },
                "Seleccionar archivos de planos (con vista previa)");
            if (selectionMode is null) return;

            string[]? files;
            // The choice is recognised by the label prefix, so both option lists must keep their
            // first label starting with "Seleccionar archivos".
            if (selectionMode.StartsWith("Seleccionar archivos", StringComparison.OrdinalIgnoreCase))
            {
                files = WpfDialogService.PromptSelectBlueprintFiles($"Seleccionar planos de {disciplina}");
            }
            else
            {
                var folder = WpfDialogService.PromptSelectFolder($"Seleccionar carpeta de planos · {disciplina}");
                if (folder is null) return;
                files = WpfDialogService.PromptSelectFilesInFolder(folder, "Agregar planos desde carpeta");
            }

            if (files is null || files.Length == 0) return;
            AddFiles(tipo, files, disciplina);
        }
        else
        {
            var mode = WpfDialogService.PromptChoice(
                $"Incorporar {tipo}",
                "Seleccione cómo desea agregar los documentos:",
                new[] { "Seleccionar archivos directamente", "Importar carpeta completa" },
                "Seleccionar archivos directamente");
            if (mode is null) return;

            string[]? files;
            if (mode.StartsWith("Seleccionar archivos", StringComparison.OrdinalIgnoreCase))
            {
                files = WpfDialogService.PromptOpenDocuments();
            }
            else
            {
                var folder = WpfDialogService.PromptSelectFolder($"Seleccionar carpeta con archivos de tipo \"{tipo}\"");
                if (folder is null) return;
                files = WpfDialogService.PromptSelectFilesInFolder(folder, "Agregar antecedente");
            }

            if (files is null || files.Length == 0) return;
            AddFiles(tipo, files);
        }
    }

    /// <summary>
    /// Adds one row per file unless its derived code already exists for the same tipo, then
    /// navigates to and selects the last added row.
    /// </summary>
    internal void AddFiles(string tipo, string[] filePaths, string? disciplina = null)
    {
        // Existing non-blank trimmed codes of this tipo only, compared case-insensitively; codes
        // under other types do not block a file.
        var existingCodigos = allRows
            .Where(x => string.Equals(x.Tipo, tipo, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Codigo?.Trim() ?? "")
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        AntecedenteRowVm? lastAdded = null;
        var skipped = 0;
        var isPlano = string.Equals(tipo, "Plano", StringComparison.OrdinalIgnoreCase);

        foreach (var filePath in filePaths)
        {
            // The code is the file name without extension, e.g. "E-01.pdf" gives "E-01"; for
            // planos with a discipline it then goes through ApplyCodigoPrefix.
            var rawCodigo = Path.GetFileNameWithoutExtension(filePath);
            var codigoFromPath = isPlano && disciplina is not null
                ? AntecedenteDisciplina.ApplyCodigoPrefix(rawCodigo, disciplina)
                : rawCodigo;

            // Codes added during the loop are also checked, so "E-01.pdf" and "E-01.dwg" in one
            // batch add a single row and count one skip. Blank codes are never deduplicated.
            if (!string.IsNullOrWhiteSpace(codigoFromPath) && existingCodigos.Contains(codigoFromPath))
            {
                skipped++;
                continue;
            }

            lastAdded = AddOneRowRaw(tipo, filePath, disciplina);
            if (!string.IsNullOrWhiteSpace(codigoFromPath))
            {
                existingCodigos.Add(codigoFromPath);
            }
        }

        // Only runs when at least one row was added.
        if (lastAdded is not null)
        {
            UpdateEspecialidadesPlanos();
            // Planos with a discipline jump to that discipline's nav entry; other types only widen
            // the tipo filter if it would hide the new type.
            if (!string.IsNullOrWhiteSpace(disciplina) && isPlano)
            {
                SelectNavFilter($"Plano_Esp:{disciplina}");
            }
            else
            {
                EnsureVisibleInFilter(tipo);
                ApplyFilter();
            }
            SelectedRow = lastAdded;
            MarkDirtyLocal();
            NotifyKpisChanged();
        }

        // Set after MarkDirtyLocal, so the skipped-file message replaces the pending-changes
        // message.
        if (skipped > 0)
            StatusMessage = $"{skipped} archivo(s) omitido(s) por tener el mismo código que un registro \"{tipo}\" existente.";
    }

    /// <summary>
    /// The service creates and tracks the model; the wrapper gets the discipline and file path, and
    /// the code is derived from the file name only when the new model has none. Callers refresh the
    /// filter, selection and KPIs.
    /// </summary>
    private AntecedenteRowVm AddOneRowRaw(string tipo, string? filePath, string? disciplina = null)
    {
        var model = documents.AddNew(tipo);
        var vm = new AntecedenteRowVm(model, OnRowEdited);
        if (!string.IsNullOrWhiteSpace(disciplina))
        {
            vm.Disciplina = disciplina!;
        }
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            vm.RutaArchivo = filePath;
            if (string.IsNullOrWhiteSpace(vm.Codigo))
            {
                var raw = Path.GetFileNameWithoutExtension(filePath);
                vm.Codigo = !string.IsNullOrWhiteSpace(disciplina) && string.Equals(tipo, "Plano", StringComparison.OrdinalIgnoreCase)
                    ? AntecedenteDisciplina.ApplyCodigoPrefix(raw, disciplina)
                    : raw;
            }
        }
        allRows.Add(vm);
        return vm;
    }

    private void EnsureVisibleInFilter(string tipo)
    {
        if (!string.Equals(TipoFilter, "Todos", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(TipoFilter, tipo, StringComparison.OrdinalIgnoreCase))
        {
            TipoFilter = "Todos";
        }
    }

    /// <summary>
    /// The service duplicates the selected model; the copy is added, the filter widened if needed,
    /// and the copy selected.
    /// </summary>
    private void DuplicateSelected()
    {
        if (session.IsReadOnly || SelectedRow is null) return;
        var copy = documents.Duplicate(SelectedRow.Model);
        var vm = new AntecedenteRowVm(copy, OnRowEdited);
        allRows.Add(vm);
        UpdateEspecialidadesPlanos();
        EnsureVisibleInFilter(copy.Tipo);
        ApplyFilter();
        SelectedRow = vm;
        MarkDirtyLocal();
        NotifyKpisChanged();
    }

    /// <summary>
    /// Asks for confirmation, removes the row from the service and the master list, then clears the
    /// selection so ApplyFilter can pick the first visible row.
    /// </summary>
    private void RemoveSelected()
    {
        if (session.IsReadOnly || SelectedRow is null) return;
        if (!WpfDialogService.Confirm("Quitar antecedente", "¿Quitar el registro seleccionado?")) return;
        documents.Remove(SelectedRow.Model);
        allRows.Remove(SelectedRow);
        SelectedRow = null;
        UpdateEspecialidadesPlanos();
        ApplyFilter();
        MarkDirtyLocal();
        NotifyKpisChanged();
    }

    /// <summary>
    /// KPI properties have no backing fields, so they must be re-announced after any change to the
    /// rows or their state.
    /// </summary>
    private void NotifyKpisChanged()
    {
        OnPropertyChanged(nameof(KpiPlanosCount));
        OnPropertyChanged(nameof(KpiEspecCount));
        OnPropertyChanged(nameof(KpiAddendasCount));
        OnPropertyChanged(nameof(KpiConsultasCount));
        OnPropertyChanged(nameof(KpiCcddCount));
        OnPropertyChanged(nameof(KpiConArchivoCount));
        OnPropertyChanged(nameof(KpiTotalCount));
        OnPropertyChanged(nameof(KpiVigentesCount));
        OnPropertyChanged(nameof(KpiPendientesMandanteCount));
        OnPropertyChanged(nameof(HasPendingAddendas));
        OnPropertyChanged(nameof(KpiReadinessPercent));
        OnPropertyChanged(nameof(KpiReadinessLabel));
        OnPropertyChanged(nameof(KpiExpedienteSubtext));
        OnPropertyChanged(nameof(KpiVigentesRatioText));
        OnPropertyChanged(nameof(KpiVigenciaSubtext));
        OnPropertyChanged(nameof(KpiLastReviewLabel));
        OnPropertyChanged(nameof(KpiLastReviewResponsible));
        OnPropertyChanged(nameof(FechaCorteChip));
        NotifyListMeta();
    }

    private void MarkVigente()
    {
        if (session.IsReadOnly || SelectedRow is null) return;
        documents.MarkVigente(SelectedRow.Model);
        // Marking one row as vigente can change the state of other rows in the service, so every
        // row refreshes. The filter and the KPIs are then recalculated.
        foreach (var row in allRows)
        {
            row.RefreshEstado();
        }
        // Refiltering after the refresh keeps the SoloVigentes view in line with the new states.
        ApplyFilter();
        MarkDirtyLocal();
        NotifyKpisChanged();
    }

    /// <summary>
    /// Replaces the selected row's file path. The selection itself does not change, so the
    /// open-file and open-folder commands are re-evaluated here rather than through SelectedRow.
    /// </summary>
    private void AttachFile()
    {
        if (session.IsReadOnly || SelectedRow is null) return;
        var path = WpfDialogService.PromptOpenDocument();
        if (path is null) return;
        SelectedRow.RutaArchivo = path;
        ((RelayCommand<object?>)OpenAttachedFileCommand).RaiseCanExecuteChanged();
        ((RelayCommand)OpenContainingFolderCommand).RaiseCanExecuteChanged();
        UpdateFilePreview();
        MarkDirtyLocal();
    }

    /// <summary>
    /// A row passed as parameter is preferred over the selection; when SafeProcessLauncher fails,
    /// its message, or a default text, is shown in an error dialog.
    /// </summary>
    private void OpenAttachedFile(object? param = null)
    {
        var row = param as AntecedenteRowVm ?? SelectedRow;
        var path = row?.RutaArchivo;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (!SafeProcessLauncher.TryOpenFile(path, out var message))
        {
            WpfDialogService.Error("Abrir archivo", message ?? "No se pudo abrir el archivo de forma segura.");
        }
    }

    /// <summary>
    /// Opens the file's directory only when it exists; otherwise an error dialog is shown and no
    /// process is started.
    /// </summary>
    private void OpenContainingFolder()
    {
        var path = SelectedRow?.RutaArchivo;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
        {
            if (!SafeProcessLauncher.TryOpenFolder(dir, out var message))
            {
                WpfDialogService.Error("Abrir carpeta", message ?? "No se pudo abrir la carpeta del archivo.");
            }
        }
        else
        {
            WpfDialogService.Error("Abrir carpeta", "La carpeta contenedora del archivo no existe o no es accesible.");
        }
    }

    /// <summary>
    /// Blank paths do nothing; on success the status line and a toast both report the copy.
    /// </summary>
    private void CopyFilePath()
    {
        var path = SelectedRow?.RutaArchivo;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            Clipboard.SetText(path);
            StatusMessage = "Ruta de archivo copiada al portapapeles.";
            ShellNotificationService.Instance.ShowCopied("Ruta de archivo copiada al portapapeles.");
        }
        catch
        {
            // Ignore copy failure silently
        }
    }

    /// <summary>
    /// The coordinator reads the selection through the delegate given in the constructor.
    /// </summary>
    private void UpdateFilePreview()
    {
        previewCoordinator.UpdateFilePreview();
    }

    /// <summary>
    /// Writes the cut-off date (null when the no-date flag is set) and commits through the service;
    /// the status text tells the user the project file is written by the shell's own save. The
    /// final Load re-reads rows from the service.
    /// </summary>
    private void Save()
    {
        if (session.IsReadOnly)
        {
            return;
        }

        documents.SetFechaCorte(SinFechaCorte ? null : FechaCorte);
        documents.SaveChanges();
        isDirty = false;
        StatusMessage = "Antecedentes guardados en el proyecto. Use Guardar en la barra superior para persistir el archivo.";
        ShellNotificationService.Instance.ShowSuccess("Antecedentes guardados", "Los cambios se guardaron en el proyecto activo.");
        shell.RefreshChrome();
        NotifyDirty();
        Load();
    }

    /// <summary>
    /// Discards in the service and reloads; Load discards again before reading, with the same
    /// result.
    /// </summary>
    private void Cancel()
    {
        documents.DiscardChanges();
        Load();
    }

    /// <summary>
    /// The pending flag is read before syncing only to choose the message wording; the session is
    /// marked dirty in the ProjectInfo scope only when planos were synced, and the local dirty flag
    /// is not touched.
    /// </summary>
    private void SyncPlanos()
    {
        if (session.IsReadOnly) return;
        var pending = HasPendingChanges;
        var synced = documents.SyncPlanosToOffer();
        if (synced > 0)
        {
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        }
        StatusMessage = synced > 0
            ? pending
                ? $"Se sincronizaron {synced} planos vigentes del borrador actual a la oferta."
                : $"Se sincronizaron {synced} planos vigentes a la oferta."
            : "No había planos vigentes para sincronizar.";
        if (synced > 0)
        {
            ShellNotificationService.Instance.ShowSuccess("Planos sincronizados", $"Se sincronizaron {synced} planos vigentes a la oferta.");
        }
        shell.RefreshChrome();
    }

    /// <summary>
    /// The command passes false for replace; the service returns how many exclusions were added,
    /// and the session is marked dirty only when that is above zero.
    /// </summary>
    private void AppendExclusions(bool replace)
    {
        if (session.IsReadOnly) return;
        var appended = documents.AppendExclusionsToOffer(replace);
        if (appended > 0)
        {
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        }
        StatusMessage = appended > 0
            ? $"Se incorporaron {appended} exclusiones al texto de oferta."
            : "No había exclusiones marcadas para incorporar.";
        shell.RefreshChrome();
    }

    /// <summary>
    /// Filters by tipo and plano discipline, then inspection state, then search text, and orders
    /// newest document date first with undated rows last, then by code.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<AntecedenteRowVm> query = allRows;

        if (string.Equals(tipoFilter, "Plano", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.IsTipoPlano);
            if (!string.IsNullOrWhiteSpace(selectedPlanoDisciplina))
            {
                // Both sides are trimmed, so a row with " Electricidad " matches the chosen
                // "Electricidad".
                query = query.Where(x => string.Equals(x.Disciplina?.Trim(), selectedPlanoDisciplina!.Trim(), StringComparison.OrdinalIgnoreCase));
            }
        }
        else if (string.Equals(tipoFilter, "Especificación", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.IsTipoEspec);
        }
        else if (string.Equals(tipoFilter, "Addenda", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.IsTipoAddenda);
        }
        else if (string.Equals(tipoFilter, "Consulta", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.IsTipoConsulta);
        }

        // Estado de Inspección filter
        if (string.Equals(inspectionFilter, "SoloVigentes", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.EsVigente && !x.EsPendienteMandante);
        }
        else if (string.Equals(inspectionFilter, "ConArchivo", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.HasFile);
        }

        // The trimmed search text is a case-insensitive substring test over seven fields, null
        // fields counting as empty; e.g. "e-0" matches code "E-01".
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var s = SearchText.Trim();
            query = query.Where(x =>
                (x.Codigo ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.Descripcion ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.Revision ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.Disciplina ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.Notas ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.ResponsableRevision ?? "").Contains(s, StringComparison.OrdinalIgnoreCase) ||
                (x.RutaArchivoNombre ?? "").Contains(s, StringComparison.OrdinalIgnoreCase));
        }

        var list = query
            .OrderByDescending(x => x.FechaDocumento)
            .ThenBy(x => x.Codigo)
            .ToList();

        // The same collection instance is cleared and refilled, so bindings to FilteredRows keep
        // working.
        FilteredRows.Clear();
        foreach (var row in list)
        {
            FilteredRows.Add(row);
        }

        // Keeps the selection while it is still visible; otherwise selects the first visible row,
        // or null when the list is empty, which also refreshes the preview.
        if (SelectedRow is null || !FilteredRows.Contains(SelectedRow))
        {
            SelectedRow = FilteredRows.FirstOrDefault();
        }

        NotifyListMeta();
    }

    /// <summary>
    /// Ignored in a read-only session. The status is overwritten only when empty or still showing
    /// the save message, so other messages stay.
    /// </summary>
    private void MarkDirtyLocal()
    {
        if (session.IsReadOnly)
        {
            return;
        }

        isDirty = true;
        if (string.IsNullOrWhiteSpace(StatusMessage) || StatusMessage.StartsWith("Antecedentes guardados", StringComparison.Ordinal))
        {
            StatusMessage = "Cambios pendientes de guardar";
        }

        NotifyDirty();
    }

    /// <summary>
    /// Besides Save and Cancel, refreshes the toolbar commands and the shell chrome so the shell
    /// sees the pending state.
    /// </summary>
    private void NotifyDirty()
    {
        OnPropertyChanged(nameof(HasPendingChanges));
        ((RelayCommand)SaveCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
        RaiseToolbarCommandStates();
        shell.RefreshChrome();
    }

    private void RaiseToolbarCommandStates()
    {
        ((RelayCommand)AddAntecedenteCommand).RaiseCanExecuteChanged();
        ((RelayCommand)SyncPlanosCommand).RaiseCanExecuteChanged();
        ((RelayCommand)AppendExclusionsCommand).RaiseCanExecuteChanged();
    }

    private void RaiseSelectionCommands()
    {
        ((RelayCommand)DuplicateCommand).RaiseCanExecuteChanged();
        ((RelayCommand)RemoveCommand).RaiseCanExecuteChanged();
        ((RelayCommand)MarkVigenteCommand).RaiseCanExecuteChanged();
        ((RelayCommand)AttachFileCommand).RaiseCanExecuteChanged();
        ((RelayCommand<object?>)OpenAttachedFileCommand).RaiseCanExecuteChanged();
        ((RelayCommand)OpenContainingFolderCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CopyFilePathCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Called by a row wrapper after an inline edit; disciplines are rebuilt because a plano's
    /// discipline may have changed.
    /// </summary>
    private void OnRowEdited()
    {
        UpdateEspecialidadesPlanos();
        MarkDirtyLocal();
        NotifyKpisChanged();
    }

    /// <summary>
    /// Exports only the rows currently in FilteredRows, in display order, so the active filters and
    /// search shape the PDF. The suggested name uses the project name or "Proyecto"; a locked
    /// target file is reported before writing, and any exception becomes a user message dialog.
    /// </summary>
    private void ExportPdf()
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Archivo PDF (*.pdf)|*.pdf",
                FileName = "Antecedentes_" + (session.ProjectInfo.Nombre ?? "Proyecto") + ".pdf"
            };
            if (dialog.ShowDialog() == true)
            {
                if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(dialog.FileName))
                {
                    WpfDialogService.Error("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
                    return;
                }
                var rowsToExport = this.FilteredRows.ToList();
                DocumentsPdfExporter.Export(session.ProjectInfo, rowsToExport, dialog.FileName);
                WpfDialogService.Info("Exportación Exitosa", "Se ha exportado el registro de antecedentes a " + dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            var msg = MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex);
            WpfDialogService.Error("Error al exportar", msg);
        }
    }
}
