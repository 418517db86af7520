/*
 * Builds and drives a side inspector that lists SC materials and copies them into rows of the
 * parent quantity grid. Opening it rebuilds the system list from the session's SC circuits, then
 * rebuilds materials for the chosen system through CubicacionSCEngine.AggregateConZonas, grouping
 * them into fixed categories. A text filter sets item visibility, and selection and keyboard-style
 * navigation work over the flattened list of visible items. Transferring writes code, description,
 * unit and quantity into a target row, spreads the quantity across active project zones as sector
 * expressions, then moves to the next row. The three small view models at the end carry selection,
 * visibility and transferred flags for binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MileTo.Wpf.Infrastructure;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Coordinador del Inspector SC flotante que actúa como puente entre el catálogo de materiales SC
/// generado y las filas de la cubicación en curso. Listo para repartir cantidades a través de zonas activas.
/// </summary>
public sealed class CubicacionScInspectorCoordinator : ViewModelBase
{
    /// <summary>
    /// Read-only source of the SC circuits, the SC configuration and the project zones.
    /// </summary>
    private readonly BudgetProjectSession _session;
    /// <summary>
    /// Owner grid whose rows, selection, sector setters and refresh hooks the transfer methods
    /// call.
    /// </summary>
    private readonly CubicacionViewModel _parent;

    private bool _isInspectorOpen;
    public bool IsInspectorOpen
    {
        get => _isInspectorOpen;
        set
        {
            // Refreshes run only on a false-to-true change. Systems are rebuilt before materials
            // so the material query sees the reset "ALL" selection. Closing skips all refreshes,
            // but the parent is notified in both directions.
            if (SetProperty(ref _isInspectorOpen, value))
            {
                if (value)
                {
                    RefreshAvailableSystems();
                    RefreshMaterials();
                    UpdateTargetRowText();
                }
                _parent.NotifyProperty(nameof(_parent.IsScInspectorOpen));
            }
        }
    }

    private string _filterSearchText = "";
    public string FilterSearchText
    {
        get => _filterSearchText;
        set
        {
            if (SetProperty(ref _filterSearchText, value))
            {
                ApplyTextFilter();
            }
        }
    }

    public ObservableCollection<ScInspectorSystemVm> AvailableSystems { get; } = new();

    /// <summary>
    /// Stays null until RefreshAvailableSystems runs, which is why RefreshMaterials reads it with a
    /// null-conditional and falls back to "ALL".
    /// </summary>
    private ScInspectorSystemVm _selectedSystem = null!;
    public ScInspectorSystemVm SelectedSystem
    {
        get => _selectedSystem;
        set
        {
            if (SetProperty(ref _selectedSystem, value))
            {
                // Keeps exactly one system chip flagged, matched by reference, and then rebuilds
                // the material list for the new system.
                foreach (var sys in AvailableSystems)
                    sys.IsSelected = ReferenceEquals(sys, value);
                RefreshMaterials();
            }
        }
    }

    public ObservableCollection<ScInspectorGroupVm> MaterialGroups { get; } = new();

    /// <summary>
    /// Placeholder shown until UpdateTargetRowText runs.
    /// </summary>
    private string _targetRowText = "Fila #1";
    public string TargetRowText
    {
        get => _targetRowText;
        private set => SetProperty(ref _targetRowText, value);
    }

    private ScInspectorMaterialVm? _selectedMaterial;
    public ScInspectorMaterialVm? SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            if (SetProperty(ref _selectedMaterial, value))
            {
                // Flags only the chosen item across every group. The event fires with the new
                // value even when it is null.
                foreach (var group in MaterialGroups)
                {
                    foreach (var mat in group.Items)
                        mat.IsSelected = ReferenceEquals(mat, value);
                }
                SelectedMaterialChanged?.Invoke(value);
            }
        }
    }

    public event Action<ScInspectorMaterialVm?>? SelectedMaterialChanged;

    public System.Windows.Input.ICommand SelectMaterialCommand { get; }
    public System.Windows.Input.ICommand ToggleInspectorCommand { get; }
    public System.Windows.Input.ICommand CloseInspectorCommand { get; }
    public System.Windows.Input.ICommand SelectSystemCommand { get; }
    public System.Windows.Input.ICommand TransferItemCommand { get; }
    public System.Windows.Input.ICommand TransferGroupCommand { get; }
    public System.Windows.Input.ICommand TransferAllInSystemCommand { get; }

    public CubicacionScInspectorCoordinator(BudgetProjectSession session, CubicacionViewModel parent)
    {
        _session = session;
        _parent = parent;

        // Null parameters are ignored, so a binding with no data context cannot clear the
        // selection.
        SelectMaterialCommand = new RelayCommand<ScInspectorMaterialVm>(mat => { if (mat != null) SelectedMaterial = mat; });
        ToggleInspectorCommand = new RelayCommand(ToggleInspector);
        CloseInspectorCommand = new RelayCommand(() => IsInspectorOpen = false);
        SelectSystemCommand = new RelayCommand<ScInspectorSystemVm>(sys => { if (sys != null) SelectedSystem = sys; });
        TransferItemCommand = new RelayCommand<ScInspectorMaterialVm>(TransferItem);
        TransferGroupCommand = new RelayCommand<ScInspectorGroupVm?>(TransferGroup);
        TransferAllInSystemCommand = new RelayCommand(TransferActiveSystem);
    }

    public void ToggleInspector()
    {
        IsInspectorOpen = !IsInspectorOpen;
    }

    public void UpdateTargetRowText()
    {
        var sel = _parent.SelectedRow;
        if (sel != null)
        {
            // Blank fields get placeholders, so a selected row with empty code and description
            // reads "Fila #n · (Sin código) (Fila vacía)".
            var codigo = string.IsNullOrWhiteSpace(sel.Codigo) ? "(Sin código)" : sel.Codigo;
            var desc = string.IsNullOrWhiteSpace(sel.Descripcion) ? "Fila vacía" : sel.Descripcion;
            TargetRowText = $"Fila #{sel.RowNumberDisplay} · {codigo} ({desc})";
        }
        else
        {
            TargetRowText = "Ninguna fila seleccionada";
        }
    }

    public void RefreshAvailableSystems()
    {
        var cuadros = _session.CubicacionSC;
        // Flattens the circuits of every board; a null board list or null circuit list contributes
        // nothing.
        var allCircuitos = cuadros?.SelectMany(c => c.Circuitos ?? Enumerable.Empty<CircuitoSCRow>()).ToList() ?? new List<CircuitoSCRow>();

        AvailableSystems.Clear();

        // Sistema "Todos" (ALL)
        var allSys = new ScInspectorSystemVm
        {
            Id = "ALL",
            Label = "Todos",
            Icon = "🌐",
            Count = allCircuitos.Count,
            IsSelected = true
        };
        AvailableSystems.Add(allSys);

        // Agrupar circuitos por tipo distintivo de electricidad
        var grouped = allCircuitos
            .Where(c => !string.IsNullOrWhiteSpace(c.Tipo))
            .GroupBy(c => c.Tipo!.Trim().ToUpperInvariant())
            .OrderBy(g => g.Key);

        foreach (var g in grouped)
        {
            var code = g.Key;
            var (label, icon) = ResolveSystemLabelAndIcon(code);
            
            var sys = new ScInspectorSystemVm
            {
                Id = code,
                Label = label,
                Icon = icon,
                Count = g.Count(),
                IsSelected = false
            };
            AvailableSystems.Add(sys);
        }

        // The backing field is assigned directly so the setter's RefreshMaterials call and flag
        // loop are skipped. The "ALL" entry was already created with IsSelected true.
        _selectedSystem = allSys;
        OnPropertyChanged(nameof(SelectedSystem));
    }

    /// <summary>
    /// Keys arrive trimmed and upper-cased. Unlisted codes use the code itself as the label, with a
    /// generic icon.
    /// </summary>
    private static (string Label, string Icon) ResolveSystemLabelAndIcon(string code) => code switch
    {
        "A" => ("Luminarias", "💡"),
        "E" => ("Enchufes", "🔌"),
        "C" => ("Computación", "💻"),
        "CL" => ("Clima", "❄\uFE0F"),
        "F" => ("Fuerza", "⚙\uFE0F"),
        _ => (code, "⚡")
    };

    public void RefreshMaterials()
    {
        // Cleared before the early returns, so a missing configuration or empty result leaves an
        // empty list rather than stale groups.
        MaterialGroups.Clear();
        var cuadros = _session.CubicacionSC;
        if (cuadros == null || cuadros.Count == 0)
            return;

        var config = _session.CubicacionScConfig;
        if (config == null)
            return;

        var activeSysId = SelectedSystem?.Id ?? "ALL";

        // A null filter stands for "ALL". Otherwise a circuit passes when its trimmed Tipo equals
        // the system Id, ignoring case.
        var filtroSys = activeSysId == "ALL"
            ? (Func<CircuitoSCRow, bool>?)null
            : circ => string.Equals(circ.Tipo?.Trim(), activeSysId, StringComparison.OrdinalIgnoreCase);

        var materialesConZonas = CubicacionSCEngine.AggregateConZonas(
            cuadros,
            config,
            _session.ZonasProyecto,
            filtroSys);

        if (materialesConZonas.Count == 0)
            return;

        (string GroupId, string Title, string Icon)[] categoryDefs =
        {
            ("CONDUCTORES", "⚡ CONDUCTORES Y LÍNEAS", "⚡"),
            ("CANALIZACIONES", "🔌 CANALIZACIONES Y TUBERÍAS", "🔌"),
            ("ACCESORIOS", "📦 CAJAS Y ACCESORIOS", "📦"),
            ("PROTECCIONES", "🛡\uFE0F PROTECCIONES Y TABLEROS", "🛡\uFE0F"),
            ("ARTEFACTOS", "💡 ARTEFACTOS Y DISPOSITIVOS", "💡")
        };

        // Materials with a zero or negative total, or a blank name, are dropped before
        // categorizing.
        var mapped = materialesConZonas
            .Where(mat => mat.Total > 0m && !string.IsNullOrWhiteSpace(mat.Nombre))
            .Select(mat =>
            {
                var cat = CategorizeMaterial(mat.Nombre, mat.Categoria);
                var code = ResolveMaterialCode(mat.Nombre);
                // The system badge is filled only when a specific system is active.
                var badge = activeSysId != "ALL" ? (SelectedSystem?.Label ?? "") : "";

                return new ScInspectorMaterialVm
                {
                    Codigo = code,
                    Descripcion = mat.Nombre,
                    Unidad = mat.Unidad,
                    Cantidad = mat.Total,
                    Categoria = cat,
                    SystemCode = activeSysId,
                    SystemBadge = badge,
                    Zonas = mat.Zonas
                };
            })
            .ToList();

        // Groups follow the order of categoryDefs, and categories with no items are left out. Any
        // category id returned by CategorizeMaterial must appear here, or its items are never
        // shown.
        foreach (var (groupId, title, icon) in categoryDefs)
        {
            var itemsInGroup = mapped.Where(i => i.Categoria == groupId).ToList();
            if (itemsInGroup.Count > 0)
            {
                var group = new ScInspectorGroupVm
                {
                    GroupId = groupId,
                    Title = title,
                    Icon = icon,
                    IsExpanded = true
                };
                foreach (var it in itemsInGroup)
                    group.Items.Add(it);
                
                MaterialGroups.Add(group);
            }
        }

        // Reapplies the current search text to the fresh items, then selects the first visible
        // one, or null if none remain.
        ApplyTextFilter();
        SelectedMaterial = GetFlatVisibleMaterials().FirstOrDefault();
    }

    public List<ScInspectorMaterialVm> GetFlatVisibleMaterials()
    {
        var list = new List<ScInspectorMaterialVm>();
        foreach (var g in MaterialGroups)
        {
            // A group with no visible items adds nothing either way, so the list is every visible
            // item in group order, then item order, whether or not its group is expanded.
            if (g.IsExpanded || g.HasVisibleItems)
            {
                foreach (var it in g.Items)
                {
                    if (it.IsVisible)
                        list.Add(it);
                }
            }
        }
        return list;
    }

    public void SelectNextMaterial()
    {
        var visibleItems = GetFlatVisibleMaterials();
        if (visibleItems.Count == 0) return;
        // A missing or unlisted selection gives index -1, so "next" starts at the first item. With
        // three items, index 2 wraps to 0.
        var idx = SelectedMaterial != null ? visibleItems.IndexOf(SelectedMaterial) : -1;
        var nextIdx = idx < visibleItems.Count - 1 ? idx + 1 : 0;
        SelectedMaterial = visibleItems[nextIdx];
    }

    public void SelectPreviousMaterial()
    {
        var visibleItems = GetFlatVisibleMaterials();
        if (visibleItems.Count == 0) return;
        // A null selection starts at 0 and an unlisted one at -1; both wrap to the last item.
        var idx = SelectedMaterial != null ? visibleItems.IndexOf(SelectedMaterial) : 0;
        var nextIdx = idx > 0 ? idx - 1 : visibleItems.Count - 1;
        SelectedMaterial = visibleItems[nextIdx];
    }

    public void TransferSelectedMaterial()
    {
        // Falls back to the first visible item when nothing is selected, then moves the selection
        // forward after the transfer.
        var mat = SelectedMaterial ?? GetFlatVisibleMaterials().FirstOrDefault();
        if (mat != null)
        {
            TransferItem(mat);
            SelectNextMaterial(); // Avanzar al próximo material visible
        }
    }

    public void SelectNextSystem()
    {
        if (AvailableSystems.Count == 0) return;
        var idx = SelectedSystem != null ? AvailableSystems.IndexOf(SelectedSystem) : -1;
        // The modulo wraps around. With four systems, index 3 becomes 0, and a missing selection
        // (-1) becomes 0.
        var nextIdx = (idx + 1) % AvailableSystems.Count;
        SelectedSystem = AvailableSystems[nextIdx];
    }

    public void SelectPreviousSystem()
    {
        if (AvailableSystems.Count == 0) return;
        var idx = SelectedSystem != null ? AvailableSystems.IndexOf(SelectedSystem) : 0;
        var prevIdx = idx > 0 ? idx - 1 : AvailableSystems.Count - 1;
        SelectedSystem = AvailableSystems[prevIdx];
    }

    private static string CategorizeMaterial(string nombre, string categoriaOrigen)
    {
        var upper = nombre.ToUpperInvariant();
        // Name checks run in this order and the first match wins. A name matching nothing lands in
        // ARTEFACTOS.
        if (upper.Contains("COND") || upper.Contains("EVA") || upper.Contains("H07Z1") || upper.Contains("THHN") || upper.Contains("ALAMBRE") || upper.Contains("CABLE"))
            return "CONDUCTORES";
        if (upper.Contains("TUB") || upper.Contains("PVC") || upper.Contains("CONDUIT") || upper.Contains("EMT") || upper.Contains("BANDEJA") || upper.Contains("CANALETA"))
            return "CANALIZACIONES";
        if (upper.Contains("CAJA") || upper.Contains("TERM") || upper.Contains("COPLA") || upper.Contains("ABRAZADERA") || upper.Contains("SOPORTE") || upper.Contains("CURVA"))
            return "ACCESORIOS";
        if (upper.Contains("DISYUNTOR") || upper.Contains("AUTOM") || upper.Contains("DIFERENCIAL") || upper.Contains("TABLERO") || upper.Contains("GABINETE"))
            return "PROTECCIONES";
        return "ARTEFACTOS";
    }

    private static string ResolveMaterialCode(string nombre)
    {
        var u = nombre.ToUpperInvariant();
        // The first matching pattern wins, so "EVA 4.0" and "EVA 4,0" are tried before the broader
        // "EVA 4".
        if (u.Contains("EVA 1.5") || u.Contains("EVA 1,5")) return "COND-EVA-1.5";
        if (u.Contains("EVA 2.5") || u.Contains("EVA 2,5")) return "COND-EVA-2.5";
        if (u.Contains("EVA 4.0") || u.Contains("EVA 4,0") || u.Contains("EVA 4")) return "COND-EVA-4.0";
        if (u.Contains("PVC 20") || u.Contains("PVCLH 20")) return "T-PVC-20";
        if (u.Contains("PVC 25") || u.Contains("PVCLH 25")) return "T-PVC-25";
        if (u.Contains("BANDEJA 200")) return "BAN-200X50";
        if (u.Contains("5/8")) return "ACC-CAJA-58";
        if (u.Contains("CHUQUI")) return "ACC-CAJA-CHUQUI";
        
        // Unmatched names are cut to their first 14 characters and trimmed. Names of 14 characters
        // or fewer come back unchanged.
        return nombre.Length > 14 ? nombre[..14].Trim() : nombre;
    }

    private void ApplyTextFilter()
    {
        var query = FilterSearchText.Trim().ToLowerInvariant();
        foreach (var g in MaterialGroups)
        {
            foreach (var it in g.Items)
            {
                // An empty or blank query shows everything. Otherwise it is a case-insensitive
                // substring match on code or description.
                bool match = string.IsNullOrWhiteSpace(query) ||
                             it.Codigo.ToLowerInvariant().Contains(query) ||
                             it.Descripcion.ToLowerInvariant().Contains(query);
                it.IsVisible = match;
            }
            // Group counts are computed on read, so they must be re-announced after item
            // visibility changes.
            g.NotifyVisibilityChanged();
        }

        var flatVisible = GetFlatVisibleMaterials();
        // Uses the field so a still-visible selection is kept. A hidden or missing one is replaced
        // by the first visible item, or null.
        if (_selectedMaterial == null || !_selectedMaterial.IsVisible)
        {
            SelectedMaterial = flatVisible.FirstOrDefault();
        }
    }

    public void TransferItem(ScInspectorMaterialVm? item)
    {
        if (item == null) return;

        // Asegurar fila destino (seleccionada, marcada o primera)
        var target = _parent.SelectedRow ?? _parent.Rows.FirstOrDefault(r => r.IsSelected) ?? _parent.Rows.FirstOrDefault();
        if (target == null) return;

        // All field writes sit between BeginBatchUpdate and EndBatchUpdate, so the row is
        // refreshed once afterward.
        target.BeginBatchUpdate();

        // Aplicar datos básicos
        target.Codigo = item.Codigo;
        target.Descripcion = item.Descripcion;
        target.Unidad = item.Unidad;
        target.Tipo = "MAT";

        // Distribución de cantidades en las zonas activas
        var zonasActivas = _session.ZonasProyecto.Where(z => z.Activa).OrderBy(z => z.Orden).ToList();
        // ToDictionary throws ArgumentException if two zone names in item.Zonas are equal ignoring
        // case.
        var zonasDict = item.Zonas.ToDictionary(z => z.Zona, z => z.Cantidad, StringComparer.OrdinalIgnoreCase);

        if (item.Zonas.Count > 0 && zonasActivas.Count > 0)
        {
            decimal totalAllocated = 0m;
            for (int i = 0; i < zonasActivas.Count; i++)
            {
                var z = zonasActivas[i];
                // With zones Norte then Sur and an item holding Norte 12.5 and Sur 0, sector 0
                // gets "12.5", sector 1 gets "", and Cantidad becomes 12.5. Empty strings clear
                // values left by earlier transfers.
                if (zonasDict.TryGetValue(z.Nombre, out var qty) && qty > 0)
                {
                    // "0.##" with the invariant culture rounds to two decimals and drops trailing
                    // zeros: 3.456 becomes "3.46" and 10 becomes "10".
                    _parent.SetSectorExpressionDirect(target, i, qty.ToString("0.##", CultureInfo.InvariantCulture));
                    totalAllocated += qty;
                }
                else
                {
                    _parent.SetSectorExpressionDirect(target, i, "");
                }
            }

            // If no zone matched with a positive amount, the full item quantity goes into the
            // first sector so the row is not left at zero.
            if (totalAllocated > 0m)
                target.Cantidad = totalAllocated;
            else
            {
                target.Cantidad = item.Cantidad;
                _parent.SetSectorExpressionDirect(target, 0, item.Cantidad.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }
        else
        {
            target.Cantidad = item.Cantidad;
            // Without zone data, only the total is kept. It is also written to sector 0 when at
            // least one zone is active.
            if (zonasActivas.Count > 0)
            {
                _parent.SetSectorExpressionDirect(target, 0, item.Cantidad.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        target.EndBatchUpdate();
        target.RefreshDisplayProperties();

        // Sincronizar pestaña Sectores
        _parent.RightPanel.LoadRow(target);
        _parent.ValidateRow(target);
        _parent.MarkDirty();
        _parent.NotifyCubicacionSummaryChanged();

        // Marcar como transferido
        item.IsTransferred = true;

        // Avance automático a la siguiente fila
        AdvanceToNextRow(target);

        // Actualiza indicador inferior
        UpdateTargetRowText();
    }

    private void AdvanceToNextRow(CubicacionRowVm currentRow)
    {
        int idx = _parent.Rows.IndexOf(currentRow);
        // A row missing from the grid leaves the selection unchanged.
        if (idx < 0) return;

        if (idx + 1 < _parent.Rows.Count)
        {
            var next = _parent.Rows[idx + 1];
            // Moving the grid selection makes this row the next transfer target, because
            // TransferItem checks SelectedRow first.
            _parent.SelectedRow = next;
        }
        else
        {
            // Si es la última fila, crear nueva automáticamente
            _parent.rowMutationService.AddRow();
        }
    }

    public void TransferGroup(ScInspectorGroupVm? group)
    {
        if (group == null) return;
        // Takes a snapshot of the visible items before transferring. Each transfer advances the
        // grid selection, so items land in successive rows while rows exist.
        var itemsToTransfer = group.Items.Where(i => i.IsVisible).ToList();
        foreach (var it in itemsToTransfer)
        {
            TransferItem(it);
        }
    }

    public void TransferActiveSystem()
    {
        // MaterialGroups only holds the selected system's materials, so this transfers every
        // visible item of that system, including items in collapsed groups.
        foreach (var group in MaterialGroups)
        {
            var items = group.Items.Where(i => i.IsVisible).ToList();
            foreach (var it in items)
            {
                TransferItem(it);
            }
        }
    }
}

/// <summary>
/// ViewModel de un sistema (tipo de circuito) en el selector lateral.
/// </summary>
public sealed class ScInspectorSystemVm : INotifyPropertyChanged
{
    public string Id { get; init; } = "ALL";
    public string Label { get; init; } = "Todos";
    public string Icon { get; init; } = "🌐";

    private int _count;
    public int Count
    {
        get => _count;
        set { if (_count != value) { _count = value; OnPropertyChanged(); } }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>
/// ViewModel de un ítem del catálogo de materiales SC, vinculado a sus zonas activas.
/// </summary>
public sealed class ScInspectorMaterialVm : INotifyPropertyChanged
{
    private bool _isTransferred;
    private bool _isSelected;
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "ml";
    public decimal Cantidad { get; init; }
    public string Categoria { get; init; } = "General";
    
    public string SystemCode { get; init; } = "ALL";
    public string SystemBadge { get; init; } = "";
    /// <summary>
    /// Per-zone quantities from AggregateConZonas. TransferItem matches them to active zone names
    /// ignoring case.
    /// </summary>
    public IReadOnlyList<(string Zona, decimal Cantidad)> Zonas { get; init; } = Array.Empty<(string, decimal)>();

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public bool IsTransferred
    {
        get => _isTransferred;
        set { if (_isTransferred != value) { _isTransferred = value; OnPropertyChanged(); } }
    }

    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        set { if (_isVisible != value) { _isVisible = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Uses two decimals with Chilean separators: 1234.5 shows as "1.234,50".
    /// </summary>
    public string CantidadDisplay => Cantidad.ToString("N2", CultureInfo.GetCultureInfo("es-CL"));

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>
/// ViewModel para categorías o grupos de partidas SC en la cubicación.
/// </summary>
public sealed class ScInspectorGroupVm : INotifyPropertyChanged
{
    public string GroupId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Icon { get; init; } = "";
    
    public ObservableCollection<ScInspectorMaterialVm> Items { get; } = new();

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Computed on every read and raises no change notification itself, so NotifyVisibilityChanged
    /// must follow visibility edits.
    /// </summary>
    public int VisibleCount => Items.Count(i => i.IsVisible);
    public bool HasVisibleItems => VisibleCount > 0;

    public System.Windows.Input.ICommand ToggleExpandCommand { get; }

    public ScInspectorGroupVm()
    {
        // Flips only the expander state; visibility and flattened navigation do not depend on it.
        ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public void NotifyVisibilityChanged()
    {
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(HasVisibleItems));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? prop = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
