/*
 * Shows an itemizado (a flat list of partidas and section titles) as a filterable grid with
 * summary counts and cost totals, and lets the user add or delete partidas and get a suggested
 * item code. The constructor wires each incoming row and stores it in allItems, the master list.
 * AplicarFiltros copies the rows that pass the active filter chip and the search text into
 * FlatRows and picks a selection. When a session and a presenter are supplied, add and delete go
 * through the presenter and the session, and SyncFromSession then rebuilds allItems from the
 * session. Without them, changes touch only allItems. HasMutations records that something was
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Works in two modes: bound to a session, where edits are written back to session rows, or
/// standalone, where the rows live only in this view model.
/// </summary>
public sealed class ResumenItemizadoViewModel : ViewModelBase
{
    /// <summary>
    /// These collaborators are optional; a null session selects the standalone paths in AddPartida,
    /// DeletePartida and OnPartidaEdited.
    /// </summary>
    private readonly BudgetProjectSession? session;
    private readonly ItemizadoPresenter? presenter;
    private readonly WpfUndoService? undo;

    public ResumenItemizadoViewModel(IReadOnlyList<ItemizadoPartidaVm> items, string? initialId = null,
        BudgetProjectSession? session = null, ItemizadoPresenter? presenter = null, WpfUndoService? undo = null)
    {
        this.session = session;
        this.presenter = presenter;
        this.undo = undo;

        InitialId = initialId;
        // The pattern `session is not { IsReadOnly: true }` is also true when session is null, so
        // the commands stay enabled in standalone mode.
        AddPartidaCommand = new RelayCommand(AddPartida, () => session is not { IsReadOnly: true });
        // Deleting and recommending a code both need a selected row that is not a section title.
        DeletePartidaCommand = new RelayCommand(DeletePartida,
            () => session is not { IsReadOnly: true } && SelectedRow is { EsSeccion: false });
        RecomendarCodigoCommand = new RelayCommand(RecomendarCodigo,
            () => session is not { IsReadOnly: true } && SelectedRow is { EsSeccion: false });
        CerrarCommand = new RelayCommand(Cerrar);

        // UpdateFilterCounts addresses these chips by position 0 to 3, so their order matters.
        // Their names must match the strings tested in ActiveFilter. "Todas" counts every row,
        // titles included.
        Filters = new ObservableCollection<FilterChipVm>
        {
            new() { Nombre = "Todas", IsActive = true, Count = items.Count },
            new() { Nombre = "Con cubicación", IsActive = false, Count = items.Count(i => !i.EsSeccion && i.TieneCubicacion) },
            new() { Nombre = "Sin cubicar", IsActive = false, Count = items.Count(i => !i.EsSeccion && !i.TieneCubicacion) },
            new() { Nombre = "Títulos", IsActive = false, Count = items.Count(i => i.EsSeccion) }
        };

        foreach (var row in items)
        {
            // The match ignores case; a null or empty initialId marks no row as current.
            row.IsCurrentPartida = !string.IsNullOrEmpty(initialId) &&
                                   string.Equals(row.Id, initialId, StringComparison.OrdinalIgnoreCase);
            WirePartidaVm(row);
            allItems.Add(row);
        }

        // Besides filling FlatRows, this picks the first selection, preferring the row whose Id
        // equals initialId.
        AplicarFiltros();
    }

    public string? InitialId { get; }
    public bool HasMutations { get; private set; }
    public ObservableCollection<FilterChipVm> Filters { get; }
    public ICommand AddPartidaCommand { get; }
    public ICommand DeletePartidaCommand { get; }
    public ICommand RecomendarCodigoCommand { get; }
    public ICommand CerrarCommand { get; }
    /// <summary>
    /// Raised at the end of a successful AddPartida.
    /// </summary>
    public event Action? RequestFocusQuickEdit;
    public Action? OnCerrar { get; set; }

    /// <summary>
    /// Master list in display order. FlatRows only ever holds a filtered subset of these same
    /// instances.
    /// </summary>
    private readonly List<ItemizadoPartidaVm> allItems = new();
    private string searchText = "";
    private string activeFilter = "Todas";
    /// <summary>
    /// These flags are derived from activeFilter in its setter and read by PassesFilter; the
    /// defaults match the "Todas" chip.
    /// </summary>
    private bool showAll = true;
    private bool onlyCubicacion;
    private bool onlySinCubicar;
    private bool onlyTitulos;
    private ItemizadoPartidaVm? selectedRow;

    public FastObservableCollection<ItemizadoPartidaVm> FlatRows { get; } = new();

    /// <summary>
    /// A value that matches no chip leaves every flag false and deactivates every chip.
    /// PassesFilter then hides titles and shows every partida.
    /// </summary>
    public string? ActiveFilter
    {
        get => activeFilter;
        set
        {
            if (!SetProperty(ref activeFilter, value)) return;
            showAll = string.Equals(value, "Todas", StringComparison.OrdinalIgnoreCase);
            onlyCubicacion = string.Equals(value, "Con cubicación", StringComparison.OrdinalIgnoreCase);
            onlySinCubicar = string.Equals(value, "Sin cubicar", StringComparison.OrdinalIgnoreCase);
            onlyTitulos = string.Equals(value, "Títulos", StringComparison.OrdinalIgnoreCase);
            foreach (var f in Filters)
                f.IsActive = string.Equals(f.Nombre, value, StringComparison.OrdinalIgnoreCase);
            AplicarFiltros();
        }
    }

    public string? SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value)) AplicarFiltros();
        }
    }

    public ItemizadoPartidaVm? SelectedRow
    {
        get => selectedRow;
        set
        {
            // Forces WPF to re-query CanExecute, so Delete and Recomendar enable or disable as the
            // selection moves between partidas and titles.
            if (SetProperty(ref selectedRow, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The total adds material and labour over every row, titles included, and formats it with N0,
    /// so it has no decimals.
    /// </summary>
    public string SummaryText =>
        $"{TotalPartidasCount} partidas · {CubicadasCount} con cubicación · Total: $ {allItems.Sum(i => i.MaterialTotal) + allItems.Sum(i => i.ManoObraTotal):N0}";

    public int TotalPartidasCount => allItems.Count(i => !i.EsSeccion);
    public int CubicadasCount => allItems.Count(i => !i.EsSeccion && i.TieneCubicacion);
    public int PendientesCount => allItems.Count(i => !i.EsSeccion && !i.TieneCubicacion);
    public string TotalCostoDirectoText => $"$ {allItems.Sum(i => i.MaterialTotal + i.ManoObraTotal):N0}";
    /// <summary>
    /// Integer division truncates: 2 of 3 partidas cubicadas gives 66%.
    /// </summary>
    public string AvancePorcentajeText => TotalPartidasCount > 0
        ? $"{CubicadasCount * 100 / TotalPartidasCount}%"
        : "0%";

    /// <summary>
    /// Every row view model, from the constructor, AddPartida or SyncFromSession, must pass through
    /// here so that its edits reach OnPartidaEdited.
    /// </summary>
    private void WirePartidaVm(ItemizadoPartidaVm vm)
    {
        vm.OnChanged = OnPartidaEdited;
    }

    /// <summary>
    /// Copies the edited fields onto the session row with the same Id (ignoring case) and derives
    /// WBSCode from the item code. If no session row matches, nothing is written and HasMutations
    /// is left unchanged.
    /// </summary>
    private void OnPartidaEdited(ItemizadoPartidaVm vm)
    {
        if (session is not null)
        {
            var row = session.Itemizado.FirstOrDefault(x => string.Equals(x.Id, vm.Id, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
            {
                row.Item = vm.ItemCode;
                row.WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(vm.ItemCode);
                row.Descripcion = vm.Descripcion;
                row.Unidad = vm.Unidad;
                row.Cantidad = vm.Cantidad;
                HasMutations = true;
                session.MarkDirty(ProjectDirtyScope.Itemizado);
            }
        }
        else
        {
            HasMutations = true;
        }
    }

    /// <summary>
    /// The chapter search walks upward from the selected row, including the row itself, to the
    /// nearest section that has a code. That code is used only when the selected row gives no
    /// usable code.
    /// </summary>
    public void AddPartida()
    {
        if (session is { IsReadOnly: true }) return;

        try
        {
            var current = SelectedRow;
            string? referenceCode = current?.ItemCode;
            string? fallbackChapter = null;
            if (current is not null)
            {
                var idx = allItems.IndexOf(current);
                for (int i = idx; i >= 0; i--)
                {
                    if (allItems[i].EsSeccion && !string.IsNullOrWhiteSpace(allItems[i].ItemCode))
                    {
                        fallbackChapter = allItems[i].ItemCode;
                        break;
                    }
                }
            }

            // Candidates are checked against the codes of all rows, not only the visible ones.
            var newCode = RecommendNextItemCode(referenceCode, allItems.Select(x => x.ItemCode), fallbackChapter);

            if (session is not null && presenter is not null)
            {
                // Stays -1 when nothing is selected or the row is missing from the session; -1 is
                // passed to AddBelow unchanged.
                var currentIndex = -1;
                if (SelectedRow is not null)
                {
                    currentIndex = session.Itemizado.FindIndex(x =>
                        string.Equals(x.Id, SelectedRow.Id, StringComparison.OrdinalIgnoreCase));
                }
                // The undo point is pushed before the presenter changes the session, so undoing
                // returns to the state before the insert.
                undo?.PushUndoPoint(session, "Agregar partida");
                var result = presenter.AddBelow(currentIndex, "Nueva partida", "GL");
                // The new row is found by the index the presenter reports; if that index is out of
                // range, the code and rule steps are skipped.
                var newRow = session.Itemizado.ElementAtOrDefault(result.SelectedIndex);
                if (newRow is not null)
                {
                    newRow.Item = newCode;
                    newRow.WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(newCode);
                    // Projects not on the Apu model get a per-partida rule pinning the current commercial
                    // model instead of following the project model.
                    if (session.ProjectInfo.CommercialModel != CommercialCostingModel.Apu)
                    {
                        session.ProjectInfo.CommercialPartidaRules ??= new List<CommercialPartidaRule>();
                        session.ProjectInfo.CommercialPartidaRules.Add(new CommercialPartidaRule
                        {
                            PartidaId = newRow.PartidaId,
                            UseProjectModel = false,
                            Model = session.ProjectInfo.CommercialModel
                        });
                    }
                }
                HasMutations = true;
                session.MarkDirty(ProjectDirtyScope.Itemizado);
                // Rebuilds every view model from the session and reselects the new row by its Id.
                SyncFromSession(newRow?.Id);
            }
            else
            {
                // "N" format gives a 32-digit hex Id without hyphens.
                var vm = new ItemizadoPartidaVm
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ItemCode = newCode,
                    Descripcion = "Nueva partida",
                    Unidad = "GL",
                    Cantidad = 1m,
                    EsSeccion = false
                };
                WirePartidaVm(vm);
                // The new row goes right after the selected row in allItems, or at the end when
                // nothing is selected.
                var idx = SelectedRow != null ? allItems.IndexOf(SelectedRow) : -1;
                if (idx >= 0 && idx < allItems.Count)
                    allItems.Insert(idx + 1, vm);
                else
                    allItems.Add(vm);
                HasMutations = true;
                UpdateFilterCounts();
                AplicarFiltros();
                SelectedRow = vm;
            }

            // Reached on both paths, but not after an exception.
            RequestFocusQuickEdit?.Invoke();
        }
        catch (Exception ex)
        {
            AppLog.Error("ResumenItemizado", "Error al agregar partida", ex);
            WpfDialogService.Error("Agregar partida", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    public void DeletePartida()
    {
        // Section titles cannot be deleted here.
        if (SelectedRow is null || SelectedRow.EsSeccion) return;
        if (session is { IsReadOnly: true }) return;

        var target = SelectedRow;
        // Label for the dialog, for example "1,2 — Excavación", or only the description when the
        // code is blank.
        var confirmText = string.IsNullOrWhiteSpace(target.ItemCode)
            ? target.Descripcion
            : $"{target.ItemCode} — {target.Descripcion}";

        try
        {
            if (session is not null && presenter is not null)
            {
                var index = session.Itemizado.FindIndex(x =>
                    string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase));
                // A row that is not in the session is ignored silently.
                if (index < 0) return;

                var affectedChildren = presenter.CountAffectedRows(index);
                var message = presenter.BuildDeleteConfirmationMessage(confirmText, affectedChildren);

                // Cancelling returns before any undo point is pushed or any row is removed.
                if (!WpfDialogService.Confirm("Eliminar partida", message, true)) return;

                // The plural label is used when the presenter reports more than one affected row.
                var undoMsg = affectedChildren > 1 ? "Eliminar filas" : "Eliminar partida";
                undo?.PushUndoPoint(session, undoMsg);
                var result = presenter.DeleteAt(index);
                HasMutations = true;
                // A negative index leaves selId null, and AplicarFiltros then picks the default
                // selection.
                var selId = result.SelectedIndex >= 0
                    ? session.Itemizado.ElementAtOrDefault(result.SelectedIndex)?.Id
                    : null;
                SyncFromSession(selId);
            }
            else
            {
                // The standalone path removes the row without asking for confirmation.
                allItems.Remove(target);
                HasMutations = true;
                UpdateFilterCounts();
                AplicarFiltros();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("ResumenItemizado", "Error al eliminar partida", ex);
            WpfDialogService.Error("Eliminar partida", OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Totals cost per item Id (ignoring case) from session.Cubicacion. Rows with a null or empty
    /// ItemId are skipped. Example: two rows for Id "A", with (MatClp 100, MoClp 50, Cantidad 2)
    /// and (MatClp 10, MoClp 0, Cantidad 3), give Mat 230, Mo 100, Total 330.
    /// </summary>
    private void SyncFromSession(string? selectId = null)
    {
        if (session is null) return;

        var dict = new Dictionary<string, PartidaCost>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in session.Cubicacion)
        {
            var id = row.ItemId ?? "";
            if (id.Length == 0) continue;
            var mat = row.MatClp * row.Cantidad;
            var mo = row.MoClp * row.Cantidad;
            if (dict.TryGetValue(id, out var c))
                dict[id] = new PartidaCost(c.Mat + mat, c.Mo + mo, c.Total + mat + mo);
            else
                dict[id] = new PartidaCost(mat, mo, mat + mo);
        }

        // All old view models are discarded, so a SelectedRow kept from before is no longer in the
        // list. AplicarFiltros therefore falls back to its default choice until selectId overrides
        // it.
        allItems.Clear();
        foreach (var row in session.Itemizado)
        {
            var isTitle = row.EsTitulo;
            // Rows with no cubicación, or with a null Id, get zero costs.
            var cost = row.Id is not null && dict.TryGetValue(row.Id, out var c) ? c : new PartidaCost(0, 0, 0);
            var vm = new ItemizadoPartidaVm
            {
                EsSeccion = isTitle,
                Id = row.Id ?? "",
                ItemCode = row.Item ?? "",
                Descripcion = row.Descripcion ?? "",
                Unidad = row.Unidad ?? "",
                Cantidad = row.Cantidad,
                MaterialTotal = cost.Mat,
                ManoObraTotal = cost.Mo,
                CostoDirecto = cost.Total,
                IsCurrentPartida = !string.IsNullOrEmpty(InitialId) &&
                                   string.Equals(row.Id, InitialId, StringComparison.OrdinalIgnoreCase)
            };
            WirePartidaVm(vm);
            allItems.Add(vm);
        }

        UpdateFilterCounts();
        AplicarFiltros();

        // The requested row is selected only if it is visible under the current filter and search.
        if (!string.IsNullOrEmpty(selectId))
        {
            var match = FlatRows.FirstOrDefault(r => string.Equals(r.Id, selectId, StringComparison.OrdinalIgnoreCase));
            if (match is not null) SelectedRow = match;
        }
    }

    private void UpdateFilterCounts()
    {
        // Counts are written by chip position; with fewer than four chips only the summary
        // properties are refreshed.
        if (Filters.Count >= 4)
        {
            Filters[0].Count = allItems.Count;
            Filters[1].Count = allItems.Count(i => !i.EsSeccion && i.TieneCubicacion);
            Filters[2].Count = allItems.Count(i => !i.EsSeccion && !i.TieneCubicacion);
            Filters[3].Count = allItems.Count(i => i.EsSeccion);
        }
        RefreshSummaryMetrics();
    }

    private void RefreshSummaryMetrics()
    {
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(TotalPartidasCount));
        OnPropertyChanged(nameof(CubicadasCount));
        OnPropertyChanged(nameof(PendientesCount));
        OnPropertyChanged(nameof(TotalCostoDirectoText));
        OnPropertyChanged(nameof(AvancePorcentajeText));
    }

    /// <summary>
    /// Keeps the current selection if it is still visible. Otherwise it tries the InitialId row,
    /// then the first partida, then the first row of any kind. If nothing passes, the selection
    /// becomes null.
    /// </summary>
    public void AplicarFiltros()
    {
        // The search text is trimmed, so text made only of spaces does no filtering.
        var search = SearchText?.Trim() ?? "";
        var hasSearch = search.Length > 0;

        var filtered = new List<ItemizadoPartidaVm>(allItems.Count);
        for (int i = 0; i < allItems.Count; i++)
        {
            var item = allItems[i];
            if (!PassesFilter(item)) continue;
            if (hasSearch && !MatchesSearch(item, search)) continue;
            filtered.Add(item);
        }

        // The filtered rows replace FlatRows' contents in one call.
        FlatRows.ReplaceRange(filtered);

        ItemizadoPartidaVm? target = null;
        if (SelectedRow is not null && filtered.Contains(SelectedRow))
            target = SelectedRow;
        else if (InitialId is not null)
            target = filtered.FirstOrDefault(r => string.Equals(r.Id, InitialId, StringComparison.OrdinalIgnoreCase));

        target ??= filtered.FirstOrDefault(r => !r.EsSeccion) ?? filtered.FirstOrDefault();
        SelectedRow = target;
    }

    /// <summary>
    /// The order of the checks decides the result: titles pass only under "Todas" or "Títulos", and
    /// partidas never pass under "Títulos".
    /// </summary>
    private bool PassesFilter(ItemizadoPartidaVm item)
    {
        if (showAll) return true;
        if (onlyTitulos) return item.EsSeccion;
        if (item.EsSeccion) return false;
        if (onlyCubicacion) return item.TieneCubicacion;
        if (onlySinCubicar) return !item.TieneCubicacion;
        return true;
    }

    /// <summary>
    /// Case-insensitive substring match on the description or the item code.
    /// </summary>
    private static bool MatchesSearch(ItemizadoPartidaVm item, string search)
    {
        if (item.Descripcion.Contains(search, StringComparison.OrdinalIgnoreCase)) return true;
        if (item.ItemCode.Contains(search, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// The reference is the row just above in allItems, not in the filtered view, and may be a
    /// title. The selected row's own code is left out of the collision set, so it can get back its
    /// current code. With the first row selected, prevCode is null and no chapter is found, so the
    /// result is "1,1".
    /// </summary>
    public void RecomendarCodigo()
    {
        if (SelectedRow is null || SelectedRow.EsSeccion) return;
        var selectedIndex = allItems.IndexOf(SelectedRow);
        var prevCode = selectedIndex > 0 ? allItems[selectedIndex - 1].ItemCode : null;

        string? fallbackChapter = null;
        for (int i = selectedIndex; i >= 0; i--)
        {
            if (allItems[i].EsSeccion && !string.IsNullOrWhiteSpace(allItems[i].ItemCode))
            {
                fallbackChapter = allItems[i].ItemCode;
                break;
            }
        }

        var recommended = RecommendNextItemCode(prevCode,
            allItems.Where(x => !ReferenceEquals(x, SelectedRow)).Select(x => x.ItemCode),
            fallbackChapter);
        // Only the view model's code is set here; HasMutations is set directly as well.
        SelectedRow.ItemCode = recommended;
        HasMutations = true;
    }

    /// <summary>
    /// The order of tries is the next code after the reference, then the next code after the
    /// chapter, then "1,1", and finally a collision fix against the trimmed, case-insensitive set
    /// of existing codes. Example: reference "2,3" gives "2,4"; if "2,4" already exists,
    /// FindNextUnused gives "2,5".
    /// </summary>
    public static string RecommendNextItemCode(
        string? referenceCode,
        IEnumerable<string?> existingCodes,
        string? fallbackChapterCode = null)
    {
        var existingSet = new HashSet<string>(
            existingCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var candidate = GenerateNextCode(referenceCode);

        if (string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(fallbackChapterCode))
            candidate = GenerateNextCode(fallbackChapterCode);

        if (string.IsNullOrWhiteSpace(candidate))
            candidate = "1,1";

        if (existingSet.Contains(candidate))
            candidate = FindNextUnused(candidate, existingSet);

        return candidate;
    }

    /// <summary>
    /// Increments the numeric part after the last comma or dot, turning 0 into 1. A zero-padded
    /// suffix keeps its width: "3,07" gives "3,08" and "1.09" gives "1.10". A plain integer goes up
    /// by one ("5" gives "6"); any other code gets ".1" appended ("A" gives "A.1").
    /// </summary>
    private static string GenerateNextCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "";

        code = code.Trim();
        var sepIdx = Math.Max(code.LastIndexOf(','), code.LastIndexOf('.'));

        // A separator at the very end gives no suffix, so such a code falls through to the integer
        // and ".1" rules.
        if (sepIdx >= 0 && sepIdx < code.Length - 1)
        {
            var prefix = code[..(sepIdx + 1)];
            var suffix = code[(sepIdx + 1)..];
            if (int.TryParse(suffix, out var num))
            {
                var next = num == 0 ? 1 : num + 1;
                var formatted = suffix.Length > 1 && suffix.StartsWith('0')
                    ? next.ToString(new string('0', suffix.Length))
                    : next.ToString();
                return prefix + formatted;
            }
        }

        if (int.TryParse(code, out var intCode))
            return (intCode + 1).ToString();

        return code + ".1";
    }

    /// <summary>
    /// Tries up to 1000 higher suffixes, written without padding, so the base "1,08" tries "1,9"
    /// first. If that fails or the code has no numeric suffix, it tries " (2)" up to " (999)". If
    /// all of those are taken, it returns the base unchanged.
    /// </summary>
    private static string FindNextUnused(string baseCandidate, HashSet<string> existingSet)
    {
        var sepIdx = Math.Max(baseCandidate.LastIndexOf(','), baseCandidate.LastIndexOf('.'));
        if (sepIdx >= 0 && sepIdx < baseCandidate.Length - 1)
        {
            var prefix = baseCandidate[..(sepIdx + 1)];
            if (int.TryParse(baseCandidate[(sepIdx + 1)..], out var num))
            {
                var next = num + 1;
                for (int i = 0; i < 1000; i++)
                {
                    var candidate = prefix + next;
                    if (!existingSet.Contains(candidate))
                        return candidate;
                    next++;
                }
            }
        }
        for (int i = 2; i < 1000; i++)
        {
            var alt = $"{baseCandidate} ({i})";
            if (!existingSet.Contains(alt)) return alt;
        }
        return baseCandidate;
    }

    /// <summary>
    /// Does nothing when no OnCerrar handler is set.
    /// </summary>
    private void Cerrar() => OnCerrar?.Invoke();
}
