/*
 * Rebuilds the operating-expense (GO) category list on the shared cost view model from project
 * data, keeps its totals, percentages, compose bar and viáticos labels in step, and writes the
 * list back into session data. RefreshGoSection is the main entry: it rebuilds the category view
 * models (from the template with saved default prices when the project has no rows), adds the
 * bus-transfer item, syncs category 3.5 from the EPP budget, recomputes totals and persists when
 * any of these produced something. Each category view model built here receives OnGoChanged, so an
 * edit reported through it recomputes totals and persists with a dirty mark. Editing operations
 * return early unless CanEdit is true. Default unit prices live in user preferences under both
 * "Codigo|Concepto" and bare concept keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

internal sealed class CostoGastosOperacionalesCoordinator
{
    /// <summary>
    /// Brush resource keys indexed by palette index modulo the array length, so index 7 resolves to
    /// the second entry.
    /// </summary>
    private static readonly string[] GoPalette =
    [
        "Brush.BrandStroke",
        "Brush.SuccessBright",
        "Brush.AmberRisk",
        "Brush.Violet",
        "Brush.Pink",
        "Brush.Slate",
    ];

    /// <summary>
    /// All state lives on this shared view model; the coordinator reads and writes its collections
    /// and labels and keeps no data of its own.
    /// </summary>
    private readonly CostoViewModel _vm;

    public CostoGastosOperacionalesCoordinator(CostoViewModel vm)
    {
        _vm = vm;
    }

    public void RefreshGoSection(ProjectFileData data, decimal valorUf)
    {
        // Expanded codes are captured before the clear so a rebuilt row with the same code,
        // compared case-insensitively, stays expanded; a row with a null code is looked up as the
        // empty string.
        var expandedCodigos = _vm.GastosOperacionales
            .Where(c => c.IsExpanded)
            .Select(c => c.Codigo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _vm.GastosOperacionales.Clear();
        // The result of EnsureComplete is one of the conditions for persisting at the end of this
        // method.
        var fromPlantilla = GastoOperacionalPlantilla.EnsureComplete(data);
        var rows = data.GastosOperacionales;
        // A null or empty list counts as a clean project: the table comes from the template
        // instead of the data, and saved default prices are applied to it.
        var isClean = rows is null or { Count: 0 };
        var tableRows = isClean
            ? GastoOperacionalPlantilla.CreateClean()
            : rows!;

        if (isClean)
            CostoGastosOperacionalesCoordinator.ApplyDefaultGoPrices(tableRows);

        foreach (var row in tableRows)
        {
            var preserveExpanded = expandedCodigos.Contains(row.Codigo ?? "");
            _vm.GastosOperacionales.Add(new GastoOpCategoriaVm(
                row,
                valorUf,
                OnGoChanged,
                preserveExpanded,
                () => _vm.CanEdit));
        }

        // These steps run after the category view models exist because both look categories up in
        // the collection, and totals are computed afterwards so they include what they add.
        var addedTraslado = EnsureTrasladoBusItem();
        var syncedEpp = SyncGoEppFromBudget(data, valorUf);
        UpdateGoTotals();
        _vm.ShowGoSection = true;
        // A reload of unchanged, non-template data does not mark the project dirty; only generated
        // or changed content does, and only when editing is allowed.
        if ((isClean || fromPlantilla || addedTraslado || syncedEpp) && _vm.CanEdit)
            PersistGo(markDirty: true);
    }

    /// <summary>EPP 3.5 de la hoja = presupuesto del panel.</summary>
    public bool SyncGoEppFromBudget(ProjectFileData data, decimal valorUf)
    {
        var budget = data.Epp;
        if (budget is null || !budget.HasContent)
            return false;

        var drivers = EppBudgetData.ReadMoDrivers(data);
        // The budget is re-driven only when its months or headcounts differ from the labor
        // drivers, and is then stored back on the data.
        if (budget.MesesObra != drivers.MesesObra || budget.DotacionDirecta != drivers.PromedioDirecto ||
            budget.DotacionIndirecta != drivers.DotacionIndirecta)
        {
            budget.ApplyMoDotacion(
                drivers.MesesObra,
                drivers.PromedioDirecto,
                drivers.DotacionIndirecta);
            data.Epp = budget;
        }

        EppBudgetData.PushToGoCategory(data, budget);

        // Matches code 3.5 or any concept containing "EPP", case-insensitive; the first match
        // wins.
        var cat = _vm.GastosOperacionales.FirstOrDefault(c =>
            string.Equals(c.Codigo, "3.5", StringComparison.OrdinalIgnoreCase)
            || c.Concepto.Contains("EPP", StringComparison.OrdinalIgnoreCase));

        // With no category view model, one is built from data row 3.5 and inserted before the
        // first code that compares ordinally greater than "3.5"; "3.6" qualifies but "3.10" does
        // not, since '1' sorts before '5'.
        if (cat is null)
        {
            var row = data.GastosOperacionales?
                .FirstOrDefault(c => string.Equals(c.Codigo, "3.5", StringComparison.OrdinalIgnoreCase));
            if (row is null)
                return false;
            cat = new GastoOpCategoriaVm(row, valorUf, OnGoChanged, false, () => _vm.CanEdit);
            var insertAt = _vm.GastosOperacionales.ToList().FindIndex(c =>
                string.Compare(c.Codigo, "3.5", StringComparison.OrdinalIgnoreCase) > 0);
            if (insertAt < 0)
                _vm.GastosOperacionales.Add(cat);
            else
                _vm.GastosOperacionales.Insert(insertAt, cat);
            return true;
        }

        var previousTotal = cat.MontoClp;
        var items = budget.ToGoCategoryItems();
        cat.ReplaceItems(items, null);
        // A change is reported when the total moves by more than half a peso or the item count
        // differs, so 1000.3 to 1000.6 alone counts as unchanged.
        return Math.Abs(cat.MontoClp - previousTotal) > 0.5m || cat.Items.Count != items.Count;
    }

    public bool EnsureTrasladoBusItem()
    {
        // Returns false when there is no movilización category or it already has a bus-transfer
        // item, so the item is added at most once; the caller handles persisting.
        var cat = _vm.GastosOperacionales.FirstOrDefault(c =>
            GastoOperacionalCategoryMaintenance.IsMovilizacionCategory(c.Codigo, c.Concepto));
        if (cat is null)
            return false;

        if (GastoOperacionalCategoryMaintenance.HasTrasladoBusItem(cat.Items.Select(i => i.Concepto)))
            return false;

        cat.AddItemSilent("Arriendo / traslado en bus", "viaje");
        return true;
    }

    /// <summary>
    /// Callback handed to category view models; it recomputes totals first so the persisted rows
    /// follow the latest edit.
    /// </summary>
    public void OnGoChanged()
    {
        UpdateGoTotals();
        PersistGo(markDirty: true);
    }

    public void UpdateGoTotals()
    {
        // Each share is a percentage of the grand total, e.g. 250 of 1000 gives 25; a zero total
        // sets every share to 0 instead of dividing by zero.
        var total = _vm.GastosOperacionales.Sum(r => r.MontoClp);
        foreach (var cat in _vm.GastosOperacionales)
            cat.Pct = total > 0 ? cat.MontoClp / total * 100m : 0m;

        _vm.TotalGoLabel = _vm.FormatMoneyPrimary(total);
        _vm.TotalGoUfLabel = _vm.FormatMoneyPair(total).Secondary;
        _vm.TotalGoUfSubLabel = _vm.FormatMoneyPair(total).Secondary;
        _vm.GoCategoriaCountLabel = $"{_vm.GastosOperacionales.Count} categorías";
        _vm.GoItemCountLabel = _vm.GastosOperacionales.Sum(c => c.Items.Count).ToString();
        _vm.GoComposeHint = total > 0 ? "por categoría" : "sin montos aún";
        _vm.GoFooterSubLabel = total > 0
            ? "Incluye todas las categorías"
            : "Listo para cargar números reales";

        // Uses the first category flagged as viáticos; a missing category or a zero amount shows
        // zero labels.
        var viaticosCat = _vm.GastosOperacionales.FirstOrDefault(c => c.IsViaticosCategory);
        var viaticosClp = viaticosCat?.MontoClp ?? 0m;
        if (viaticosClp > 0)
        {
            _vm.TotalViaticosLabel = _vm.FormatMoneyPrimary(viaticosClp);
            _vm.TotalViaticosSubLabel = _vm.FormatMoneyPair(viaticosClp).Secondary;
            _vm.ViaticosStatusHint = $"{viaticosCat?.Items.Count ?? 0} ítems en planilla GO 3.3";
        }
        else
        {
            _vm.TotalViaticosLabel = _vm.FormatMoneyPrimary(0m);
            _vm.TotalViaticosSubLabel = _vm.FormatMoneyPair(0m).Secondary;
            _vm.ViaticosStatusHint = "Sin viáticos asignados (0)";
        }

        // Runs last so the bar uses the Pct values just computed.
        RebuildComposeBar(total);
    }

    public void RebuildComposeBar(decimal totalGoClp)
    {
        _vm.GoComposeSegments.Clear();
        _vm.GoComposeLegend.Clear();

        // The projection builder decides segments and legend; colors come from the palette by
        // wrapped index.
        var projection = CostoGoComposeProjectionBuilder.Build(
            _vm.GastosOperacionales.Select(c => new CostoGoCategoryShare(c.Codigo, c.MontoClp, c.Pct)).ToList(),
            totalGoClp);

        foreach (var seg in projection.Segments)
        {
            _vm.GoComposeSegments.Add(new GoComposeSegmentVm
            {
                Fill = CostoUiBrushes.Parse(GoPalette[seg.PaletteIndex % GoPalette.Length], seg.FillOpacity),
                WidthUnits = seg.WidthUnits,
            });
        }

        foreach (var item in projection.Legend)
        {
            _vm.GoComposeLegend.Add(new GoComposeLegendVm
            {
                Fill = CostoUiBrushes.Parse(GoPalette[item.PaletteIndex % GoPalette.Length], 1d),
                Codigo = item.Codigo,
                PctLabel = item.PctLabel,
            });
        }
    }

    public void PersistGo(bool markDirty)
    {
        // Nothing is written while read-only or while the empty state is shown.
        if (!_vm.CanEdit || _vm.ShowEmptyState)
            return;

        _vm.Session.Data.GastosOperacionales = _vm.GastosOperacionales.Select(c => c.ToRow()).ToList();
        if (!markDirty)
            return;

        // The flag is true only for the duration of MarkDirty and is reset by finally even if that
        // call throws.
        _vm.SuppressGoRefresh = true;
        try
        {
            _vm.Session.MarkDirty(ProjectDirtyScope.GastosOperacionales);
        }
        finally
        {
            _vm.SuppressGoRefresh = false;
        }
    }

    public void ToggleGoCategoria(GastoOpCategoriaVm? cat) => cat?.ToggleExpanded();

    public void OpenViaticos(GastoOpCategoriaVm? cat)
    {
        if (!_vm.CanEdit || cat is null || !cat.IsViaticosCategory)
            return;

        var data = _vm.Session.Data;
        var drivers = EppBudgetData.ReadMoDrivers(data);
        // Direct headcount falls back from the drivers to the sum of non-negative direct
        // dotaciones, then to the view model total when the data list is null.
        var directasPersonas = drivers.PromedioDirecto > 0
            ? drivers.PromedioDirecto
            : data.MoDirecta?.Sum(r => Math.Max(0, r.Dotacion)) ?? _vm.TotalMoDirectaDotacion;
        // Indirect headcount uses the drivers, else the count of staffed indirect rows, and if
        // that is still zero, the sum of their dotaciones.
        var indirectasPersonas = drivers.DotacionIndirecta > 0
            ? drivers.DotacionIndirecta
            : data.MoIndirecta?.Count(r => r.Dotacion > 0)
            ?? _vm.MoIndirectaRows.Count(r => r.Dotacion > 0);
        if (indirectasPersonas <= 0)
            indirectasPersonas = data.MoIndirecta?.Sum(r => Math.Max(0, r.Dotacion))
                ?? _vm.MoIndirectaRows.Sum(r => r.Dotacion);

        // Months fall back to the longest monthly staffing list among direct rows, then indirect
        // rows, then 12; direct lists of 8 and 10 months give 10.
        var mesesObra = drivers.MesesObra > 0
            ? drivers.MesesObra
            : data.MoDirecta?.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        if (mesesObra <= 0)
            mesesObra = data.MoIndirecta?.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0;
        if (mesesObra <= 0)
            mesesObra = 12;

        var vm = new ViaticosProfesionalViewModel(
            _vm.CurrentValorUf,
            directasPersonas,
            indirectasPersonas,
            mesesObra,
            !_vm.ShowsUfFigures);

        // Re-reads live session data when the dialog asks to resync, with the same order but 0
        // instead of view model fallbacks and 12 as the month default.
        vm.SyncFromMoRequested = () =>
        {
            var bridge = _vm.Session.Data;
            var liveDrivers = EppBudgetData.ReadMoDrivers(bridge);
            var d = liveDrivers.PromedioDirecto > 0
                ? liveDrivers.PromedioDirecto
                : bridge.MoDirecta?.Sum(r => Math.Max(0, r.Dotacion)) ?? 0;
            var i = liveDrivers.DotacionIndirecta > 0
                ? liveDrivers.DotacionIndirecta
                : bridge.MoIndirecta?.Count(r => r.Dotacion > 0) ?? 0;
            if (i <= 0)
                i = bridge.MoIndirecta?.Sum(r => Math.Max(0, r.Dotacion)) ?? 0;
            var m = liveDrivers.MesesObra > 0
                ? liveDrivers.MesesObra
                : bridge.MoDirecta?.Select(r => r.DotacionMensual?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 12;
            if (m <= 0)
                m = 12;
            vm.ApplyMoSnapshot(d, i, m, _vm.CurrentValorUf);
        };

        var owner = System.Windows.Application.Current?.MainWindow;
        var dlg = new ViaticosProfesionalDialog(vm);
        if (owner is not null)
            dlg.Owner = owner;
        // Only an accepted dialog applies results; cancelling leaves the items as they were.
        if (dlg.ShowDialog() != true)
            return;

        // The first item mentioning "bus" or "Arriendo / traslado" is passed to ReplaceItems
        // together with the dialog results.
        var existingBusRow = cat.Items
            .FirstOrDefault(i =>
                i.Concepto.Contains("bus", StringComparison.OrdinalIgnoreCase)
                || i.Concepto.Contains("Arriendo / traslado", StringComparison.OrdinalIgnoreCase))
            ?.ToRow();

        cat.ReplaceItems(vm.ResultItems, existingBusRow);
    }

    public void AddGoItem(GastoOpCategoriaVm? cat)
    {
        if (!_vm.CanEdit || cat is null)
            return;
        cat.AddBlankItem();
    }

    public void RemoveGoItem(GastoOpItemVm? item)
    {
        if (!_vm.CanEdit || item is null)
            return;
        // The owning category is found by containment; if none holds the item, nothing happens.
        _vm.GastosOperacionales.FirstOrDefault(c => c.Items.Contains(item))?.RemoveItem(item);
    }

    public void AddGoCategoria()
    {
        if (!_vm.CanEdit)
            return;
        // The code comes from the count plus one, e.g. six categories give "3.7".
        var n = _vm.GastosOperacionales.Count + 1;
        var row = new GastoOperacionalRow
        {
            Codigo = $"3.{n}",
            Concepto = "Nueva categoría",
            Items = [new GastoOperacionalItemRow { Concepto = "Nuevo ítem", Unidad = "un", Cantidad = 0, PrecioUnitarioClp = 0 }],
        };
        var cat = new GastoOpCategoriaVm(row, _vm.CurrentValorUf, OnGoChanged, false, () => _vm.CanEdit);
        _vm.GastosOperacionales.Add(cat);
        OnGoChanged();
    }

    public void RemoveGoCategoria(GastoOpCategoriaVm? cat)
    {
        if (!_vm.CanEdit || cat is null)
            return;
        // Recompute and persist only when the category was actually in the list.
        if (!_vm.GastosOperacionales.Remove(cat))
            return;
        OnGoChanged();
    }

    public void ResetGoPlantilla()
    {
        if (!_vm.CanEdit)
            return;
        // Discards the current categories and rebuilds the template with saved default prices
        // applied.
        _vm.GastosOperacionales.Clear();
        var rows = GastoOperacionalPlantilla.CreateClean();
        CostoGastosOperacionalesCoordinator.ApplyDefaultGoPrices(rows);
        foreach (var row in rows)
            _vm.GastosOperacionales.Add(new GastoOpCategoriaVm(row, _vm.CurrentValorUf, OnGoChanged, false, () => _vm.CanEdit));
        OnGoChanged();
    }

    public void SaveGoPlantillaAsDefault()
    {
        try
        {
            var prefsStore = WpfAppHost.Current?.UserPreferencesStore ?? new UserPreferencesStore();
            var prefs = prefsStore.Load();

            // Keys saved earlier are kept and overwritten only when the same key is saved again;
            // lookups ignore case.
            var dict = prefs.DefaultGastosOperacionalesPrecios != null
                ? new Dictionary<string, decimal>(prefs.DefaultGastosOperacionalesPrecios, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

            int savedCount = 0;
            foreach (var cat in _vm.GastosOperacionales)
            {
                foreach (var item in cat.Items)
                {
                    // Items with a blank concept or a price of zero or less are skipped;
                    // savedCount counts items, not keys.
                    if (!string.IsNullOrWhiteSpace(item.Concepto) && item.PrecioUnitarioClp > 0)
                    {
                        // 1. Guardar con clave de categoría para priorizar (Categoria|Concepto)
                        var specificKey = $"{cat.Codigo}|{item.Concepto.Trim()}";
                        dict[specificKey] = item.PrecioUnitarioClp;

                        // 2. Guardar también con la clave pura para respaldar la resolución secundaria
                        dict[item.Concepto.Trim()] = item.PrecioUnitarioClp;
                        savedCount++;
                    }
                }
            }

            prefs.DefaultGastosOperacionalesPrecios = dict;
            prefsStore.Save(prefs);

            WpfDialogService.Info("Gastos Operacionales", $"Se guardaron {savedCount} precios de Gastos Operacionales como predeterminados en sus configuraciones globales.");
        }
        catch (Exception ex)
        {
            WpfDialogService.Error("Gastos Operacionales", "Error al guardar precios predeterminados: " + ex.Message);
        }
    }

    public static void ApplyDefaultGoPrices(List<GastoOperacionalRow> rows)
    {
        var prefsStore = WpfAppHost.Current?.UserPreferencesStore ?? new UserPreferencesStore();
        var prefs = prefsStore.Load();
        var dict = prefs?.DefaultGastosOperacionalesPrecios;
        // A missing preference or an empty dictionary leaves the rows untouched.
        if (dict is not { Count: > 0 })
            return;

        foreach (var row in rows)
        {
            if (row.Items is null) continue;
            foreach (var item in row.Items)
            {
                // Only zero-priced items with a concept are filled, so prices already set are
                // never overwritten.
                if (item.PrecioUnitarioClp == 0 && !string.IsNullOrWhiteSpace(item.Concepto))
                {
                    var specificKey = $"{row.Codigo}|{item.Concepto.Trim()}";
                    // The category-specific key wins over the bare concept, e.g. "3.3|Pasajes" is
                    // tried before "Pasajes".
                    if (dict.TryGetValue(specificKey, out var val) || dict.TryGetValue(item.Concepto.Trim(), out val))
                    {
                        item.PrecioUnitarioClp = val;
                    }
                }
            }
        }
    }
}
