/*
 * Builds a category-filtered, searchable list of SC materials with per-zone quantities, from which
 * one material can be taken. The constructor aggregates the rows through
 * CubicacionSCEngine.AggregateConZonas and groups them by category into the master lists
 * allMaterials and allGroups. It then builds the category chips and fills FlatRows. Changing
 * ActiveCategoria or SearchText rebuilds FlatRows from those master lists, and the shown code does
 * not modify the master lists after construction. Tomar hands the material to OnTomar and then
 * fires OnCerrar.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// ViewModel del resumen SC compacto para la tab Materiales.
/// Construido sobre FlatRows (colección plana de cabeceras y materiales).
/// </summary>
public sealed class ResumenScTomarViewModel : ViewModelBase
{
    private readonly IReadOnlyList<ZonaProyecto> zonas;
    private readonly List<MaterialConZonasVm> allMaterials = new();
    private readonly List<GroupHeaderRowVm> allGroups = new();
    private string searchText = "";
    private string activeCategoria = "Todas";
    /// <summary>
    /// This is derived from activeCategoria and is kept in sync only by the ActiveCategoria setter.
    /// </summary>
    private bool showAllCategories = true;
    private FlatRowVm? selectedRow;

    public ObservableCollection<CategoriaChipVm> Categorias { get; }

    /// <summary>
    /// Filas planas para renderizado virtualizado sin scroll interno.
    /// Contiene GroupHeaderRowVm (cabeceras de categoría) y MaterialConZonasVm (materiales).
    /// </summary>
    public ObservableCollection<FlatRowVm> FlatRows { get; } = new();

    public string ActiveCategoria
    {
        get => activeCategoria;
        set
        {
            if (SetProperty(ref activeCategoria, value))
            {
                // "Todas" in any letter case turns off category filtering, and each chip whose
                // name matches, ignoring case, is marked active.
                showAllCategories = string.Equals(value, "Todas", StringComparison.OrdinalIgnoreCase);
                foreach (var chip in Categorias)
                    chip.IsActive = string.Equals(chip.Nombre, value, StringComparison.OrdinalIgnoreCase);
                AplicarFiltros();
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
                AplicarFiltros();
        }
    }

    public FlatRowVm? SelectedRow
    {
        get => selectedRow;
        set
        {
            // Asks WPF to requery command availability whenever the selection changes.
            if (SetProperty(ref selectedRow, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand TomarCommand { get; }
    public ICommand CerrarCommand { get; }

    /// <summary>Callback invocado cuando se presiona «Tomar».</summary>
    public Action<MaterialConZonasVm>? OnTomar { get; set; }

    /// <summary>Callback invocado cuando se cierra el panel.</summary>
    public Action? OnCerrar { get; set; }

    // --- Propiedades computadas ---
    public int TotalMaterialesCount => allMaterials.Count;
    public int CategoriasCount => allGroups.Count;
    public int ZonasCount => zonas.Count;
    public string MaterialCountText => $"{allMaterials.Count} materiales disponibles";
    /// <summary>
    /// The chip count includes the "Todas" chip, so with three categories the footer reads "4
    /// categorías".
    /// </summary>
    public string SidebarFooterText => $"{Categorias.Count} categorías · {allMaterials.Count} materiales";
    public IReadOnlyList<ZonaProyecto> Zonas => zonas;

    // --- Constructor ---

    public ResumenScTomarViewModel(
        IReadOnlyList<CuadroCargaSCRow> cuadros,
        CubicacionScConfig config,
        IReadOnlyList<ZonaProyecto> zonas)
    {
        this.zonas = zonas;

        // This placeholder chip is replaced when CargarMateriales calls RebuildCategorias.
        // Categorias must exist before that call.
        Categorias = new ObservableCollection<CategoriaChipVm>
        {
            new()
            {
                Nombre = "Todas",
                IsActive = true,
                ColorHex = "#64748b"
            }
        };

        CargarMateriales(cuadros, config);

        // With no canExecute delegate the command is always enabled, so a null parameter is
        // handled inside Tomar.
        TomarCommand = new RelayCommand<MaterialConZonasVm?>(Tomar, null);
        CerrarCommand = new RelayCommand(Cerrar);
    }

    // --- Métodos ---

    private static readonly Dictionary<string, string> CategoryColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Todas"] = "#64748b",
        ["Tubería"] = "#3b82f6",
        ["Conductor"] = "#8b5cf6",
        ["Cajas"] = "#f59e0b",
        ["Artefactos"] = "#ef4444",
        ["Sensores"] = "#22c55e",
        ["Señalética"] = "#f97316",
        ["Flexible"] = "#06b6d4",
        ["Cinta LED"] = "#14b8a6",
        ["Montaje"] = "#a855f7",
        ["Interruptores"] = "#ec4899",
    };

    private void CargarMateriales(IReadOnlyList<CuadroCargaSCRow> cuadros, CubicacionScConfig config)
    {
        var allResults = CubicacionSCEngine.AggregateConZonas(
            cuadros, config, zonas);

        // Groups are sorted alphabetically by category, and allGroups and FlatRows follow that
        // order, while the chips use CategorySortKey instead.
        var grouped = allResults
            .GroupBy(m => m.Categoria)
            .OrderBy(g => g.Key);

        allMaterials.Clear();
        allGroups.Clear();

        var categoriasSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var g in grouped)
        {
            categoriasSet.Add(g.Key);
            var items = new List<MaterialConZonasVm>();

            foreach (var m in g)
            {
                var vm = new MaterialConZonasVm
                {
                    Nombre = m.Nombre,
                    Unidad = m.Unidad,
                    Categoria = g.Key,
                    Total = m.Total
                };

                // Crear wrappers por zona (estilo Materials tab con TextBox editable)
                foreach (var (nombreZona, cantidad) in m.Zonas)
                {
                    vm.ZonaQties.Add(new ZonaQtyWrapper
                    {
                        ZonaNombre = nombreZona,
                        Text = cantidad.ToString("0.##")
                    });
                }

                items.Add(vm);
                allMaterials.Add(vm);
            }

            allGroups.Add(new GroupHeaderRowVm
            {
                Nombre = g.Key,
                TotalMl = g.Sum(i => i.Total),
                MaterialCount = g.Count()
            });
        }

        RebuildCategorias(categoriasSet);
        OnPropertyChanged(nameof(SidebarFooterText));
        AplicarFiltros();
    }

    private void RebuildCategorias(HashSet<string> categoriasSet)
    {
        Categorias.Clear();
        Categorias.Add(new CategoriaChipVm
        {
            Nombre = "Todas",
            IsActive = string.Equals(activeCategoria, "Todas", StringComparison.OrdinalIgnoreCase),
            Count = allMaterials.Count,
            ColorHex = "#64748b"
        });

        // Known categories sort by their fixed key, and unknown ones get 10 and go last. OrderBy
        // is stable, so ties keep the alphabetical order of allGroups.
        foreach (var g in allGroups.OrderBy(g => CategorySortKey(g.Nombre)))
        {
            Categorias.Add(new CategoriaChipVm
            {
                Nombre = g.Nombre,
                IsActive = string.Equals(activeCategoria, g.Nombre, StringComparison.OrdinalIgnoreCase),
                Count = g.MaterialCount,
                ColorHex = CategoryColors.TryGetValue(g.Nombre, out var c) ? c : "#64748b"
            });
        }
    }

    /// <summary>
    /// This match is exact and case-sensitive, unlike the CategoryColors lookup, so "tubería" sorts
    /// with the unknown categories but still gets the blue color.
    /// </summary>
    private static int CategorySortKey(string name) => name switch
    {
        "Tubería" => 0,
        "Conductor" => 1,
        "Cajas" => 2,
        "Artefactos" => 3,
        "Sensores" => 4,
        "Señalética" => 5,
        "Flexible" => 6,
        "Cinta LED" => 7,
        "Montaje" => 8,
        "Interruptores" => 9,
        _ => 10
    };

    private void AplicarFiltros()
    {
        FlatRows.Clear();

        var search = SearchText?.Trim() ?? "";
        var filterByCategory = !showAllCategories;

        foreach (var group in allGroups)
        {
            var filtered = allMaterials
                .Where(m => m.Categoria == group.Nombre);

            // With a category active, every other group filters down to nothing and is skipped
            // below.
            if (filterByCategory)
            {
                filtered = filtered.Where(m =>
                    string.Equals(m.Categoria, activeCategoria, StringComparison.OrdinalIgnoreCase));
            }

            if (search.Length > 0)
            {
                filtered = filtered.Where(m =>
                    m.Nombre.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            var list = filtered.ToList();
            // A group with no matching materials gets no header at all.
            if (list.Count == 0) continue;

            // Add group header for this category
            FlatRows.Add(new GroupHeaderRowVm
            {
                Nombre = group.Nombre,
                TotalMl = list.Sum(i => i.Total),
                MaterialCount = list.Count,
                IsExpanded = group.IsExpanded
            });

            if (group.IsExpanded)
            {
                foreach (var item in list)
                {
                    // Each displayed material gets a link back to this view model on every pass.
                    item._parent = this;
                    FlatRows.Add(item);
                }
            }
        }
    }

    private void Tomar(MaterialConZonasVm? row)
    {
        // A null row fires neither callback.
        if (row == null) return;
        // The material is handed over before the panel is closed.
        OnTomar?.Invoke(row);
        OnCerrar?.Invoke();
    }

    private void Cerrar()
    {
        OnCerrar?.Invoke();
    }
}
