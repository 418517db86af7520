/*
 * Drives a side drawer that lists the project's material catalog by category, lets the user filter
 * and pick entries, edit, add or delete them in the session configuration, and push a chosen entry
 * onto the currently selected circuit. RefreshData rebuilds a flat list of CatalogoDrawerItem
 * wrappers from BudgetProjectSession.CubicacionScConfig, and ApplyFilter copies the entries of the
 * selected category that match the search text into FilteredItems, which the view binds to. Edits
 * write both to the wrapped catalog object (RawItem) and to the drawer item. Where a catalog key
 * changes, they also rewrite matching circuits in every board of the owning CubicacionScViewModel.
 * Changes to catalog or circuits end with MarkDirty on that view model, and most also call
 * RefreshCatalogCollections so its other lists see the new values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class CubicacionScCatalogoDrawerCoordinator : ViewModelBase
{
    /// <summary>
    /// The order here fixes the cycle used by NextCategory and PreviousCategory. Each key must
    /// match the Category strings assigned in RefreshData and the cases in the switches below,
    /// since categories are compared as plain, case-sensitive strings.
    /// </summary>
    public static readonly string[] CategoryKeys = new[]
    {
        "Artefactos", "Alim", "Conductores", "Secciones", "TiposTuberia", "Diametros", "Sistemas", "Bandejas", "Cajas", "Flexibles"
    };

    private readonly CubicacionScViewModel _vm;
    private readonly BudgetProjectSession _session;
    private bool _isOpen;
    private string _searchText = "";
    /// <summary>
    /// Starts on the first key, so the drawer opens on artefactos. The value must be one of
    /// CategoryKeys for the filter to return anything.
    /// </summary>
    private string _selectedCategory = "Artefactos";
    private string _newItemText = "";
    private string _newItemTag = "";
    private string _newItemAltura = "";
    /// <summary>
    /// Defaults offered in the bulk-height boxes, in metres. RefreshData overwrites them from the
    /// first catalog interruptor or enchufe that already has a positive height.
    /// </summary>
    private string _bulkAlturaInterruptorText = "1.30";
    private string _bulkAlturaEnchufeText = "2.20";
    /// <summary>
    /// Backing field for SelectedItem. Only that setter should assign it, because the setter also
    /// keeps the IsSelected flags on the drawer items in step.
    /// </summary>
    private CatalogoDrawerItem? _selectedItem;
    /// <summary>
    /// Every catalog entry across all categories, rebuilt by RefreshData. FilteredItems holds the
    /// subset for the current category and search and shares the same item instances.
    /// </summary>
    private readonly List<CatalogoDrawerItem> _allItems = new();

    /// <summary>
    /// ApplyFilter clears and refills this collection rather than replacing it, so bindings to the
    /// collection instance stay valid.
    /// </summary>
    public ObservableCollection<CatalogoDrawerItem> FilteredItems { get; } = new();

    /// <summary>
    /// Optional height text for a new artefacto, read only by AddItem. Blank or unparsable text
    /// lets AddItem guess a height from the name.
    /// </summary>
    public string NewItemAltura
    {
        get => _newItemAltura;
        set => SetProperty(ref _newItemAltura, value);
    }

    public string BulkAlturaInterruptorText
    {
        get => _bulkAlturaInterruptorText;
        set => SetProperty(ref _bulkAlturaInterruptorText, value);
    }

    public string BulkAlturaEnchufeText
    {
        get => _bulkAlturaEnchufeText;
        set => SetProperty(ref _bulkAlturaEnchufeText, value);
    }

    /// <summary>
    /// Wraps from the last key to the first: "Flexibles" at index 9 gives (9 + 1) % 10 = 0, which
    /// is "Artefactos". An unknown current value is treated as index 0, so it lands on "Alim".
    /// </summary>
    public void NextCategory()
    {
        var idx = Array.IndexOf(CategoryKeys, SelectedCategory);
        if (idx < 0) idx = 0;
        var next = (idx + 1) % CategoryKeys.Length;
        SelectedCategory = CategoryKeys[next];
    }

    /// <summary>
    /// Adding the array length before the modulo keeps the index non-negative: "Artefactos" at 0
    /// gives (0 - 1 + 10) % 10 = 9, which is "Flexibles".
    /// </summary>
    public void PreviousCategory()
    {
        var idx = Array.IndexOf(CategoryKeys, SelectedCategory);
        if (idx < 0) idx = 0;
        var prev = (idx - 1 + CategoryKeys.Length) % CategoryKeys.Length;
        SelectedCategory = CategoryKeys[prev];
    }

    /// <summary>
    /// Steps down the filtered list without wrapping, so at the last entry nothing changes. With no
    /// selection, or a selection no longer in FilteredItems, it jumps to the first entry.
    /// </summary>
    public void SelectNextItem()
    {
        if (FilteredItems.Count == 0) return;
        if (SelectedItem == null)
        {
            SelectedItem = FilteredItems[0];
            return;
        }

        var idx = FilteredItems.IndexOf(SelectedItem);
        if (idx < 0)
        {
            SelectedItem = FilteredItems[0];
            return;
        }

        if (idx < FilteredItems.Count - 1)
        {
            SelectedItem = FilteredItems[idx + 1];
        }
    }

    /// <summary>
    /// Steps up without wrapping. At the first entry, or when the selection is not in FilteredItems
    /// (IndexOf gives -1), the selection is left as it is.
    /// </summary>
    public void SelectPreviousItem()
    {
        if (FilteredItems.Count == 0) return;
        if (SelectedItem == null)
        {
            SelectedItem = FilteredItems[0];
            return;
        }

        var idx = FilteredItems.IndexOf(SelectedItem);
        if (idx > 0)
        {
            SelectedItem = FilteredItems[idx - 1];
        }
    }

    /// <summary>
    /// Applies only to Alim entries, whose RawItem is a SistemaSC. Other items and a cancelled
    /// prompt (null) return with no change, and text that parses under neither culture is dropped
    /// with no message.
    /// </summary>
    public void EditItemMerma(CatalogoDrawerItem? item)
    {
        if (item?.RawItem is not SistemaSC sist) return;

        // The prompt shows the current value in invariant form, so the first parse below reads it
        // back unchanged.
        var currentMerma = sist.MermaPct.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var val = MileTo.Wpf.Infrastructure.WpfDialogService.PromptText(
            "Editar Merma",
            $"Porcentaje de merma para {item.DisplayName} (%):",
            currentMerma);

        if (val == null) return;

        // Replacing '%' with a space and trimming again accepts input such as "7.5%" or "7.5 %".
        var cleaned = val.Trim().Replace('%', ' ').Trim();
        // Invariant culture is tried first with NumberStyles.Float, which allows no thousands
        // separator, so "1,5" fails there and falls through to the current culture. Under a
        // comma-decimal culture that gives 1.5.
        if (decimal.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dec) ||
            decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out dec))
        {
            // Clamped to the 0–100 range, so "150" is stored as 100 and "-3" as 0.
            if (dec < 0) dec = 0;
            if (dec > 100) dec = 100;

            sist.MermaPct = dec;
            // N0 rounds only the label. The stored value keeps its decimals, so 7.25 is saved but
            // shown without decimals.
            item.MermaText = $"Merma {dec:N0}%";

            // Existing circuits in every board take the new percentage when their Sistema matches
            // the system's Nombre, ignoring case. This carries the change to circuits already
            // created, not only to new ones.
            foreach (var row in _vm.Cuadros)
            {
                foreach (var circ in row.Source.Circuitos)
                {
                    if (string.Equals(circ.Sistema, sist.Nombre, StringComparison.OrdinalIgnoreCase))
                    {
                        circ.MermaPct = dec;
                    }
                }
            }

            _vm.MarkDirty();
            _vm.SetStatusMessage($"Merma de '{item.DisplayName}' actualizada a {dec:N0}%.");
        }
    }

    /// <summary>
    /// Applies only to artefacto entries. Cancel or unparsable input leaves everything as it was.
    /// </summary>
    public void EditItemAltura(CatalogoDrawerItem? item)
    {
        if (item?.RawItem is not ArtefactoCatalogoItem art) return;

        // A zero or negative height is shown as "0". The "0.##" format drops trailing zeros, so
        // 1.30 appears as "1.3".
        var currentAltura = art.AlturaBajada > 0
            ? art.AlturaBajada.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : "0";

        var val = MileTo.Wpf.Infrastructure.WpfDialogService.PromptText(
            "Editar Altura de Bajada",
            $"Metros de bajada / subida vertical para '{item.DisplayName}' (m):",
            currentAltura);

        if (val == null) return;

        // Removes every "m" regardless of case, so "2.2 m" and "2.2M" both become "2.2".
        var cleaned = val.Trim().Replace("m", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (decimal.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dec) ||
            decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out dec))
        {
            // Negative heights become 0; there is no upper limit.
            if (dec < 0) dec = 0;

            // Apply to global catalog
            art.AlturaBajada = dec;
            // The drawer item is patched directly, so the list does not need a rebuild and the
            // current filter and selection stay.
            item.AlturaBajada = dec;

            // Apply to existing artefactos in tableros
            foreach (var row in _vm.Cuadros)
            {
                foreach (var circ in row.Source.Circuitos)
                {
                    // Rows are matched by artefacto name, ignoring case, across all circuits of
                    // all boards.
                    foreach (var artRow in circ.Artefactos)
                    {
                        if (string.Equals(artRow.Nombre, art.Nombre, StringComparison.OrdinalIgnoreCase))
                        {
                            artRow.AlturaBajada = dec;
                        }
                    }
                }
            }

            // The circuit row view models rebuild their artefacto lists so that rows already on
            // screen show the new height.
            foreach (var circuitoRow in _vm.Circuitos)
            {
                circuitoRow.ReloadArtefactos();
            }

            _vm.MarkDirty();
            _vm.RefreshCatalogCollections();
            _vm.SetStatusMessage($"Altura de bajada para '{item.DisplayName}' actualizada a {dec:0.##} m.");
        }
    }

    /// <summary>
    /// An artefacto counts as an interruptor when its category is "Interruptor" or its name or tag
    /// starts with "INT", all ignoring case; a null tag is skipped. An item can satisfy both this
    /// and IsEnchufe, and then both bulk actions change it.
    /// </summary>
    public static bool IsInterruptor(ArtefactoCatalogoItem a)
    {
        return string.Equals(a.Categoria, "Interruptor", StringComparison.OrdinalIgnoreCase) ||
               a.Nombre.StartsWith("INT", StringComparison.OrdinalIgnoreCase) ||
               (a.Tag != null && a.Tag.StartsWith("INT", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same three tests as IsInterruptor, with "Enchufe" and the "ENCH" prefix.
    /// </summary>
    public static bool IsEnchufe(ArtefactoCatalogoItem a)
    {
        return string.Equals(a.Categoria, "Enchufe", StringComparison.OrdinalIgnoreCase) ||
               a.Nombre.StartsWith("ENCH", StringComparison.OrdinalIgnoreCase) ||
               (a.Tag != null && a.Tag.StartsWith("ENCH", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both bulk entry points share ApplyBulkAltura and differ only in the predicate and the text
    /// box they use.
    /// </summary>
    public void ApplyBulkAlturaInterruptores()
    {
        ApplyBulkAltura(true, BulkAlturaInterruptorText);
    }

    public void ApplyBulkAlturaEnchufes()
    {
        ApplyBulkAltura(false, BulkAlturaEnchufeText);
    }

    /// <summary>
    /// Sets one height on every catalog artefacto of a type and on every matching row in the
    /// circuits. For example, "1,2 m" for interruptores strips the m, fails the invariant parse,
    /// and under a comma-decimal culture yields 1.2 for all of them.
    /// </summary>
    private void ApplyBulkAltura(bool isInterruptor, string textValue)
    {
        // A null text becomes empty, which fails both parses and produces the validation message.
        var cleaned = textValue?.Trim().Replace("m", "", StringComparison.OrdinalIgnoreCase).Trim() ?? "";
        if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dec) &&
            !decimal.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out dec))
        {
            _vm.SetStatusMessage("Por favor ingrese una altura numérica válida en metros (ej. 1.5).");
            return;
        }

        if (dec < 0) dec = 0;

        // A failed parse reports a status message, but a missing configuration returns without
        // one.
        var session = _session.CubicacionScConfig;
        if (session == null) return;

        var targetArtefactos = session.Artefactos
            .Where(a => isInterruptor ? IsInterruptor(a) : IsEnchufe(a))
            .ToList();

        // Nothing is marked dirty when no artefacto of the requested type exists.
        if (targetArtefactos.Count == 0)
        {
            _vm.SetStatusMessage($"No se encontraron {(isInterruptor ? "interruptores" : "enchufes")} en el catálogo.");
            return;
        }

        // 1. Apply to catalog in SESSION
        var targetNames = new HashSet<string>(targetArtefactos.Select(a => a.Nombre), StringComparer.OrdinalIgnoreCase);

        // The names are collected once, with a case-insensitive comparer, so drawer items and
        // circuit rows can be matched against the same set.
        foreach (var a in targetArtefactos)
        {
            a.AlturaBajada = dec;
        }

        // 2. Apply to catalog items in drawer dropdown
        foreach (var drawerItem in _allItems)
        {
            // Drawer items are patched in place and RefreshData is not run, so the current filter
            // and selection are kept.
            if (drawerItem.RawItem is ArtefactoCatalogoItem a && targetNames.Contains(a.Nombre))
            {
                drawerItem.AlturaBajada = dec;
            }
        }

        // 3. Apply to active artefactos rows in panels
        foreach (var row in _vm.Cuadros)
        {
            // Every artefacto row whose name is in the set gets the height, in all boards and not
            // only the selected one.
            foreach (var circ in row.Source.Circuitos)
            {
                foreach (var artRow in circ.Artefactos)
                {
                    if (targetNames.Contains(artRow.Nombre))
                    {
                        artRow.AlturaBajada = dec;
                    }
                }
            }
        }

        // As in EditItemAltura, circuit rows reload their artefacto lists to show the new heights.
        foreach (var circuitoRow in _vm.Circuitos)
        {
            circuitoRow.ReloadArtefactos();
        }

        _vm.MarkDirty();
        _vm.RefreshCatalogCollections();

        var typeLabel = isInterruptor ? "interruptores" : "enchufes";
        _vm.SetStatusMessage($"Altura de bajada actualizada a {dec:0.##} m para todos los {typeLabel} ({targetArtefactos.Count} artefactos).");
    }

    /// <summary>
    /// Renames an entry's short code. The result is trimmed and upper-cased, and blank input is
    /// ignored, so this path cannot clear a tag, whereas CommitEditTag can.
    /// </summary>
    public void EditItemTag(CatalogoDrawerItem? item)
    {
        if (item == null) return;
        var val = MileTo.Wpf.Infrastructure.WpfDialogService.PromptText(
            "Editar Tag",
            $"Tag abreviado para '{item.DisplayName}':",
            item.Tag);

        if (val == null) return;
        var cleaned = val.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(cleaned)) return;

        // For an Alim system the tag is its Nombre, which circuits store in Sistema. The old value
        // is captured first so matching circuits can be rewritten and keep their link, and Code
        // and Tag on the drawer item follow.
        if (item.RawItem is SistemaSC sist)
        {
            var oldName = sist.Nombre;
            sist.Nombre = cleaned;
            item.Code = cleaned;
            item.Tag = cleaned;

            foreach (var cuadroRow in _vm.Cuadros)
            {
                foreach (var circRow in cuadroRow.Source.Circuitos)
                {
                    if (string.Equals(circRow.Sistema, oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        circRow.Sistema = cleaned;
                    }
                }
            }
            _vm.MarkDirty();
            _vm.RefreshCatalogCollections();
            _vm.SetStatusMessage($"Tag de '{item.DisplayName}' actualizado a '{cleaned}'.");
        }
        else if (item.RawItem is SistemaCircuitoSC sistCirc)
        {
            // For a circuit system the tag is Codigo, which circuits store in Tipo, so matching
            // circuits are renamed the same way.
            var oldCode = sistCirc.Codigo;
            sistCirc.Codigo = cleaned;
            item.Code = cleaned;
            item.Tag = cleaned;

            foreach (var cuadroRow in _vm.Cuadros)
            {
                foreach (var circRow in cuadroRow.Source.Circuitos)
                {
                    if (string.Equals(circRow.Tipo, oldCode, StringComparison.OrdinalIgnoreCase))
                    {
                        circRow.Tipo = cleaned;
                    }
                }
            }
            _vm.MarkDirty();
            _vm.RefreshCatalogCollections();
            _vm.SetStatusMessage($"Tag de sistema actualizado a '{cleaned}'.");
        }
        else if (item.RawItem is ArtefactoCatalogoItem art)
        {
            // Circuits match artefactos by name, not tag, so only the catalog entry and the drawer
            // item change and the catalog collections are not refreshed.
            art.Tag = cleaned;
            item.Tag = cleaned;
            _vm.MarkDirty();
            _vm.SetStatusMessage($"Tag de '{art.Nombre}' actualizado a '{cleaned}'.");
        }
    }

    /// <summary>
    /// Changes the descriptive name, which is also trimmed and upper-cased, with blank input
    /// ignored. What the name means depends on the wrapped type, as the branches show.
    /// </summary>
    public void EditItemName(CatalogoDrawerItem? item)
    {
        if (item == null) return;
        var val = MileTo.Wpf.Infrastructure.WpfDialogService.PromptText(
            "Editar Nombre",
            $"Nombre descriptivo:",
            item.DisplayName);

        if (val == null) return;
        var cleaned = val.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(cleaned)) return;

        if (item.RawItem is SistemaSC sist)
        {
            // For an Alim system only Descripcion changes. Nombre, the key that circuits use, is
            // untouched, so no circuit needs rewriting.
            sist.Descripcion = cleaned;
            item.DisplayName = cleaned;
            _vm.MarkDirty();
            _vm.SetStatusMessage($"Nombre actualizado a '{cleaned}'.");
        }
        else if (item.RawItem is SistemaCircuitoSC sistCirc)
        {
            sistCirc.Nombre = cleaned;
            item.DisplayName = cleaned;
            _vm.MarkDirty();
            _vm.SetStatusMessage($"Sistema actualizado a '{cleaned}'.");
        }
        else if (item.RawItem is ArtefactoCatalogoItem art)
        {
            // For an artefacto the name is also its key (Code), which CountCircuitsUsing and the
            // bulk height updates match against. Circuit rows keep the names they already have.
            art.Nombre = cleaned;
            item.Code = cleaned;
            item.DisplayName = cleaned;
            _vm.MarkDirty();
            _vm.SetStatusMessage($"Artefacto actualizado a '{cleaned}'.");
        }
        else if (item.RawItem is string str)
        {
            // Plain-string categories keep their values in lists on the configuration. The first
            // case-insensitive match is replaced in place, so the entry keeps its position in the
            // list.
            var session = _session.CubicacionScConfig;
            if (session != null)
            {
                switch (item.Category)
                {
                    case "Conductores":
                        var cIdx = session.TiposConductor.FindIndex(c => string.Equals(c, str, StringComparison.OrdinalIgnoreCase));
                        if (cIdx >= 0) session.TiposConductor[cIdx] = cleaned;
                        break;
                    case "Secciones":
                        var sIdx = session.SeccionesConductor.FindIndex(s => string.Equals(s, str, StringComparison.OrdinalIgnoreCase));
                        if (sIdx >= 0) session.SeccionesConductor[sIdx] = cleaned;
                        break;
                    case "TiposTuberia":
                        var tIdx = session.TiposTuberia.FindIndex(t => string.Equals(t, str, StringComparison.OrdinalIgnoreCase));
                        if (tIdx >= 0) session.TiposTuberia[tIdx] = cleaned;
                        break;
                    case "Diametros":
                        var dIdx = session.DiametrosTuberia.FindIndex(d => string.Equals(d, str, StringComparison.OrdinalIgnoreCase));
                        if (dIdx >= 0) session.DiametrosTuberia[dIdx] = cleaned;
                        break;
                    case "Bandejas":
                        var bIdx = session.TiposBandeja.FindIndex(b => string.Equals(b, str, StringComparison.OrdinalIgnoreCase));
                        if (bIdx >= 0) session.TiposBandeja[bIdx] = cleaned;
                        break;
                    case "Cajas":
                        var cxIdx = session.TiposCaja.FindIndex(k => string.Equals(k, str, StringComparison.OrdinalIgnoreCase));
                        if (cxIdx >= 0) session.TiposCaja[cxIdx] = cleaned;
                        break;
                }
                // Code, DisplayName and RawItem all take the new text, so a later edit or delete
                // finds the value now stored in the list.
                item.Code = cleaned;
                item.DisplayName = cleaned;
                item.RawItem = cleaned; // Update raw string reference
                _vm.MarkDirty();
                _vm.RefreshCatalogCollections();
                _vm.SetStatusMessage($"Material actualizado a '{cleaned}'.");
            }
        }
    }

    /// <summary>
    /// ApplyItemToActiveCircuit repeats the null and edit-permission checks, so this only needs to
    /// guard against having no selection.
    /// </summary>
    public void ApplySelectedItem()
    {
        if (SelectedItem != null)
        {
            ApplyItemToActiveCircuit(SelectedItem);
        }
    }

    /// <summary>
    /// Opens inline tag editing for one item and closes it on every other item, so at most one
    /// editor is open at a time. Items whose CanEditTag is false are ignored.
    /// </summary>
    public void StartEditTag(CatalogoDrawerItem? item)
    {
        if (item == null || !item.CanEditTag) return;

        foreach (var i in _allItems)
        {
            if (i.IsEditingTag && i != item) i.IsEditingTag = false;
        }

        // The edit buffer starts from the current tag, so CancelEditTag can simply leave editing
        // and the tag stays unchanged.
        item.EditTagText = item.Tag;
        item.IsEditingTag = true;
    }

    /// <summary>
    /// Writes the edited text back as the tag. Unlike EditItemTag, an empty result is accepted and
    /// clears the tag. Only artefacto entries carry the change into the catalog and mark the
    /// project dirty; for other types only the drawer item's Tag changes.
    /// </summary>
    public void CommitEditTag(CatalogoDrawerItem? item)
    {
        if (item == null) return;
        var newTag = (item.EditTagText ?? "").Trim().ToUpperInvariant();
        item.Tag = newTag;
        item.IsEditingTag = false;

        if (item.RawItem is ArtefactoCatalogoItem catItem)
        {
            catItem.Tag = newTag;
            _vm.MarkDirty();
            _vm.SetStatusMessage(string.IsNullOrWhiteSpace(newTag)
                ? $"Tag eliminado de '{catItem.Nombre}'."
                : $"Tag de '{catItem.Nombre}' actualizado a '{newTag}'.");
        }
    }

    /// <summary>
    /// Leaves EditTagText as it was; the next StartEditTag overwrites it.
    /// </summary>
    public void CancelEditTag(CatalogoDrawerItem? item)
    {
        if (item == null) return;
        item.IsEditingTag = false;
    }

    /// <summary>
    /// _vm and _session are assigned before RefreshData runs, since it reads both. The NewItemText
    /// and NewItemTag setters cast AddItemCommand to RelayCommand, so that command must stay that
    /// type.
    /// </summary>
    public CubicacionScCatalogoDrawerCoordinator(CubicacionScViewModel vm, BudgetProjectSession session)
    {
        _vm = vm;
        _session = session;

        SelectCategoryCommand = new RelayCommand<string>(cat => { if (!string.IsNullOrWhiteSpace(cat)) SelectedCategory = cat; });
        // Apply requires an item and an editable selected circuit. NotifyActiveCircuitChanged
        // makes the command re-check this when the circuit selection changes.
        ApplyItemCommand = new RelayCommand<CatalogoDrawerItem?>(item => ApplyItemToActiveCircuit(item), item => item != null && HasActiveCircuit);
        // Delete and the two bulk actions depend on the view model's CanEdit.
        DeleteItemCommand = new RelayCommand<CatalogoDrawerItem?>(item => DeleteItem(item), item => item != null && _vm.CanEdit);
        // Add is enabled when either the name box or the tag box has text, because AddItem can
        // build the name from the tag.
        AddItemCommand = new RelayCommand(() => AddItem(), () => (!string.IsNullOrWhiteSpace(NewItemText) || !string.IsNullOrWhiteSpace(NewItemTag)) && _vm.CanEdit);
        ToggleDrawerCommand = new RelayCommand(() => Toggle());
        CloseDrawerCommand = new RelayCommand(() => IsOpen = false);
        ApplyBulkAlturaInterruptoresCommand = new RelayCommand(() => ApplyBulkAlturaInterruptores(), () => _vm.CanEdit);
        ApplyBulkAlturaEnchufesCommand = new RelayCommand(() => ApplyBulkAlturaEnchufes(), () => _vm.CanEdit);

        RefreshData();
    }

    /// <summary>
    /// Opening the drawer closes the artefactos drawer, so the two are never open together. It also
    /// rebuilds the item list so usage counts reflect the circuits as they are now. Closing does no
    /// refresh.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (SetProperty(ref _isOpen, value))
            {
                // IsCatalogoDrawerOpen is a second name for IsOpen and needs its own notification,
                // and the owning view model is told as well.
                OnPropertyChanged(nameof(IsCatalogoDrawerOpen));
                _vm.NotifyCatalogoDrawerOpenChanged();
                if (value)
                {
                    if (_vm.ArtefactosDrawer?.IsOpen == true)
                    {
                        _vm.ArtefactosDrawer.IsOpen = false;
                    }
                    RefreshData();
                }
            }
        }
    }

    public bool IsCatalogoDrawerOpen => IsOpen;

    public void Toggle() => IsOpen = !IsOpen;

    /// <summary>
    /// Every change of text re-runs the filter, which also resets the selection to the first match.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// The per-category flags, title and subtitle are computed from the current value, so each
    /// needs its own change notification. The filter runs last so that FilteredItems follows the
    /// new category.
    /// </summary>
    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                OnPropertyChanged(nameof(IsConductoresSelected));
                OnPropertyChanged(nameof(IsSeccionesSelected));
                OnPropertyChanged(nameof(IsTuberiasSelected));
                OnPropertyChanged(nameof(IsDiametrosSelected));
                OnPropertyChanged(nameof(IsAlimSelected));
                OnPropertyChanged(nameof(IsSistemasSelected));
                OnPropertyChanged(nameof(IsArtefactosSelected));
                OnPropertyChanged(nameof(IsBandejasSelected));
                OnPropertyChanged(nameof(IsCajasSelected));
                OnPropertyChanged(nameof(IsFlexiblesSelected));
                OnPropertyChanged(nameof(CategoryTitle));
                OnPropertyChanged(nameof(CategorySubtitle));
                ApplyFilter();
            }
        }
    }

    public bool IsConductoresSelected => SelectedCategory == "Conductores";
    public bool IsSeccionesSelected => SelectedCategory == "Secciones";
    public bool IsTuberiasSelected => SelectedCategory == "TiposTuberia";
    public bool IsDiametrosSelected => SelectedCategory == "Diametros";
    public bool IsAlimSelected => SelectedCategory == "Alim";
    public bool IsSistemasSelected => SelectedCategory == "Sistemas";
    public bool IsArtefactosSelected => SelectedCategory == "Artefactos";
    public bool IsBandejasSelected => SelectedCategory == "Bandejas";
    public bool IsCajasSelected => SelectedCategory == "Cajas";
    public bool IsFlexiblesSelected => SelectedCategory == "Flexibles";

    /// <summary>
    /// An unknown key shows the key itself as the title and an empty subtitle.
    /// </summary>
    public string CategoryTitle => SelectedCategory switch
    {
        "Conductores" => "Conductores y Cables",
        "Secciones" => "Secciones de Conductor",
        "TiposTuberia" => "Tuberías y Canalizaciones",
        "Diametros" => "Diámetros de Tubería",
        "Alim" => "Alimentación (ALIM)",
        "Sistemas" => "Sistemas de Circuitos (SIST)",
        "Artefactos" => "Artefactos y Accesorios",
        "Bandejas" => "Tipos de Bandeja",
        "Cajas" => "Cajas de Derivación",
        "Flexibles" => "Terminales Flexibles",
        _ => SelectedCategory
    };

    public string CategorySubtitle => SelectedCategory switch
    {
        "Conductores" => "Cables disponibles para bandejas y tuberías en este proyecto",
        "Secciones" => "Calibres y secciones normalizadas en mm²",
        "TiposTuberia" => "Ductos para tramo PVC y tuberías conduit",
        "Diametros" => "Diámetros exteriores normalizados para canalizaciones",
        "Alim" => "Alimentación (M=Monofásico, T=Trifásico, EM=Emergencia)",
        "Sistemas" => "Códigos de función (A=Alumbrado, F=Fuerza, C=Clima, etc.)",
        "Artefactos" => "Equipos, luminarias y placas para distribución por zona",
        "Bandejas" => "Bandejas portaconductor para tramo de distribución",
        "Cajas" => "Cajas de paso, registro y derivación de circuito",
        "Flexibles" => "Terminales flexibles por diámetro de salida",
        _ => ""
    };

    /// <summary>
    /// The old item's IsSelected is cleared before the new one is flagged, so through this setter
    /// at most one item is flagged. Setting the same item again does nothing and raises no
    /// notification.
    /// </summary>
    public CatalogoDrawerItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem != value)
            {
                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = false;
                }

                _selectedItem = value;

                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = true;
                }

                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Each change makes AddItemCommand re-evaluate, since its enablement depends on this text and
    /// on NewItemTag.
    /// </summary>
    public string NewItemText
    {
        get => _newItemText;
        set
        {
            if (SetProperty(ref _newItemText, value))
            {
                ((RelayCommand)AddItemCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string NewItemTag
    {
        get => _newItemTag;
        set
        {
            if (SetProperty(ref _newItemTag, value))
            {
                ((RelayCommand)AddItemCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Counts are computed on each read from the full list and ignore the search text. RefreshData
    /// raises their notifications after rebuilding.
    /// </summary>
    public int CountConductores => _allItems.Count(i => i.Category == "Conductores");
    public int CountSecciones => _allItems.Count(i => i.Category == "Secciones");
    public int CountTuberias => _allItems.Count(i => i.Category == "TiposTuberia");
    public int CountDiametros => _allItems.Count(i => i.Category == "Diametros");
    public int CountAlim => _allItems.Count(i => i.Category == "Alim");
    public int CountSistemas => _allItems.Count(i => i.Category == "Sistemas");
    public int CountArtefactos => _allItems.Count(i => i.Category == "Artefactos");
    public int CountBandejas => _allItems.Count(i => i.Category == "Bandejas");
    public int CountCajas => _allItems.Count(i => i.Category == "Cajas");
    public int CountFlexibles => _allItems.Count(i => i.Category == "Flexibles");

    /// <summary>
    /// These derived circuit properties raise no notifications of their own, so the owner must call
    /// NotifyActiveCircuitChanged when the view model's selected circuit changes.
    /// </summary>
    public CircuitoScRowVm? ActiveCircuit => _vm.SelectedCircuito;

    /// <summary>
    /// Requires the circuit itself to be editable, not just present.
    /// </summary>
    public bool HasActiveCircuit => ActiveCircuit != null && ActiveCircuit.CanEdit;

    /// <summary>
    /// For example, circuit 3 on a board with a null name gives "Cto #3 • Tablero".
    /// </summary>
    public string ActiveCircuitTitle => ActiveCircuit != null
        ? $"Cto #{ActiveCircuit.Numero} • {_vm.SelectedCuadro?.Nombre ?? "Tablero"}"
        : "Sin circuito seleccionado";

    public ICommand SelectCategoryCommand { get; }
    public ICommand ApplyItemCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand AddItemCommand { get; }
    public ICommand ToggleDrawerCommand { get; }
    public ICommand CloseDrawerCommand { get; }
    public ICommand ApplyBulkAlturaInterruptoresCommand { get; }
    public ICommand ApplyBulkAlturaEnchufesCommand { get; }

    /// <summary>
    /// The cast assumes ApplyItemCommand is the RelayCommand&lt;CatalogoDrawerItem?&gt; built in
    /// the constructor.
    /// </summary>
    public void NotifyActiveCircuitChanged()
    {
        OnPropertyChanged(nameof(ActiveCircuit));
        OnPropertyChanged(nameof(HasActiveCircuit));
        OnPropertyChanged(nameof(ActiveCircuitTitle));
        ((RelayCommand<CatalogoDrawerItem?>)ApplyItemCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the whole list from the session configuration in a fixed category order and then
    /// re-filters. When no configuration is loaded it returns before clearing, so the previous list
    /// stays. Each item's UsedCount scans all circuits, so a rebuild costs roughly items times
    /// circuits.
    /// </summary>
    public void RefreshData()
    {
        var session = _session.CubicacionScConfig;
        if (session == null) return;

        _allItems.Clear();

        // 1. Conductores
        foreach (var c in session.TiposConductor)
        {
            // For plain-string categories, Code and Name are both the value. RawItem holds the
            // same string so that EditItemName can find it in the list again.
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Conductores",
                Code = c,
                Name = c,
                Detail = "Conductor eléctrico",
                Tag = "",
                BadgeColor = "#2563EB",
                UsedCount = CountCircuitsUsing("Conductores", c),
                RawItem = c
            });
        }

        // 2. Secciones
        foreach (var s in session.SeccionesConductor)
        {
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Secciones",
                Code = s,
                Name = s,
                Detail = "Sección transversal",
                Tag = "",
                BadgeColor = "#0284C7",
                UsedCount = CountCircuitsUsing("Secciones", s),
                RawItem = s
            });
        }

        // 3. Tipos de Tubería
        foreach (var t in session.TiposTuberia)
        {
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "TiposTuberia",
                Code = t,
                Name = t,
                Detail = "Canalización / Tubo",
                Tag = "",
                BadgeColor = "#059669",
                UsedCount = CountCircuitsUsing("TiposTuberia", t),
                RawItem = t
            });
        }

        // 4. Diámetros
        foreach (var d in session.DiametrosTuberia)
        {
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Diametros",
                Code = d,
                Name = d,
                Detail = "Diámetro nominal",
                Tag = "",
                BadgeColor = "#0D9488",
                UsedCount = CountCircuitsUsing("Diametros", d),
                RawItem = d
            });
        }

        // 5. Alimentación (Flujo M/T/EM & Merma)
        foreach (var sist in session.Sistemas)
        {
            // Nombre is normalized to upper case only to choose the display text and the flow tag.
            // Code below keeps the original Nombre, because circuits match against it.
            var rawName = (sist.Nombre ?? "").Trim().ToUpperInvariant();
            string displayFull;
            // A description takes precedence. Otherwise the known single-phase, three-phase and
            // emergency spellings, with or without accent or as a short code, map to one canonical
            // label, and anything else shows the normalized name.
            if (!string.IsNullOrWhiteSpace(sist.Descripcion))
            {
                displayFull = sist.Descripcion.ToUpperInvariant();
            }
            else
            {
                switch (rawName)
                {
                    case "MONOFASICO":
                    case "MONOFÁSICO":
                    case "M":
                        displayFull = "MONOFASICO";
                        break;
                    case "TRIFASICO":
                    case "TRIFÁSICO":
                    case "T":
                        displayFull = "TRIFASICO";
                        break;
                    case "EMERGENCIA":
                    case "EM":
                        displayFull = "EMERGENCIA";
                        break;
                    default:
                        displayFull = rawName;
                        break;
                }
            }

            // Unknown names of up to four characters are kept whole as the tag, and longer ones
            // are cut to their first three: "FZA" stays "FZA" while "BOMBAS" becomes "BOM".
            var flow = rawName switch
            {
                "MONOFASICO" or "MONOFÁSICO" or "M" => "M",
                "TRIFASICO" or "TRIFÁSICO" or "T" => "T",
                "EMERGENCIA" or "EM" => "EM",
                _ => (rawName.Length <= 4 ? rawName : rawName.Substring(0, 3))
            };

            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Alim",
                Code = sist.Nombre ?? "",
                DisplayName = displayFull,
                Subtitle = $"{sist.NumConductores:N0} conductores",
                MermaText = $"Merma {sist.MermaPct:N0}%",
                Tag = flow,
                NumberValue = sist.NumConductores,
                UsedCount = CountCircuitsUsing("Alim", sist.Nombre ?? ""),
                RawItem = sist
            });
        }

        // 6. Sistemas (SistemaCircuitoSC)
        var sistemasCircuito = session.SistemasCircuito != null && session.SistemasCircuito.Count > 0
            ? session.SistemasCircuito
            : CubicacionScConfig.Default().SistemasCircuito;

        // These entries come from CubicacionScConfig.Default() when the session's own list is null
        // or empty. A blank Nombre shows the Codigo instead.
        foreach (var sc in sistemasCircuito)
        {
            var display = string.IsNullOrWhiteSpace(sc.Nombre) ? sc.Codigo : sc.Nombre.ToUpperInvariant();
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Sistemas",
                Code = sc.Codigo,
                DisplayName = display,
                Subtitle = $"Sistema {sc.Codigo}",
                Tag = sc.Codigo,
                UsedCount = CountCircuitsUsing("Sistemas", sc.Codigo),
                RawItem = sc
            });
        }

        // 7. Artefactos
        foreach (var a in session.Artefactos)
        {
            // A blank tag is stored as empty so the filter's tag check skips it.
            var tagValue = !string.IsNullOrWhiteSpace(a.Tag) ? a.Tag : "";

            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Artefactos",
                Code = a.Nombre,
                DisplayName = a.Nombre,
                Subtitle = a.Categoria ?? "Artefacto",
                Tag = tagValue,
                AlturaBajada = a.AlturaBajada,
                UsedCount = CountCircuitsUsing("Artefactos", a.Nombre),
                RawItem = a
            });
        }

        // Sync bulk altura input defaults
        var defaultInt = session.Artefactos.FirstOrDefault(a => IsInterruptor(a) && a.AlturaBajada > 0);
        // Only the first interruptor with a positive height sets the bulk default. If none has
        // one, the text keeps its previous value; the enchufe default below works the same way.
        if (defaultInt != null)
        {
            _bulkAlturaInterruptorText = defaultInt.AlturaBajada.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(BulkAlturaInterruptorText));
        }

        var defaultEnch = session.Artefactos.FirstOrDefault(a => IsEnchufe(a) && a.AlturaBajada > 0);
        if (defaultEnch != null)
        {
            _bulkAlturaEnchufeText = defaultEnch.AlturaBajada.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(BulkAlturaEnchufeText));
        }

        // 8. Bandejas
        foreach (var b in session.TiposBandeja)
        {
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Bandejas",
                Code = b,
                Name = b,
                Detail = "Bandeja portaconductor",
                Tag = "",
                BadgeColor = "#EC4899",
                UsedCount = CountCircuitsUsing("Bandejas", b),
                RawItem = b
            });
        }

        // 9. Cajas
        foreach (var k in session.TiposCaja)
        {
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Cajas",
                Code = k,
                Name = k,
                Detail = "Caja de paso / registro",
                Tag = "",
                BadgeColor = "#6366F1",
                UsedCount = CountCircuitsUsing("Cajas", k),
                RawItem = k
            });
        }

        // 10. Flexibles
        foreach (var f in session.Flexibles)
        {
            // Flexibles are keyed by diameter: Code is Diametro, Name is the flexible type and
            // Detail shows the metres per box with one decimal.
            _allItems.Add(new CatalogoDrawerItem
            {
                Category = "Flexibles",
                Code = f.Diametro,
                Name = f.TipoFlexible,
                Detail = $"{f.MetrosPorCaja:N1} m/caja",
                Tag = "",
                BadgeColor = "#8B5CF6",
                UsedCount = CountCircuitsUsing("Flexibles", f.Diametro),
                RawItem = f
            });
        }

        // The counts are computed properties, so rebuilding the list alone does not refresh them
        // in the view.
        OnPropertyChanged(nameof(CountConductores));
        OnPropertyChanged(nameof(CountSecciones));
        OnPropertyChanged(nameof(CountTuberias));
        OnPropertyChanged(nameof(CountDiametros));
        OnPropertyChanged(nameof(CountAlim));
        OnPropertyChanged(nameof(CountSistemas));
        OnPropertyChanged(nameof(CountArtefactos));
        OnPropertyChanged(nameof(CountBandejas));
        OnPropertyChanged(nameof(CountCajas));
        OnPropertyChanged(nameof(CountFlexibles));

        // Filtering last refills FilteredItems and resets the selection, because the previously
        // selected object is no longer in the rebuilt list.
        ApplyFilter();
    }

    /// <summary>
    /// Keeps items whose Category equals the selected key exactly. For non-blank search text it
    /// then keeps those where Code, DisplayName, Subtitle, Name, Detail or a non-blank Tag contains
    /// the text, ignoring case, so "pvc" matches a tubería named "PVC 20". The first match becomes
    /// selected, or null when there is none.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredItems.Clear();

        var search = (_searchText ?? "").Trim();
        var items = _allItems.Where(i => i.Category == _selectedCategory);

        if (search.Length > 0)
        {
            items = items.Where(i =>
                i.Code.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.Subtitle.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.Detail.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(i.Tag) && i.Tag.Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        foreach (var item in items)
        {
            FilteredItems.Add(item);
        }

        SelectedItem = FilteredItems.FirstOrDefault();
    }

    /// <summary>
    /// Counts circuits, not occurrences, across every board. A circuit using the value for both
    /// distribution and derivation counts once, as does a circuit with several rows of one
    /// artefacto. Blank values count 0.
    /// </summary>
    private int CountCircuitsUsing(string category, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;

        var count = 0;
        foreach (var cuadroRow in _vm.Cuadros)
        {
            foreach (var circ in cuadroRow.Source.Circuitos)
            {
                // Cajas has no case here, so caja items always report 0 uses.
                switch (category)
                {
                    case "Conductores":
                        if (string.Equals(circ.ConductorDistribucion, value, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(circ.ConductorDerivacion, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "Secciones":
                        if (string.Equals(circ.SeccionDistribucion, value, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(circ.SeccionDerivacion, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "TiposTuberia":
                        if (string.Equals(circ.TipoTuberia, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "Diametros":
                        if (string.Equals(circ.SeccionTuberia, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "Alim":
                        if (string.Equals(circ.Sistema, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "Sistemas":
                        if (string.Equals(circ.Tipo, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    case "Artefactos":
                        if (circ.Artefactos.Any(a => string.Equals(a.Nombre, value, StringComparison.OrdinalIgnoreCase)))
                            count++;
                        break;
                    case "Bandejas":
                        if (string.Equals(circ.TipoBandeja, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                    // Diametros and Flexibles both match SeccionTuberia, so a diameter used by a
                    // circuit raises the count in both categories.
                    case "Flexibles":
                        if (string.Equals(circ.SeccionTuberia, value, StringComparison.OrdinalIgnoreCase))
                            count++;
                        break;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Writes the item's Code into the field of the selected circuit that its category maps to.
    /// Nothing happens without an item or an editable circuit.
    /// </summary>
    public void ApplyItemToActiveCircuit(CatalogoDrawerItem? item)
    {
        if (item == null || ActiveCircuit == null || !ActiveCircuit.CanEdit)
        {
            return;
        }

        var circuito = ActiveCircuit;

        switch (item.Category)
        {
            // Conductor and section choices set distribution and derivation together.
            case "Conductores":
                circuito.ConductorDistribucion = item.Code;
                circuito.ConductorDerivacion = item.Code;
                _vm.SetStatusMessage($"Conductor '{item.Code}' aplicado al Cto #{circuito.Numero}.");
                break;
            case "Secciones":
                circuito.SeccionDistribucion = item.Code;
                circuito.SeccionDerivacion = item.Code;
                _vm.SetStatusMessage($"Sección '{item.Code}' aplicada al Cto #{circuito.Numero}.");
                break;
            case "TiposTuberia":
                circuito.TipoTuberia = item.Code;
                _vm.SetStatusMessage($"Tubería '{item.Code}' aplicada al Cto #{circuito.Numero}.");
                break;
            case "Diametros":
                circuito.SeccionTuberia = item.Code;
                _vm.SetStatusMessage($"Diámetro '{item.Code}' aplicado al Cto #{circuito.Numero}.");
                break;
            // An Alim item writes its Code, which is the system Nombre, into the circuit's Fase.
            case "Alim":
                circuito.Fase = item.Code;
                _vm.SetStatusMessage($"Alimentación '{item.Code}' aplicada al Cto #{circuito.Numero}.");
                break;
            case "Sistemas":
                circuito.Tipo = item.Code;
                _vm.SetStatusMessage($"Sistema '{item.Code}' aplicado al Cto #{circuito.Numero}.");
                break;
            case "Artefactos":
                // Adds one unit of the artefacto with the catalog height. The category passed is
                // the item's Detail, or "General" when it is blank.
                circuito.AddArtefacto(item.Code, string.IsNullOrWhiteSpace(item.Detail) ? "General" : item.Detail, 1m, item.AlturaBajada);
                _vm.SetStatusMessage($"Artefacto '{item.Code}' agregado al Cto #{circuito.Numero}.");
                break;
            // Bandejas and Cajas change no circuit field and only report the choice, though the
            // project is still marked dirty below.
            case "Bandejas":
                _vm.SetStatusMessage($"Bandeja '{item.Code}' seleccionada.");
                break;
            case "Cajas":
                _vm.SetStatusMessage($"Tipo de caja '{item.Code}' seleccionada.");
                break;
            case "Flexibles":
                circuito.SeccionTuberia = item.Code;
                _vm.SetStatusMessage($"Flexible '{item.Code}' aplicado al Cto #{circuito.Numero}.");
                break;
        }

        _vm.MarkDirty();
    }

    /// <summary>
    /// Adds an entry to the configuration list of the selected category, then rebuilds the list and
    /// selects the new entry. Both inputs are trimmed, the tag is upper-cased, and the name falls
    /// back to the tag when only a tag was typed.
    /// </summary>
    private void AddItem()
    {
        var text = (NewItemText ?? "").Trim();
        var tag = (NewItemTag ?? "").Trim().ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(tag)) return;

        if (string.IsNullOrWhiteSpace(text)) text = tag;

        var session = _session.CubicacionScConfig;
        if (session == null) return;

        switch (SelectedCategory)
        {
            case "Artefactos":
                decimal alturaBajada = 0m;
                var alturaParsed = false;
                // Only a lowercase "m" is removed here, whereas the edit paths ignore case.
                if (!string.IsNullOrWhiteSpace(NewItemAltura))
                {
                    var hClean = NewItemAltura.Trim().Replace("m", "");
                    if (decimal.TryParse(hClean, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hp) ||
                        decimal.TryParse(hClean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out hp))
                    {
                        alturaBajada = hp >= 0 ? hp : 0m;
                        alturaParsed = true;
                    }
                }

                // Without a usable height, the name decides. A name containing "ENCH" gets 2.20 m;
                // otherwise a name containing "INT", "9/12" or "9/24" gets 1.30 m; anything else
                // gets 0. ENCH is tested first, so a name with both gets 2.20.
                if (!alturaParsed)
                {
                    if (text.Contains("ENCH", StringComparison.OrdinalIgnoreCase))
                    {
                        alturaBajada = 2.20m;
                    }
                    else if (text.Contains("INT", StringComparison.OrdinalIgnoreCase) ||
                             text.Contains("9/12", StringComparison.OrdinalIgnoreCase) ||
                             text.Contains("9/24", StringComparison.OrdinalIgnoreCase))
                    {
                        alturaBajada = 1.30m;
                    }
                }

                // With no tag typed, a prefix before the first ':' or '-' becomes the tag: "EL1:
                // Luminaria LED" gives tag "EL1" and name "Luminaria LED". Prefixes over six
                // characters are not split off, and names of at most four characters are reused
                // whole as the tag. The height guess above already ran on the full text.
                if (string.IsNullOrWhiteSpace(tag))
                {
                    var parts = text.Split(new[] { ':', '-' }, 2, StringSplitOptions.TrimEntries);
                    if (parts.Length == 2 && parts[0].Length <= 6)
                    {
                        tag = parts[0].ToUpperInvariant();
                        text = parts[1];
                    }
                    else if (text.Length <= 4)
                    {
                        tag = text.ToUpperInvariant();
                    }
                }

                // A name already in the catalog, ignoring case, is not added again. The rest of
                // the method still runs and reports the entry as added.
                if (!session.Artefactos.Any(a => string.Equals(a.Nombre, text, StringComparison.OrdinalIgnoreCase)))
                {
                    session.Artefactos.Add(new ArtefactoCatalogoItem { Tag = tag, Nombre = text, Categoria = "General", AlturaBajada = alturaBajada });
                }
                break;

            case "Alim":
                // The system key is the tag when one is given, otherwise the name. New systems
                // start with three conductors and 5% merma.
                var alimCode = !string.IsNullOrWhiteSpace(tag) ? tag : text;
                if (!session.Sistemas.Any(s => string.Equals(s.Nombre, alimCode, StringComparison.OrdinalIgnoreCase)))
                {
                    session.Sistemas.Add(new SistemaSC { Nombre = alimCode, Descripcion = text.ToUpperInvariant(), NumConductores = 3, MermaPct = 5 });
                }
                break;

            case "Conductores":
                if (!session.TiposConductor.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.TiposConductor.Add(text);
                }
                break;

            case "Secciones":
                if (!session.SeccionesConductor.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.SeccionesConductor.Add(text);
                }
                break;

            case "TiposTuberia":
                if (!session.TiposTuberia.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.TiposTuberia.Add(text);
                }
                break;

            case "Diametros":
                if (!session.DiametrosTuberia.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.DiametrosTuberia.Add(text);
                }
                break;

            case "Sistemas":
                // Circuit-system codes are upper-cased, so "f" typed alone becomes "F".
                var sistCode = (!string.IsNullOrWhiteSpace(tag) ? tag : text).ToUpperInvariant();
                if (!session.SistemasCircuito.Any(s => string.Equals(s.Codigo, sistCode, StringComparison.OrdinalIgnoreCase)))
                {
                    session.SistemasCircuito.Add(new SistemaCircuitoSC { Codigo = sistCode, Nombre = text });
                }
                break;

            case "Bandejas":
                if (!session.TiposBandeja.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.TiposBandeja.Add(text);
                }
                break;

            case "Cajas":
                if (!session.TiposCaja.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    session.TiposCaja.Add(text);
                }
                break;

            case "Flexibles":
                if (!session.Flexibles.Any(f => string.Equals(f.Diametro, text, StringComparison.OrdinalIgnoreCase)))
                {
                    // A new flexible is keyed by the typed diameter and gets a generated type name
                    // and 0.5 metres per box.
                    session.Flexibles.Add(new FlexibleMapSC { Diametro = text, TipoFlexible = $"FLEXIBLE {text}", MetrosPorCaja = 0.5m });
                }
                break;
        }

        // Clearing the inputs goes through the setters, which makes AddItemCommand re-evaluate.
        // RefreshData then resets the selection, so the new entry is looked up afterwards.
        NewItemText = "";
        NewItemTag = "";
        _vm.RefreshCatalogCollections();
        _vm.MarkDirty();
        RefreshData();

        // The lookup compares the final name with Code within the filtered list. It finds nothing
        // when the search hides the entry, or when Code is a tag, as for Alim and Sistemas entries
        // added with one; the first match then stays selected.
        var added = FilteredItems.FirstOrDefault(i => string.Equals(i.Code, text, StringComparison.OrdinalIgnoreCase));
        if (added != null)
        {
            SelectedItem = added;
        }

        _vm.SetStatusMessage($"Material '{text}' agregado al catálogo de {CategoryTitle}.");
    }

    /// <summary>
    /// Removes every configuration entry whose key equals the item's Code, ignoring case, with no
    /// confirmation step here. Circuits that use the value keep it, and RefreshData rebuilds the
    /// list so the deleted item disappears.
    /// </summary>
    private void DeleteItem(CatalogoDrawerItem? item)
    {
        if (item == null) return;

        var session = _session.CubicacionScConfig;
        if (session == null) return;

        switch (item.Category)
        {
            case "Conductores":
                session.TiposConductor.RemoveAll(c => string.Equals(c, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Secciones":
                session.SeccionesConductor.RemoveAll(s => string.Equals(s, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "TiposTuberia":
                session.TiposTuberia.RemoveAll(t => string.Equals(t, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Diametros":
                session.DiametrosTuberia.RemoveAll(d => string.Equals(d, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Alim":
                // Alim entries are keyed by Nombre and circuit systems by Codigo, matching what
                // RefreshData stored as Code.
                session.Sistemas.RemoveAll(s => string.Equals(s.Nombre, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Sistemas":
                session.SistemasCircuito.RemoveAll(sc => string.Equals(sc.Codigo, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Artefactos":
                session.Artefactos.RemoveAll(a => string.Equals(a.Nombre, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Bandejas":
                session.TiposBandeja.RemoveAll(b => string.Equals(b, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Cajas":
                session.TiposCaja.RemoveAll(c => string.Equals(c, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
            case "Flexibles":
                session.Flexibles.RemoveAll(f => string.Equals(f.Diametro, item.Code, StringComparison.OrdinalIgnoreCase));
                break;
        }

        _vm.RefreshCatalogCollections();
        _vm.MarkDirty();
        RefreshData();
        _vm.SetStatusMessage($"Material '{item.Code}' eliminado del catálogo.");
    }
}
