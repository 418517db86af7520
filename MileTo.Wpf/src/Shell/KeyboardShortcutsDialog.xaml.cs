/*
 * Shows a modal, searchable list of keyboard shortcuts grouped by area. The constructor builds
 * every group once into allGroups and then fills the bound FilteredGroups collection with all of
 * them. Each change in the search box rebuilds FilteredGroups from allGroups, which is never
 * modified after loading. CreateEntry turns gesture strings into key tokens, and the
 * quantity-takeoff group reads user preferences so that it shows the gestures actually in effect.
 */
using MileTo.Wpf.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace MileTo.Wpf.Shell;

public partial class KeyboardShortcutsDialog : Window
{
    /// <summary>
    /// The collection the window binds to. It is cleared and refilled on every filter pass rather
    /// than replaced, so bindings see a Clear followed by one Add per visible group.
    /// </summary>
    public ObservableCollection<ShortcutGroupVm> FilteredGroups { get; } = new();

    /// <summary>
    /// The unfiltered groups built by LoadShortcuts. FilterShortcuts reads this list and never
    /// modifies it.
    /// </summary>
    private readonly List<ShortcutGroupVm> allGroups = [];

    public KeyboardShortcutsDialog()
    {
        InitializeComponent();
        // With the window as its own DataContext, bindings resolve against its FilteredGroups
        // property.
        DataContext = this;
        LoadShortcuts();
        // This must follow LoadShortcuts: the empty query copies every group from allGroups, which
        // would still be empty before loading.
        FilterShortcuts(string.Empty);
    }

    /// <summary>
    /// Opens the dialog modally over owner and blocks until it closes. When
    /// ShellWindow.CanShowModalDialog is false, it returns without creating a window, and the
    /// caller gets no sign that nothing was shown.
    /// </summary>
    public static void Show(Window owner)
    {
        if (!ShellWindow.CanShowModalDialog)
            return;

        var dialog = new KeyboardShortcutsDialog
        {
            Owner = owner
        };
        dialog.ShowDialog();
    }

    private void LoadShortcuts()
    {
        // Clearing first makes a repeated call replace the groups instead of appending duplicates.
        allGroups.Clear();

        allGroups.Add(new ShortcutGroupVm
        {
            Title = "GLOBALES Y EDICIÓN",
            Items =
            [
                CreateEntry("Ctrl+K", "Paleta de comandos inteligente (búsqueda universal)", "Global"),
                CreateEntry("Ctrl+J", "Lanzador Spotlight (salto directo a partidas)", "Global"),
                CreateEntry("Ctrl+S", "Guardar presupuesto activo", "Global"),
                CreateEntry("Ctrl+Shift+S", "Guardar como copia nueva del proyecto", "Global"),
                CreateEntry("Ctrl+Z", "Deshacer última acción", "Global"),
                CreateEntry("Ctrl+Y", "Rehacer acción deshecha", "Global"),
                CreateEntry("Ctrl+N", "Crear nuevo presupuesto eléctrico", "Global"),
                CreateEntry("Ctrl+O", "Abrir archivo de presupuesto (.qce)", "Global"),
                CreateEntry("F1", "Abrir este centro de atajos de teclado", "Global"),
                CreateEntry("F5", "Recargar y sincronizar datos de la vista", "Global"),
                CreateEntry("F8", "Abrir panel de revisión final de coherencia", "Global"),
            ]
        });

        allGroups.Add(new ShortcutGroupVm
        {
            Title = "NAVEGACIÓN ENTRE MÓDULOS",
            Items =
            [
                CreateEntry("Alt+Left", "Ir a la vista anterior (Historial de navegación)", "Navegación"),
                CreateEntry("Alt+Right", "Ir a la vista siguiente (Historial de navegación)", "Navegación"),
                CreateEntry("Alt+1", "Dashboard ejecutivo y KPIs de obra", "Navegación"),
                CreateEntry("Alt+2", "Itemizado general de partidas", "Navegación"),
                CreateEntry("Alt+3", "Cubicación técnica y metrajes", "Navegación"),
                CreateEntry("Alt+Shift+3", "Cubicación SC (Servicios Comunes)", "Navegación"),
                CreateEntry("Alt+4", "Análisis de Precios Unitarios (APU)", "Navegación"),
                CreateEntry("Alt+6", "Banco de precios y catálogo", "Navegación"),
                CreateEntry("Alt+9", "Revisión técnica y auditoría", "Navegación"),
                CreateEntry("Alt+O", "Oferta comercial, márgenes y cierre", "Navegación"),
            ]
        });

        allGroups.Add(new ShortcutGroupVm
        {
            Title = "ITEMIZADO Y ESTRUCTURA DE OBRA",
            Items =
            [
                CreateEntry("Ins", "Insertar nueva partida en el capítulo activo", "Itemizado"),
                CreateEntry("Alt+Up", "Mover partida o capítulo hacia arriba", "Itemizado"),
                CreateEntry("Alt+Down", "Mover partida o capítulo hacia abajo", "Itemizado"),
                CreateEntry("Delete", "Eliminar fila o partida seleccionada", "Itemizado"),
                CreateEntry("Ctrl+V", "Pegar partidas completas desde Excel", "Itemizado"),
                CreateEntry("Ctrl+Shift+C", "Abrir y cubicar directamente la partida seleccionada", "Itemizado"),
            ]
        });

        // If there is no current host, no preferences store, or Load returns null, a fresh
        // UserPreferences is used, and each entry shows whatever GetEffective yields for those
        // defaults.
        var prefs = WpfAppHost.Current?.UserPreferencesStore?.Load() ?? new UserPreferences();
        var cubicacionEntries = new List<ShortcutEntryVm>();
        // Adds one entry per catalogue definition, so this group follows the order of
        // CubicacionShortcutCatalog.All.
        foreach (var def in CubicacionShortcutCatalog.All)
        {
            var effective = KeyboardShortcutPreferences.GetEffective(def.Id, prefs);
            var displayText = effective;
            // When the effective gesture parses, its display form is used with " + " collapsed to
            // "+". A display string such as "Ctrl + Shift + H" therefore becomes "Ctrl+Shift+H",
            // which CreateEntry splits into keys. A value that does not parse is shown as stored.
            if (KeyboardShortcutGesture.TryParse(effective, out var gesture) && gesture is not null)
            {
                displayText = gesture.ToDisplayString().Replace(" + ", "+", StringComparison.Ordinal);
            }
            // A blank effective value falls back to the definition's DefaultGesture.
            if (string.IsNullOrWhiteSpace(displayText))
            {
                displayText = def.DefaultGesture;
            }
            cubicacionEntries.Add(CreateEntry(displayText, def.Label, "Cubicación"));
        }
        // Inyectar controles maestros de edición de celda
        cubicacionEntries.Insert(0, CreateEntry("F2", "Editar celda o fórmula directa in-situ", "Cubicacion"));
        // Inserting at fixed indexes 0 to 3 puts the four cell-editing keys ahead of the
        // preference-driven entries, in this exact order. These four are fixed text and do not
        // follow user preferences.
        cubicacionEntries.Insert(1, CreateEntry("Enter", "Confirmar edición y bajar a la siguiente celda", "Cubicacion"));
        cubicacionEntries.Insert(2, CreateEntry("Tab", "Confirmar y avanzar a la celda de la derecha", "Cubicacion"));
        cubicacionEntries.Insert(3, CreateEntry("Esc", "Cancelar edición o limpiar filtros de búsqueda", "Cubicacion"));

        allGroups.Add(new ShortcutGroupVm
        {
            Title = "CUBICACIÓN VIVA (REFLEJA PREFERENCIAS)",
            Items = cubicacionEntries
        });

        allGroups.Add(new ShortcutGroupVm
        {
            Title = "ANÁLISIS DE PRECIOS UNITARIOS (APU)",
            Items =
            [
                CreateEntry("Enter", "Editar coeficiente o rendimiento de insumo", "APU"),
                CreateEntry("Delete", "Quitar recurso o insumo de la partida", "APU"),
                CreateEntry("Ctrl+V", "Pegar recursos directos en la matriz", "APU"),
            ]
        });
    }

    /// <summary>
    /// Splits a gesture on '+' into key tokens, puts a separator token between consecutive keys,
    /// and renames some key names for display. Example: "Alt+Up" gives Alt, separator, ↑, and
    /// "Delete" gives a single Supr token. Empty pieces are dropped and each piece is trimmed, so
    /// "Ctrl + K" and "Ctrl+K" produce the same tokens. Because '+' is the separator, a plus key
    /// must be written "Plus", which maps to a non-separator "+" token.
    /// </summary>
    private static ShortcutEntryVm CreateEntry(string gesture, string description, string category)
    {
        var tokens = new List<ShortcutKeyToken>();
        var parts = gesture.Split(
            '+',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                tokens.Add(new ShortcutKeyToken { Text = "+", IsPlus = true });
            }

            // The match is exact and case-sensitive, so "up" or "DELETE" pass through unchanged.
            var text = parts[i] switch
            {
                "Up" => "↑",
                "Down" => "↓",
                "Left" => "←",
                "Right" => "→",
                "Plus" => "+",
                "Minus" => "-",
                "Delete" => "Supr",
                "Insert" => "Ins",
                "Escape" => "Esc",
                _ => parts[i]
            };
            tokens.Add(new ShortcutKeyToken { Text = text, IsPlus = false });
        }

        return new ShortcutEntryVm
        {
            Tokens = tokens,
            Description = description,
            Category = category
        };
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // A missing text box or null text counts as an empty query, which shows every group.
        var query = (sender as TextBox)?.Text?.Trim() ?? string.Empty;
        FilterShortcuts(query);
    }

    /// <summary>
    /// Rebuilds FilteredGroups from allGroups while keeping group order. An empty query adds the
    /// original group objects. Otherwise each group is represented by a new group holding only its
    /// matching entries, and groups with no match are left out.
    /// </summary>
    private void FilterShortcuts(string query)
    {
        FilteredGroups.Clear();

        if (string.IsNullOrWhiteSpace(query))
        {
            foreach (var group in allGroups)
            {
                FilteredGroups.Add(group);
            }
            return;
        }

        // Matching is a case-insensitive substring test against the description or against the key
        // text joined with "+", skipping separator tokens. Tokens hold display names, so the
        // "Alt+Up" entry has key text "Alt+↑": "alt" finds it but "up" does not. Likewise "supr"
        // finds the Delete entries, while "delete" matches only descriptions that contain that
        // word.
        var lower = query.ToLowerInvariant();
        foreach (var group in allGroups)
        {
            var filteredItems = group.Items.Where(it =>
                it.Description.ToLowerInvariant().Contains(lower) ||
                string.Join("+", it.Tokens.Where(t => !t.IsPlus).Select(t => t.Text)).ToLowerInvariant().Contains(lower)).ToList();

            if (filteredItems.Count > 0)
            {
                FilteredGroups.Add(new ShortcutGroupVm
                {
                    Title = group.Title,
                    Items = filteredItems
                });
            }
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>
/// One displayed piece of a shortcut. IsPlus marks the separator inserted between keys, which
/// FilterShortcuts skips when it builds the searchable key text.
/// </summary>
public sealed class ShortcutKeyToken
{
    public string Text { get; init; } = "";
    public bool IsPlus { get; init; }
}

/// <summary>
/// A single shortcut row. CreateEntry sets Category, but the filter does not consult it.
/// </summary>
public sealed class ShortcutEntryVm
{
    public IReadOnlyList<ShortcutKeyToken> Tokens { get; init; } = Array.Empty<ShortcutKeyToken>();
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
}

/// <summary>
/// A titled set of entries. Items can only be set at initialization, so filtering builds new groups
/// rather than editing existing ones.
/// </summary>
public sealed class ShortcutGroupVm
{
    public string Title { get; init; } = "";
    public IReadOnlyList<ShortcutEntryVm> Items { get; init; } = Array.Empty<ShortcutEntryVm>();
}
