using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Coordinador que gestiona los artefactos de un circuito en el drawer lateral.
/// Maneja el estado, las llistas de artefactos (asignats/disponibles), el
/// popup de búsqueda y la lógica de cantidad, delegant en el ViewModel.
/// </summary>
public sealed class CubicacionScArtefactosDrawerCoordinator : ViewModelBase
{
    /// <summary>
    /// Owning view model, used to coordinate the catalog drawer, sync the grid, mark the project
    /// dirty and post status messages after each change.
    /// </summary>
    private readonly CubicacionScViewModel _vm;
    private readonly BudgetProjectSession _session;

    /// <summary>
    /// Backing field for IsOpen; it also gates IsSearchPopupOpen, so the popup can never report
    /// open while the drawer is closed.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Circuit whose artefacts are being edited; CommitChangesToCircuit writes back into its Source
    /// and does nothing while it is null.
    /// </summary>
    private CircuitoScRowVm? _activeCircuit;

    /// <summary>
    /// Catalog of known artefacts, taken from the session or from the default configuration when
    /// the session has none; new names and tag edits are added to this list.
    /// </summary>
    private CubicacionScConfig Config => _session.CubicacionScConfig ?? CubicacionScConfig.Default();

    /// <summary>
    /// Raised so the view can move keyboard focus to the search box, for example after a quantity
    /// is confirmed or cancelled.
    /// </summary>
    public event System.Action? RequestFocusSearch;
    public event System.Action? RequestFocusQuantity;

    private bool _isSearchPopupOpen;
    public bool IsSearchPopupOpen
    {
        // Derived, not just the stored flag: quantity mode or a closed drawer hide the popup even
        // when the backing field is still true.
        get => _isOpen && _isSearchPopupOpen && !_isQuantityMode;
        set
        {
            if (SetProperty(ref _isSearchPopupOpen, value))
            {
                OnPropertyChanged(nameof(IsSearchPopupOpen));
            }
        }
    }

    public ICommand ToggleDrawerCommand { get; }
    public ICommand CloseDrawerCommand { get; }
    public ICommand SelectZonaCommand { get; }
    public ICommand SelectSugerenciaCommand { get; }
    public ICommand SelectAssignedCommand { get; }
    public ICommand ConfirmQuantityCommand { get; }
    public ICommand CancelQuantityCommand { get; }
    public ICommand AddQuickQtyCommand { get; }
    public ICommand IncrementItemCommand { get; }
    public ICommand DecrementItemCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand EditTagCommand { get; }


    public CubicacionScArtefactosDrawerCoordinator(CubicacionScViewModel vm, BudgetProjectSession session)
    {
        _vm = vm;
        _session = session;
        ToggleDrawerCommand = new RelayCommand(Toggle);
        CloseDrawerCommand = new RelayCommand(() => IsOpen = false);
        SelectZonaCommand = new RelayCommand<ZonaArtefactoUi>(SelectZona);
        SelectSugerenciaCommand = new RelayCommand<ArtefactoSugerencia>(OpenQuantityFromSugerencia);
        SelectAssignedCommand = new RelayCommand<ArtefactoZonaItem>(OpenQuantityFromAssigned);
        // Confirm is enabled only while a quantity entry is in progress; IsQuantityMode raises
        // CanExecuteChanged so the button state follows it.
        ConfirmQuantityCommand = new RelayCommand(ConfirmQuantity, () => _isQuantityMode);
        CancelQuantityCommand = new RelayCommand(CancelQuantity);
        AddQuickQtyCommand = new RelayCommand<string>(AddQuickQty);
        IncrementItemCommand = new RelayCommand<ArtefactoZonaItem>(IncrementItem);
        DecrementItemCommand = new RelayCommand<ArtefactoZonaItem>(DecrementItem);
        DeleteItemCommand = new RelayCommand<ArtefactoZonaItem>(DeleteItem);
        EditTagCommand = new RelayCommand<ArtefactoSugerencia>(EditTag);
    }

    private string _searchText = "";
    /// <summary>
    /// Working copy of every artefact of the active circuit across all zones. Visibles holds the
    /// same instances filtered to one zone, so edits made through either list change the shared
    /// item.
    /// </summary>
    private readonly System.Collections.Generic.List<ArtefactoZonaItem> _todos = new();

    public ObservableCollection<ZonaArtefactoUi> Zonas { get; } = new();
    public ObservableCollection<ArtefactoZonaItem> Visibles { get; } = new();
    public ObservableCollection<ArtefactoSugerencia> Sugerencias { get; } = new();

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Opening closes the catalog drawer so only one side drawer is open, clears any
            // pending quantity entry, rebuilds suggestions for the current search text and asks
            // for search focus. Closing hides the popup and drops any pending entry.
            if (SetProperty(ref _isOpen, value))
            {
                OnPropertyChanged(nameof(IsArtefactosDrawerOpen));
                _vm.NotifyArtefactosDrawerOpenChanged();
                if (value)
                {
                    if (_vm.CatalogoDrawer?.IsOpen == true)
                        _vm.CatalogoDrawer.IsOpen = false;
                    CancelQuantity();
                    RefreshSugerencias();
                    RequestFocusSearch?.Invoke();
                }
                else
                {
                    IsSearchPopupOpen = false;
                    CancelQuantity();
                }
            }
        }
    }

    public bool IsArtefactosDrawerOpen => IsOpen;

    public void Toggle() => IsOpen = !IsOpen;


    public CircuitoScRowVm? ActiveCircuit => _activeCircuit;

    public string CircuitTitle => _activeCircuit is null
        ? "Sin circuito seleccionado"
        : $"Circuito {_activeCircuit.Numero}: {_activeCircuit.Descripcion}";

    public string CircuitTablero => _vm.SelectedCuadro is null ? "" : $"({_vm.SelectedCuadro.Nombre})";

    public string CircuitUbicacion => _activeCircuit?.Ubicacion ?? "";

    public bool HasMultipleZonas => Zonas.Count > 1;

    private ZonaArtefactoUi? _selectedZona;
    public ZonaArtefactoUi? SelectedZona
    {
        get => _selectedZona;
        set
        {
            // A zone change cancels quantity mode because the pending target and its prompt refer
            // to the previous zone, then rebuilds the visible list for the new zone.
            if (SetProperty(ref _selectedZona, value))
            {
                CancelQuantity();
                RefreshVisibles();
                OnPropertyChanged(nameof(AssignedSectionTitle));
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The popup opens only for non-blank text that produced at least one suggestion and
            // while no quantity is being entered. Clearing the text closes it.
            if (SetProperty(ref _searchText, value))
            {
                RefreshSugerencias();
                IsSearchPopupOpen = !string.IsNullOrWhiteSpace(value) && Sugerencias.Count > 0 && !_isQuantityMode;
            }
        }
    }

    /// <summary>
    /// Reads Visibles.Count, so it must be re-raised after RefreshVisibles, as that method does.
    /// </summary>
    public string AssignedSectionTitle => _selectedZona is null
        ? "EN ESTE CIRCUITO"
        : $"EN {_selectedZona.Nombre.ToUpperInvariant()} ({Visibles.Count} ELEMENTOS)";

    /// <summary>
    /// Sums the selected zone's quantities and rounds with the default to-even rule: 1.5 plus 1 is
    /// 2.5, which shows as 2.
    /// </summary>
    public int TotalPisoActivo => (int)Math.Round(Visibles.Sum(v => v.Cantidad));

    /// <summary>
    /// Counts only positive quantities across all zones, matching what CommitChangesToCircuit
    /// keeps.
    /// </summary>
    public int TotalCircuito => (int)Math.Round(_todos.Where(t => t.Cantidad > 0).Sum(t => t.Cantidad));

    public string FooterPisoLabel => $"{TotalPisoActivo} u.";
    public string FooterCircuitoLabel => $"{TotalCircuito} unidades";

    // ---------- Quantity mode ----------

    private bool _isQuantityMode;
    public bool IsQuantityMode
    {
        get => _isQuantityMode;
        private set
        {
            // Re-evaluates the Confirm command whenever the mode actually changes, since its
            // CanExecute reads the same flag.
            if (SetProperty(ref _isQuantityMode, value))
            {
                ((RelayCommand)ConfirmQuantityCommand).RaiseCanExecuteChanged();
            }
        }
    }

    private string _quantityTargetName = "";
    public string QuantityTargetName
    {
        get => _quantityTargetName;
        private set => SetProperty(ref _quantityTargetName, value);
    }

    private string _quantityTargetTag = "";
    public string QuantityTargetTag
    {
        get => _quantityTargetTag;
        private set => SetProperty(ref _quantityTargetTag, value);
    }

    private string _quantityPrompt = "";
    public string QuantityPrompt
    {
        get => _quantityPrompt;
        private set => SetProperty(ref _quantityPrompt, value);
    }

    private string _quantityText = "1";
    public string QuantityText
    {
        get => _quantityText;
        set => SetProperty(ref _quantityText, value);
    }

    /// <summary>
    /// Suggestion being assigned in quantity mode; set by OpenQuantityFromSugerencia, used by
    /// ConfirmQuantity and cleared by CancelQuantity.
    /// </summary>
    private ArtefactoSugerencia? _quantityTarget;

    // ---------- Cascading loader ----------

    public void OpenForCircuit(CircuitoScRowVm circuit)
    {
        // The circuit and its header texts are updated before loading, and the drawer opens last.
        // If it is already open, IsOpen does not change, so the reset and refresh done in
        // LoadCircuitData are what keep the view current.
        _activeCircuit = circuit;
        OnPropertyChanged(nameof(ActiveCircuit));
        OnPropertyChanged(nameof(CircuitTitle));
        OnPropertyChanged(nameof(CircuitTablero));
        OnPropertyChanged(nameof(CircuitUbicacion));

        LoadCircuitData(circuit);
        IsOpen = true;
    }

    private void LoadCircuitData(CircuitoScRowVm circuit)
    {
        _todos.Clear();
        foreach (var a in circuit.Source.Artefactos)
        {
            // Catalog lookup by case-insensitive name supplies the tag. A drop height stored on
            // the row wins, otherwise the catalog value is used, otherwise zero.
            var cat = Config.Artefactos.FirstOrDefault(x => string.Equals(x.Nombre, a.Nombre, StringComparison.OrdinalIgnoreCase));
            string tag = cat?.Tag ?? "";
            decimal altura = a.AlturaBajada > 0 ? a.AlturaBajada : (cat?.AlturaBajada ?? 0m);
            _todos.Add(new ArtefactoZonaItem
            {
                Nombre = a.Nombre,
                Categoria = a.Categoria,
                Detalle = string.IsNullOrWhiteSpace(tag) ? a.Categoria : $"{a.Categoria} · Tag: {tag}",
                Tag = tag,
                ZonaId = a.ZonaId ?? "",
                Cantidad = a.Cantidad,
                AlturaBajada = altura
            });
        }

        Zonas.Clear();
        // Zones offered for this circuit are resolved from the circuit, the project's zones and
        // the zone ids already used by its artefacts.
        var pisos = CubicacionScArtefactosDialog.ResolverPisos(circuit.Source, _session.ZonasProyecto, _todos.Select(a => a.ZonaId));
        foreach (var (id, nombre) in pisos)
        {
            Zonas.Add(new ZonaArtefactoUi { Id = id, Nombre = nombre });
        }

        var ids = Zonas.Select(z => z.Id).ToHashSet(StringComparer.Ordinal);
        // Artefacts whose zone id is not among the resolved zones get an empty zone id, so they no
        // longer point at a zone the selector does not list.
        foreach (var a in _todos.Where(a => !ids.Contains(a.ZonaId ?? "")))
        {
            a.ZonaId = "";
        }
        OnPropertyChanged(nameof(HasMultipleZonas));
        var first = Zonas.FirstOrDefault();
        // Assigned to the field rather than the property so the setter's side effects do not run
        // here; the refreshes below then run once, in order.
        _selectedZona = first;
        OnPropertyChanged(nameof(SelectedZona));
        RefreshConteos();
        RefreshVisibles();
        RefreshSugerencias();
        CancelQuantity();
    }

    // ---------- Floor selector ----------

    public void SelectZona(ZonaArtefactoUi? zona)
    {
        if (zona is null || ReferenceEquals(zona, _selectedZona)) return;
        SelectedZona = zona;
    }

    public void ShiftZona(int delta)
    {
        // Ignored with fewer than two zones or during quantity entry. The index wraps around: with
        // 3 zones and the first selected, a delta of -1 gives (0 - 1 + 3) % 3 = 2, the last zone.
        if (Zonas.Count < 2 || _isQuantityMode) return;
        int idx = _selectedZona is null ? 0 : Zonas.IndexOf(_selectedZona);
        idx = (idx + delta + Zonas.Count) % Zonas.Count;
        SelectZona(Zonas[idx]);
    }

    private void RefreshConteos()
    {
        // Per-zone badge counts use only positive quantities, rounded like the totals, and the
        // footer labels are re-raised because they depend on the same sums.
        foreach (var z in Zonas)
            z.Conteo = (int)Math.Round(_todos.Where(a => a.ZonaId == z.Id && a.Cantidad > 0).Sum(a => a.Cantidad));
        OnPropertyChanged(nameof(TotalPisoActivo));
        OnPropertyChanged(nameof(TotalCircuito));
        OnPropertyChanged(nameof(FooterPisoLabel));
        OnPropertyChanged(nameof(FooterCircuitoLabel));
    }

    public void RefreshVisibles()
    {
        Visibles.Clear();
        if (_selectedZona is null) return;
        // Shows the selected zone's items ordered by category, then name. The list stays empty
        // when no zone is selected.
        foreach (var a in _todos.Where(a => a.ZonaId == _selectedZona.Id).OrderBy(a => a.Categoria).ThenBy(a => a.Nombre))
            Visibles.Add(a);
        OnPropertyChanged(nameof(AssignedSectionTitle));
        OnPropertyChanged(nameof(TotalPisoActivo));
        OnPropertyChanged(nameof(FooterPisoLabel));
    }

    public static string DeduceTag(string nombre, string currentTag)
    {
        // An explicit tag always wins. Otherwise, for a prefixed name like "INT 9/12" the second
        // word, "9/12", becomes the tag; a single word of up to six characters, like "FOCO", is
        // its own tag; anything else gets no tag.
        if (!string.IsNullOrWhiteSpace(currentTag)) return currentTag;
        if (string.IsNullOrWhiteSpace(nombre)) return "";
        var parts = nombre.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1)
        {
            if (parts[0].Equals("INT", StringComparison.OrdinalIgnoreCase) ||
                parts[0].Equals("ENCH", StringComparison.OrdinalIgnoreCase) ||
                parts[0].Equals("CINTA", StringComparison.OrdinalIgnoreCase) ||
                parts[0].Equals("DOWNLIGHT", StringComparison.OrdinalIgnoreCase))
            {
                return parts[1];
            }
        }
        if (parts.Length == 1 && parts[0].Length <= 6)
        {
            return parts[0];
        }
        return "";
    }

    // ---------- Suggestion filtering ----------

    public void RefreshSugerencias()
    {
        // Search text is trimmed before use. An empty query skips filtering and lists the first 15
        // catalog entries in catalog order.
        var q = (_searchText ?? "").Trim();
        Sugerencias.Clear();

        // Ranking: TagExact > TagStarts > NameStarts > TagContains
        var ranked = Config.Artefactos.AsEnumerable();
        if (q.Length > 0)
        {
            // Each entry is kept if its deduced tag or its name contains the query. Boolean keys
            // sort true first, so an exact tag match beats a tag prefix, then a name prefix, then
            // a tag substring. Matches found only by name come last, in catalog order, because
            // LINQ ordering is stable.
            ranked = ranked
                .Select(a =>
                {
                    var deducedTag = DeduceTag(a.Nombre, a.Tag);
                    var tag = !string.IsNullOrWhiteSpace(deducedTag) && string.Equals(deducedTag, q, StringComparison.OrdinalIgnoreCase);
                    var tagStarts = !string.IsNullOrWhiteSpace(deducedTag) && deducedTag.StartsWith(q, StringComparison.OrdinalIgnoreCase);
                    var tagContains = !string.IsNullOrWhiteSpace(deducedTag) && deducedTag.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    var nameStarts = a.Nombre.StartsWith(q, StringComparison.OrdinalIgnoreCase);
                    var nameContains = a.Nombre.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    return (Item: a, DeducedTag: deducedTag, TagExact: tag, TagStarts: tagStarts, TagContains: tagContains, NameStarts: nameStarts, NameContains: nameContains);
                })
                .Where(x => x.TagContains || x.NameContains)
                .OrderByDescending(x => x.TagExact)
                .ThenByDescending(x => x.TagStarts)
                .ThenByDescending(x => x.NameStarts)
                .ThenByDescending(x => x.TagContains)
                .Select(x => x.Item);
        }

        foreach (var a in ranked.Take(15))
        {
            var tag = DeduceTag(a.Nombre, a.Tag);
            Sugerencias.Add(new ArtefactoSugerencia
            {
                Tag = tag,
                Nombre = a.Nombre,
                Categoria = a.Categoria,
                Detalle = string.IsNullOrWhiteSpace(tag) ? a.Categoria : $"{a.Categoria} • Tag: {tag}",
                AlturaBajada = a.AlturaBajada
            });
        }

        // The create entry is suppressed when the query already equals a catalog name or a stored
        // catalog tag. Deduced tags are not checked here.
        bool exists = Config.Artefactos.Any(a =>
            string.Equals(a.Nombre, q, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(a.Tag) && string.Equals(a.Tag, q, StringComparison.OrdinalIgnoreCase)));
        if (q.Length > 0 && !exists)
        {
            // A query split at the first colon or hyphen with a short head becomes tag plus name:
            // "EM: Luz escalera" gives tag "EM" and name "Luz escalera". Without a separator, a
            // query of up to five characters is also used, uppercased, as the tag.
            var parts = q.Split(new[] { ':', '-' }, 2, StringSplitOptions.TrimEntries);
            string tag = "";
            string nombre = q;
            if (parts.Length == 2 && parts[0].Length <= 6)
            {
                tag = parts[0].ToUpperInvariant();
                nombre = parts[1];
            }
            else if (q.Length <= 5)
            {
                tag = q.ToUpperInvariant();
            }
            Sugerencias.Add(new ArtefactoSugerencia
            {
                Tag = tag,
                Nombre = nombre,
                Categoria = "Nuevo",
                Detalle = string.IsNullOrWhiteSpace(tag) ? "Crear y asignar nuevo material" : $"Crear nuevo material con tag [{tag}]",
                EsNuevo = true
            });
        }
    }

    // ---------- Quantity flow ----------

    public void OpenQuantityFromSugerencia(ArtefactoSugerencia? sugerencia)
    {
        // Needs a selected zone, because the quantity is always assigned to that zone.
        if (sugerencia is null || _selectedZona is null || string.IsNullOrWhiteSpace(sugerencia.Nombre)) return;
        IsSearchPopupOpen = false;

        _quantityTarget = sugerencia;
        QuantityTargetName = sugerencia.Nombre;
        QuantityTargetTag = string.IsNullOrWhiteSpace(sugerencia.Tag) ? "ART" : sugerencia.Tag;

        // When the artefact is already in this zone, the prompt and the prefilled text show its
        // current quantity, formatted so that 3.00 reads "3". Otherwise the entry starts at 1.
        var existente = BuscarEnZona(sugerencia.Nombre);
        if (existente is not null)
        {
            QuantityPrompt = $"Ya hay {FormatQty(existente.Cantidad)} en {_selectedZona.Nombre}. ¿Cuántos quedan en total o a sumar?";
            QuantityText = FormatQty(existente.Cantidad);
        }
        else
        {
            QuantityPrompt = $"Asignando a {_selectedZona.Nombre}. Ingrese cantidad (o suma ej: 5+3):";
            QuantityText = "1";
        }

        IsQuantityMode = true;
        RequestFocusQuantity?.Invoke();
    }

    public void OpenQuantityFromAssigned(ArtefactoZonaItem? item)
    {
        if (item is null || _selectedZona is null) return;
        // Wraps an assigned item as a suggestion so editing reuses the same flow. BuscarEnZona
        // then finds the existing item by name, so the confirmed value replaces its quantity.
        var sug = new ArtefactoSugerencia
        {
            Nombre = item.Nombre,
            Categoria = item.Categoria,
            Tag = item.Tag,
            Detalle = item.Categoria
        };
        OpenQuantityFromSugerencia(sug);
    }

    public void CancelQuantity()
    {
        // Leaves the typed quantity text as it is; the next OpenQuantityFromSugerencia overwrites
        // it.
        IsQuantityMode = false;
        _quantityTarget = null;
        RequestFocusSearch?.Invoke();
    }

    private void AddQuickQty(string? deltaStr)
    {
        // Non-numeric button parameters are ignored. If the current text evaluates to 3 and the
        // button sends "2", the text becomes "5". The result is clamped to at least 1, so "-5"
        // from 3 gives "1". If the text does not evaluate, it is replaced by the delta itself.
        if (int.TryParse(deltaStr, out int delta))
        {
            var result = QuantityFormulaService.Evaluate(QuantityText);
            if (result is not null && result.Success)
            {
                QuantityText = FormatQty(Math.Max(1, result.Value + delta));
            }
            else
            {
                QuantityText = delta.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public void ConfirmQuantity()
    {
        if (!_isQuantityMode || _quantityTarget is null || _selectedZona is null) return;

        var eval = QuantityFormulaService.Evaluate(QuantityText);
        // A formula that fails to evaluate leaves quantity mode open so the user can correct the
        // text.
        if (!eval.Success) return;
        decimal qty = eval.Value;

        // The order matters: apply the value, leave quantity mode, clear the search, then rebuild
        // the lists and totals from _todos before writing everything back to the circuit.
        AplicarCantidad(_quantityTarget, qty);
        CancelQuantity();

        SearchText = "";
        IsSearchPopupOpen = false;

        RefreshVisibles();
        RefreshConteos();
        RefreshSugerencias();
        CommitChangesToCircuit();

        RequestFocusSearch?.Invoke();
    }

    private void AplicarCantidad(ArtefactoSugerencia sugerencia, decimal qty)
    {
        if (_selectedZona is null) return;
        var nombre = sugerencia.Nombre.Trim();
        var cat = string.IsNullOrWhiteSpace(sugerencia.Categoria) ? "Otro" : sugerencia.Categoria;

        // Checked before any change, so a suggestion marked as new, or a name missing from the
        // catalog, is later added to the catalog.
        bool isNewToCatalog = sugerencia.EsNuevo ||
                              !Config.Artefactos.Any(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

        var existente = BuscarEnZona(nombre);
        // The value replaces rather than adds to an existing quantity. Zero or a negative value
        // removes the item from this zone and creates nothing.
        if (qty <= 0)
        {
            if (existente is not null) _todos.Remove(existente);
        }
        else if (existente is not null)
        {
            existente.Cantidad = qty;
            existente.Categoria = cat;
            if (!string.IsNullOrWhiteSpace(sugerencia.Tag))
                existente.Tag = sugerencia.Tag;
        }
        else
        {
            // A new item takes its drop height from the suggestion when positive, otherwise from
            // the catalog entry with the same name.
            var cat2 = Config.Artefactos.FirstOrDefault(x => string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
            decimal altura = sugerencia.AlturaBajada > 0 ? sugerencia.AlturaBajada : (cat2?.AlturaBajada ?? 0m);
            _todos.Add(new ArtefactoZonaItem
            {
                Nombre = nombre,
                Categoria = cat,
                Tag = sugerencia.Tag,
                Detalle = string.IsNullOrWhiteSpace(sugerencia.Tag) ? cat : $"{cat} · Tag: {sugerencia.Tag}",
                ZonaId = _selectedZona.Id,
                Cantidad = qty,
                AlturaBajada = altura
            });
        }

        // Adds a catalog entry only for positive quantities, and re-checks the name so repeated
        // confirmations do not create duplicate entries.
        if (isNewToCatalog && qty > 0 && !Config.Artefactos.Any(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase)))
        {
            Config.Artefactos.Add(new ArtefactoCatalogoItem { Nombre = nombre, Categoria = cat, Tag = sugerencia.Tag ?? "" });
        }
    }

    // ---------- Visible list operations ----------

    public void IncrementItem(ArtefactoZonaItem? item)
    {
        if (item is null) return;
        // The same instance is shown in Visibles, so only counts and persistence need refreshing.
        item.Cantidad += 1;
        RefreshConteos();
        CommitChangesToCircuit();
    }

    public void DecrementItem(ArtefactoZonaItem? item)
    {
        if (item is null) return;
        // Quantities above 1 go down by one. At 1 or less the item is removed from both lists, so
        // a 0.5 disappears instead of going negative.
        if (item.Cantidad > 1) item.Cantidad -= 1;
        else
        {
            _todos.Remove(item);
            Visibles.Remove(item);
        }
        RefreshConteos();
        CommitChangesToCircuit();
    }

    public void DeleteItem(ArtefactoZonaItem? item)
    {
        if (item is null) return;
        _todos.Remove(item);
        Visibles.Remove(item);
        RefreshConteos();
        CommitChangesToCircuit();
    }

    public void EditTag(ArtefactoSugerencia? sugerencia)
    {
        if (sugerencia is null || string.IsNullOrWhiteSpace(sugerencia.Nombre)) return;
        // The prompt starts from the catalog tag when the name is in the catalog, otherwise from
        // the suggestion's tag.
        var cat = Config.Artefactos.FirstOrDefault(a => string.Equals(a.Nombre, sugerencia.Nombre, StringComparison.OrdinalIgnoreCase));
        var currentTag = cat?.Tag ?? sugerencia.Tag ?? "";
        var newTag = WpfDialogService.PromptText(
            "Editar Tag Rápido",
            $"Tag abreviado para '{sugerencia.Nombre}' (ej: 9/12, FOCO, ENCH, EMER):",
            currentTag);
        // A null result from the prompt leaves everything unchanged. Otherwise the tag is trimmed
        // and uppercased, so " foco " is stored as "FOCO".
        if (newTag is null) return;
        var normalized = newTag.Trim().ToUpperInvariant();
        if (cat is not null)
        {
            cat.Tag = normalized;
        }
        else
        {
            Config.Artefactos.Add(new ArtefactoCatalogoItem { Nombre = sugerencia.Nombre, Categoria = sugerencia.Categoria, Tag = normalized });
        }
        sugerencia.Tag = normalized;
        // Propagates the new tag to every artefact with that name in all zones, not just the
        // selected one.
        foreach (var t in _todos.Where(t => string.Equals(t.Nombre, sugerencia.Nombre, StringComparison.OrdinalIgnoreCase)))
        {
            t.Tag = normalized;
        }
        RefreshSugerencias();
        RefreshVisibles();
        CommitChangesToCircuit();
    }

    // ---------- Persist ----------

    public void CommitChangesToCircuit()
    {
        if (_activeCircuit is null) return;
        // Rebuilds the circuit's artefact list from _todos, dropping non-positive quantities. Tags
        // are not written into the rows; they stay on the catalog and the drawer items.
        _activeCircuit.Source.Artefactos.Clear();
        foreach (var a in _todos.Where(a => a.Cantidad > 0))
        {
            _activeCircuit.Source.Artefactos.Add(new ArtefactoSCRow
            {
                Nombre = a.Nombre.Trim(),
                Categoria = a.Categoria,
                Cantidad = a.Cantidad,
                ZonaId = a.ZonaId ?? "",
                AlturaBajada = a.AlturaBajada
            });
        }
        // After the rows are replaced, the circuit row reloads, the grid is synced with the
        // session, the project is marked dirty and a status message reports the circuit total.
        _activeCircuit.ReloadArtefactos();
        _vm.SincronizarGrillaConSesion();
        _vm.MarkDirty();
        _vm.SetStatusMessage($"Artefactos de Circuito {_activeCircuit.Numero} actualizados ({TotalCircuito} u.).");
    }

    private ArtefactoZonaItem? BuscarEnZona(string nombre)
    {
        if (_selectedZona is null) return null;
        // Matches by exact zone id and case-insensitive name, and returns the first match in
        // _todos order.
        return _todos.FirstOrDefault(a =>
            a.ZonaId == _selectedZona.Id && string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whole values drop their decimal scale, so 5.00 formats as "5", while 2.5 stays "2.5". The
    /// invariant culture keeps a dot separator.
    /// </summary>
    private static string FormatQty(decimal qty) =>
        qty == decimal.Truncate(qty)
            ? decimal.Truncate(qty).ToString(CultureInfo.InvariantCulture)
            : qty.ToString(CultureInfo.InvariantCulture);
}
