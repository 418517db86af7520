/*
 * Backs a WPF editor for a change order: header text fields, a list of lines (contractual items,
 * extraordinary items or title rows), and a materials grid for whichever line is selected.
 * ActiveMateriales is a working copy of the selected line's materials. Changing SelectedLine hands
 * the grid back to the old line before rebuilding it from the new one, and HasChanges and TrySave
 * flush it the same way before reading the lines. Each material has 24 sector cells, whose literal
 * or formula values RecalculateActiveMaterialFormulas resolves and sums into its quantity before
 * re-raising line and footer totals. LoadFrom builds lines with the currency mode and rate already
 * set, and keeps the current margins when the record has none, so ConfigureCurrency and
 * ConfigureMargins must run first for their values to apply.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.ChangeOrders;

public sealed partial class ChangeOrderEditorViewModel : ObservableObject
{
    // ── Campos del contrato / identificación ───────────────────
    [ObservableProperty] private string _numero = "";
    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _creadoPor = "";
    [ObservableProperty] private string _deltaVentaText = "";
    [ObservableProperty] private string _deltaCostoText = "";
    [ObservableProperty] private string _costoBaseText = "";
    [ObservableProperty] private string _nota = "";

    /// <summary>
    /// Set by TrySave at the first failed check. It is cleared by LoadFrom and by edits to Numero,
    /// Titulo, CreadoPor or Nota, but not by edits to the delta or base-cost texts, which have no
    /// change handlers here.
    /// </summary>
    [ObservableProperty] private string? _validationErrorMessage;

    // ── Store de líneas ────────────────────────────────────────
    public ObservableCollection<ChangeOrderLineVm> Lineas { get; } = new();

    /// <summary>
    /// Editable rows for SelectedLine only. The line itself receives them only when SetMateriales
    /// is called from selection changes, material callbacks, formula recalculation, HasChanges or
    /// TrySave.
    /// </summary>
    public ObservableCollection<ChangeOrderMaterialVm> ActiveMateriales { get; } = new();

    public List<ChangeOrderPartidaPickerItem> AvailableContractPartidas { get; set; } = new();

    /// <summary>
    /// These four have private setters that raise no notifications. ConfigureCurrency raises the
    /// currency ones by hand, and both margins stay at zero until ConfigureMargins or LoadFrom sets
    /// them.
    /// </summary>
    public bool MuestraUf { get; private set; } = true;
    public decimal UfRate { get; private set; } = PriceConversion.DefaultValorUfClp;
    public decimal GastosGeneralesPct { get; private set; }
    public decimal UtilidadPct { get; private set; }

    // ── Etiquetas dinámicas de moneda ──────────────────────────
    public string EtiquetaMoneda => MuestraUf ? "UF" : "$";
    public string CostoBaseLabel => $"Costo base ({EtiquetaMoneda})";
    public string DeltaCostoLabel => $"Delta costo ({EtiquetaMoneda})";
    public string DeltaVentaLabel => $"Delta venta ({EtiquetaMoneda})";

    // ── Computed totals (for footer) ────────────────────────────
    public decimal SubtotalContractualClp => Lineas.Where(l => l.EsContractual && !l.EsTitulo).Sum(l => l.SubtotalClp);
    public decimal SubtotalContractualUf  => Lineas.Where(l => l.EsContractual && !l.EsTitulo).Sum(l => l.SubtotalUf);
    public decimal SubtotalExtraordinarioClp => Lineas.Where(l => !l.EsContractual && !l.EsTitulo).Sum(l => l.SubtotalClp);
    public decimal SubtotalExtraordinarioUf  => Lineas.Where(l => !l.EsContractual && !l.EsTitulo).Sum(l => l.SubtotalUf);
    public decimal TotalAdicionalClp => SubtotalContractualClp + SubtotalExtraordinarioClp;
    public decimal TotalAdicionalUf  => SubtotalContractualUf  + SubtotalExtraordinarioUf;

    /// <summary>
    /// Interpolation uses the current culture, so the UF mode shows three decimals and the peso
    /// mode shows none with a "$ " prefix.
    /// </summary>
    public string SubtotalContractualDisplay => MuestraUf ? $"{SubtotalContractualUf:N3} UF" : $"$ {SubtotalContractualClp:N0}";
    public string SubtotalExtraordinarioDisplay => MuestraUf ? $"{SubtotalExtraordinarioUf:N3} UF" : $"$ {SubtotalExtraordinarioClp:N0}";
    public string TotalAdicionalDisplay => MuestraUf ? $"{TotalAdicionalUf:N3} UF" : $"$ {TotalAdicionalClp:N0}";

    /// <summary>
    /// All of these are computed, so the view only sees new values when RefreshSelectedLineHeader
    /// or RecalculateTotals raises their names.
    /// </summary>
    public bool HasLineas => Lineas.Count > 0;
    public bool HasSelectedLine => SelectedLine != null;
    public bool IsSelectedLineTitulo => SelectedLine?.EsTitulo ?? false;
    public bool IsSelectedLinePartida => SelectedLine != null && !SelectedLine.EsTitulo;
    public int PartidasCount => Lineas.Count(l => !l.EsTitulo);
    public string PartidasCountBadgeText => $"{PartidasCount} partidas en adicional";

    /// <summary>
    /// Appends ".-" to the item code, so an item "3.2" reads "3.2.-".
    /// </summary>
    public string SelectedLineItemText => SelectedLine == null ? "—" : $"{SelectedLine.Item}.-";
    public string SelectedLineDescText => SelectedLine?.DescripcionPartida ?? "Seleccione una partida para ver su planilla de zonas";
    
    public string SelectedLinePuLabel => SelectedLine != null && SelectedLine.EsContractual ? "P.U. Contrato 🔒: " : "P.U. Venta: ";
    
    public string SelectedLinePuDisplay => SelectedLine == null ? "—" : 
        (MuestraUf ? $"{SelectedLine.PrecioUnitarioUf:N3} UF" : $"$ {SelectedLine.PrecioUnitarioClp:N0}");
    
    public string SelectedLineSubtotalDisplay => SelectedLine == null ? "—" : SelectedLine.SubtotalDisplay;
    
    /// <summary>
    /// A whole quantity such as 12 prints as "12". A fractional one keeps at most two decimals, so
    /// 12.345 prints as "12.35" with the current culture's separators.
    /// </summary>
    public string SelectedLineCantTotalDisplay
    {
        get
        {
            if (SelectedLine == null) return "—";
            var dec = SelectedLine.CantidadAdicional % 1m == 0m 
                ? Math.Round(SelectedLine.CantidadAdicional, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture) 
                : SelectedLine.CantidadAdicional.ToString("#,##0.##", CultureInfo.CurrentCulture);
            return $"{dec} {SelectedLine.Unidad}";
        }
    }

    /// <summary>
    /// A rate of zero or less falls back to PriceConversion.DefaultValorUfClp. Materials get an
    /// explicit Recalculate, while lines only receive the new mode and rate. The final
    /// RecalculateTotals re-renders the delta texts in the new currency when there are lines.
    /// </summary>
    public void ConfigureCurrency(bool muestraUf, decimal ufRate)
    {
        MuestraUf = muestraUf;
        UfRate = ufRate > 0 ? ufRate : PriceConversion.DefaultValorUfClp;

        // MuestraUf has no change notification of its own, so the labels derived from it are
        // raised here by name.
        OnPropertyChanged(nameof(MuestraUf));
        OnPropertyChanged(nameof(EtiquetaMoneda));
        OnPropertyChanged(nameof(CostoBaseLabel));
        OnPropertyChanged(nameof(DeltaCostoLabel));
        OnPropertyChanged(nameof(DeltaVentaLabel));

        foreach (var line in Lineas)
        {
            line.MuestraUf = muestraUf;
            line.UfRate = UfRate;
        }

        foreach (var mat in ActiveMateriales)
        {
            mat.MuestraUf = muestraUf;
            mat.UfRate = UfRate;
            mat.Recalculate();
        }
        RecalculateTotals();
    }
    
    /// <summary>
    /// Negative percentages are clamped to zero; for example, -5 becomes 0 before the totals are
    /// refreshed.
    /// </summary>
    public void ConfigureMargins(decimal gastosGeneralesPct, decimal utilidadPct)
    {
        GastosGeneralesPct = Math.Max(0m, gastosGeneralesPct);
        UtilidadPct = Math.Max(0m, utilidadPct);
        RecalculateTotals();
    }

    /// <summary>
    /// Raises every header property computed from SelectedLine or from the line count. It runs
    /// after any step that can change the selected line's quantity, price or subtotal.
    /// </summary>
    public void RefreshSelectedLineHeader()
    {
        OnPropertyChanged(nameof(HasSelectedLine));
        OnPropertyChanged(nameof(IsSelectedLineTitulo));
        OnPropertyChanged(nameof(IsSelectedLinePartida));
        OnPropertyChanged(nameof(PartidasCount));
        OnPropertyChanged(nameof(PartidasCountBadgeText));
        OnPropertyChanged(nameof(SelectedLineItemText));
        OnPropertyChanged(nameof(SelectedLineDescText));
        OnPropertyChanged(nameof(SelectedLinePuLabel));
        OnPropertyChanged(nameof(SelectedLinePuDisplay));
        OnPropertyChanged(nameof(SelectedLineSubtotalDisplay));
        OnPropertyChanged(nameof(SelectedLineCantTotalDisplay));
    }

    /// <summary>
    /// The generated setter calls OnSelectedLineChanged with both the old and new values, and that
    /// handler swaps the materials grid.
    /// </summary>
    [ObservableProperty]
    private ChangeOrderLineVm? _selectedLine;

    /// <summary>
    /// True while ActiveMateriales is being rebuilt, so OnActiveMaterialChanged and
    /// RecalculateActiveMaterialFormulas do nothing until the list is complete.
    /// _isRecalculatingFormulas stops material setters from re-entering the recalculation through
    /// OnRecalculateFormulasRequested.
    /// </summary>
    private bool _isLoadingMaterials;
    private bool _isRecalculatingFormulas;

    partial void OnSelectedLineChanged(ChangeOrderLineVm? oldValue, ChangeOrderLineVm? newValue)
    {
        // The old line's edits are written back before Clear. Reversing this order would drop
        // them. Title rows never own a grid, so they are skipped.
        if (!_isLoadingMaterials && oldValue != null && !oldValue.EsTitulo)
        {
            oldValue.SetMateriales(ActiveMateriales.Select(m => m.ToModel(oldValue.ItemId)));
        }

        _isLoadingMaterials = true;
        try
        {
            ActiveMateriales.Clear();
            // A title or a line with null Materiales leaves the grid empty.
            if (newValue != null && !newValue.EsTitulo && newValue.Materiales != null)
            {
                foreach (var row in newValue.Materiales)
                {
                    var mat = ChangeOrderMaterialVm.FromModel(row, MuestraUf, UfRate, OnActiveMaterialChanged);
                    mat.OnRecalculateFormulasRequested = RecalculateActiveMaterialFormulas;
                    ActiveMateriales.Add(mat);
                }
            }
        }
        finally
        {
            _isLoadingMaterials = false;
        }

        // This runs only after the loading flag is reset. Otherwise the guard in
        // RecalculateActiveMaterialFormulas would skip it and the new line's zone formulas would
        // stay unresolved.
        RecalculateActiveMaterialFormulas();
        // Extraordinary lines with materials take their unit price from those materials.
        // Contractual lines keep the contract price.
        if (newValue != null && !newValue.EsContractual && !newValue.EsTitulo && newValue.Materiales.Count > 0)
        {
            newValue.UpdateExtraordinariaPriceFromMateriales();
            newValue.Recalculate();
        }
        RecalculateTotals();
        RefreshSelectedLineHeader();
    }

    /// <summary>
    /// Callback passed to every material VM. It mirrors the whole grid into the selected line and
    /// refreshes totals, and it is ignored while loading or when a title is selected.
    /// </summary>
    private void OnActiveMaterialChanged()
    {
        if (_isLoadingMaterials || SelectedLine == null || SelectedLine.EsTitulo) return;

        SelectedLine.SetMateriales(ActiveMateriales.Select(m => m.ToModel(SelectedLine.ItemId)));
        RecalculateTotals();
        RefreshSelectedLineHeader();
    }

    /// <summary>
    /// Does nothing without a selected non-title line, and a blank unit becomes "UN". Notifications
    /// stay suppressed while the initializer sets fields, so the callback does not fire for each
    /// property. The closing recalculation also writes the new row into the line.
    /// </summary>
    public void AddMaterialToActiveLine(string codigo = "", string desc = "", string ud = "UN")
    {
        if (SelectedLine == null || SelectedLine.EsTitulo) return;
        var mat = new ChangeOrderMaterialVm(OnActiveMaterialChanged)
        {
            SuppressNotifications = true,
            Tipo = "MAT",
            Codigo = codigo,
            Descripcion = desc,
            Unidad = string.IsNullOrWhiteSpace(ud) ? "UN" : ud,
            Cantidad = 0m,
            CantidadFormula = "",
            MatClp = 0m,
            MoClp = 0m,
            GgUtFactor = 1.00m,
            NotaInterna = "",
            MuestraUf = this.MuestraUf,
            UfRate = this.UfRate,
            OnRecalculateFormulasRequested = RecalculateActiveMaterialFormulas
        };
        mat.Recalculate();
        mat.SuppressNotifications = false;
        ActiveMateriales.Add(mat);
        RecalculateActiveMaterialFormulas();
    }
    
    /// <summary>
    /// Null or foreign rows are ignored. Recalculation follows because references such as F3 are
    /// positional: removing row 2 makes the former row 3 answer to F2.
    /// </summary>
    public void RemoveMaterialFromActiveLine(ChangeOrderMaterialVm mat)
    {
        if (mat != null && ActiveMateriales.Contains(mat))
        {
            ActiveMateriales.Remove(mat);
            RecalculateActiveMaterialFormulas();
        }
    }

    /// <summary>
    /// Replaces the grid with base-project rows whose ItemId matches the selected line (ignoring
    /// case) and that have a code. It returns false and leaves the grid untouched when there is no
    /// usable line, no input or no match. Copied rows start at quantity zero, and a GgUtFactor of
    /// zero or less becomes 1.00.
    /// </summary>
    public bool PreloadBaseMaterialsForActiveLine(IEnumerable<CubicacionRow> baseProjectCubicacion)
    {
        if (SelectedLine == null ||
            SelectedLine.EsTitulo ||
            string.IsNullOrWhiteSpace(SelectedLine.ItemId) ||
            baseProjectCubicacion == null)
        {
            return false;
        }

        var matches = baseProjectCubicacion
            .Where(c => string.Equals(c.ItemId, SelectedLine.ItemId, StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(c.Codigo))
            .ToList();

        if (matches.Count == 0) return false;

        // Keeps the callbacks and formula recalculation idle until every row is added. The single
        // call at the end then writes the full set back into the line.
        _isLoadingMaterials = true;
        try
        {
            ActiveMateriales.Clear();
            foreach (var row in matches)
            {
                var mat = new ChangeOrderMaterialVm(OnActiveMaterialChanged)
                {
                    SuppressNotifications = true,
                    Tipo = string.IsNullOrWhiteSpace(row.Tipo) ? "MAT" : row.Tipo,
                    Codigo = row.Codigo,
                    Descripcion = row.Descripcion,
                    Unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "UN" : row.Unidad,
                    Cantidad = 0m,
                    MatClp = row.MatClpConFallback,
                    MoClp = row.MoClpConFallback,
                    GgUtFactor = row.GgUtFactor > 0m ? row.GgUtFactor : 1.00m,
                    NotaInterna = row.NotaInterna ?? "",
                    MuestraUf = this.MuestraUf,
                    UfRate = this.UfRate,
                    OnRecalculateFormulasRequested = RecalculateActiveMaterialFormulas
                };
                mat.Recalculate();
                mat.SuppressNotifications = false;
                ActiveMateriales.Add(mat);
            }
        }
        finally
        {
            _isLoadingMaterials = false;
        }

        RecalculateActiveMaterialFormulas();
        return true;
    }

    /// <summary>
    /// For each material, every non-blank sector cell is resolved, shown in its display slot and
    /// summed into Cantidad, with negative sums clamped to zero. Example: row 1 sector 0 holds "4"
    /// and row 2 sector 0 holds "=F1*2", so row 2 shows 8 and its Cantidad becomes 8. Rows are
    /// processed in index order, so CANTn of an earlier row already reflects this pass, while a
    /// later row still holds its previous quantity.
    /// </summary>
    public void RecalculateActiveMaterialFormulas()
    {
        if (_isRecalculatingFormulas || _isLoadingMaterials || SelectedLine == null || SelectedLine.EsTitulo) return;
        _isRecalculatingFormulas = true;
        try
        {
            var matCount = ActiveMateriales.Count;
            if (matCount == 0) return;

            for (var matIndex = 0; matIndex < matCount; matIndex++)
            {
                var mat = ActiveMateriales[matIndex];
                // Suppression keeps each Cantidad or formula assignment from triggering
                // OnActiveMaterialChanged while the pass is in progress.
                mat.SuppressNotifications = true;
                decimal total = 0m;
                bool hasAny = false;
                for (int j = 0; j < 24; j++)
                {
                    if (string.IsNullOrWhiteSpace(mat.GetSector(j)))
                    {
                        mat.SetSectorDisplay(j, "");
                        continue;
                    }
                    hasAny = true;
                    // Each top-level cell starts with an empty visiting set, so cycle detection
                    // only covers the chain of references followed from that cell.
                    var val = GetMaterialCellValue(matIndex, j, new HashSet<(int, int)>());
                    mat.SetSectorDisplay(j, ChangeOrderMaterialVm.FormatDisplayDecimal(val));
                    total += val;
                }

                if (hasAny)
                {
                    // Marks the quantity as driven by zones. If every zone is later cleared, the
                    // else branch can then reset it to zero instead of keeping a stale sum.
                    mat.WasSetFromZones = true;
                    mat.Cantidad = total >= 0m ? total : 0m;
                    // G29 with the invariant culture drops trailing zeros, so 8.50 is stored as
                    // "8.5".
                    mat.CantidadFormula = mat.Cantidad > 0m
                        ? mat.Cantidad.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)
                        : "";
                }
                else
                {
                    if (mat.WasSetFromZones)
                    {
                        mat.Cantidad = 0m;
                        mat.CantidadFormula = "";
                        mat.WasSetFromZones = false;
                    }
                    else if (!string.IsNullOrWhiteSpace(mat.CantidadFormula))
                    {
                        mat.EvaluateFormula();
                    }
                    else if (mat.Cantidad == 0m)
                    {
                        mat.CantidadFormula = "";
                    }
                }

                mat.Recalculate();
                mat.SuppressNotifications = false;
            }

            // The grid is written back once after all rows are resolved, then the line, the footer
            // totals and the header are refreshed in that order.
            SelectedLine.SetMateriales(ActiveMateriales.Select(m => m.ToModel(SelectedLine.ItemId)));
            if (!SelectedLine.EsContractual && !SelectedLine.EsTitulo && SelectedLine.Materiales.Count > 0)
            {
                SelectedLine.UpdateExtraordinariaPriceFromMateriales();
            }
            SelectedLine.Recalculate();
            RecalculateTotals();
            RefreshSelectedLineHeader();
        }
        finally
        {
            _isRecalculatingFormulas = false;
        }
    }

    /// <summary>
    /// Resolves one cell, where r is the 0-based material row and s is the 0-based sector.
    /// Out-of-range coordinates, blank cells, lone operators and cells already on the current
    /// reference chain all yield 0. A leading "=" is optional, and plain numbers go through
    /// ParseDecimal.
    /// </summary>
    private decimal GetMaterialCellValue(int r, int s, HashSet<(int r, int s)> visiting)
    {
        var matCount = ActiveMateriales.Count;
        if (r < 0 || r >= matCount || s < 0 || s >= 24) return 0m;
        // Breaks cycles. If row 1 holds "=F2" and row 2 holds "=F1" in the same sector, the inner
        // lookup of row 1 finds it already visiting and returns 0, so both cells resolve to 0.
        if (visiting.Contains((r, s))) return 0m;

        var cellStr = ActiveMateriales[r].GetSector(s);
        if (string.IsNullOrWhiteSpace(cellStr)) return 0m;

        var str = cellStr.Trim();
        if (str.StartsWith("=", StringComparison.Ordinal))
            str = str.Substring(1).TrimStart();

        if (string.IsNullOrWhiteSpace(str)) return 0m;
        if (str == "+" || str == "-" || str == "*" || str == "/") return 0m;
        if (ParseDecimal(str, out var literal)) return literal;

        // SelectedLine is non-null here because the only caller checks it. Five aliases all expose
        // the selected line's additional quantity.
        var vars = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["cant"] = SelectedLine.CantidadAdicional,
            ["cant_total"] = SelectedLine.CantidadAdicional,
            ["total"] = SelectedLine.CantidadAdicional,
            ["cantidad_partida"] = SelectedLine.CantidadAdicional,
            ["cant_partida"] = SelectedLine.CantidadAdicional
        };

        // CANT1 and TOTAL1 refer to the first material's quantity, CANT2 and TOTAL2 to the second,
        // and so on.
        for (var i = 0; i < matCount; i++)
        {
            var qty = ActiveMateriales[i].Cantidad;
            vars[$"CANT{i + 1}"] = qty;
            vars[$"TOTAL{i + 1}"] = qty;
        }

        // Matches a two-part cell address such as "F2C5", which resolves to row index 1 and sector
        // index 4. Either of the two letter orders allowed by the pattern reads the first number
        // as the row.
        var pivotRegex = new System.Text.RegularExpressions.Regex(@"\b(?<p1>[FfRrCc])(?<row>\d+)(?<p2>[CcFf])(?<col>\d+)\b");
        foreach (System.Text.RegularExpressions.Match m in pivotRegex.Matches(str))
        {
            if (int.TryParse(m.Groups["row"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pr) &&
                int.TryParse(m.Groups["col"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pc))
            {
                var rr = pr - 1;
                var cc = pc - 1;
                // The current cell is pushed onto the chain only for the recursive lookup and then
                // removed, so sibling references are not treated as cycles.
                visiting.Add((r, s));
                var val = GetMaterialCellValue(rr, cc, visiting);
                visiting.Remove((r, s));
                vars[m.Value] = val;
            }
        }

        // Matches a one-part reference such as "F2", meaning row 2 in the same sector. The word
        // boundaries stop it from matching inside "F2C5" or "CANT1".
        var refRegex = new System.Text.RegularExpressions.Regex(@"\b(?<prefix>[FfRrCcUu])(?<row>\d+)\b");
        foreach (System.Text.RegularExpressions.Match m in refRegex.Matches(str))
        {
            // The dictionary ignores case, and each resolved row also registers its F, R, C and U
            // spellings below, so a repeated reference to the same row is not looked up again.
            if (vars.ContainsKey(m.Value)) continue;
            if (int.TryParse(m.Groups["row"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r2))
            {
                var rr = r2 - 1;
                visiting.Add((r, s));
                var val = GetMaterialCellValue(rr, s, visiting);
                visiting.Remove((r, s));
                vars[m.Value] = val;
                vars[$"F{r2}"] = val;
                vars[$"R{r2}"] = val;
                vars[$"C{r2}"] = val;
                vars[$"U{r2}"] = val;
            }
        }

        // Any evaluation failure, whether a failed result or an exception, gives 0 for the cell.
        try
        {
            var result = QuantityFormulaService.Evaluate(str, vars);
            if (result.Success) return result.Value;
        }
        catch { }

        return 0m;
    }

    /// <summary>Reemplaza las líneas con los datos de un <see cref="ChangeOrderRow"/> existente (modo "editar").</summary>
    public void LoadFrom(ChangeOrderRow oc)
    {
        // Leer márgenes del registro. Si la OT es antigua (pct == 0),
        // usar los márgenes que ya se cargaron en la VM al instanciarla
        // (vienen de la configuración actual del proyecto).
        if (oc.GastosGeneralesPct > 0 || oc.UtilidadPct > 0)
        {
            GastosGeneralesPct = oc.GastosGeneralesPct;
            UtilidadPct = oc.UtilidadPct;
        }

        // These assignments trigger ClearError, and the message is reset explicitly further down
        // anyway.
        Numero = oc.Numero;
        Titulo = oc.Titulo;
        CreadoPor = oc.CreadoPor;
        // ToText converts stored UF into the display currency. With a rate of 37,000 in peso mode,
        // 2.5 UF becomes "92,500".
        CostoBaseText = ToText(oc.CostoBaseUf);
        Nota = oc.Nota;

        Lineas.Clear();
        if (oc.Lineas != null)
        {
            foreach (var lineRow in oc.Lineas)
            {
                // Each line gets RecalculateTotals as its change callback, so edits made inside a
                // line refresh the footer.
                var vm = ChangeOrderLineVm.FromModel(lineRow, MuestraUf, UfRate,
                    onChanged: RecalculateTotals);
                Lineas.Add(vm);
            }
        }

        if (Lineas.Count > 0)
        {
            // Selecting the first line runs OnSelectedLineChanged, which loads that line's
            // materials into the grid.
            SelectedLine = Lineas[0];
            RecalculateTotals();
        }
        else
        {
            SelectedLine = null;
            ActiveMateriales.Clear();
            // sin líneas: usar delta/costo del registro si existen
            DeltaVentaText = ToText(oc.DeltaVentaUf);
            DeltaCostoText = ToText(oc.DeltaCostoUf);
        }

        ValidationErrorMessage = null;
        // Captured last, so the freshly loaded state counts as unchanged for HasChanges.
        CaptureInitialSnapshot();
    }

    /// <summary>
    /// A line already matching the picked Id or Item (ignoring case) is not duplicated: its
    /// additional quantity rises by 1 and it becomes selected. A new line starts at quantity 1 with
    /// the contract's unit prices.
    /// </summary>
    public void AddContractualPartida(ChangeOrderPartidaPickerItem item, IEnumerable<CubicacionRow>? baseProjectCubicacion = null)
    {
        var existing = Lineas.FirstOrDefault(l => 
            string.Equals(l.ItemId, item.Id, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(l.Item, item.Item, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            existing.CantidadAdicional += 1m;
            SelectedLine = existing;
            RecalculateTotals();
            return;
        }

        var vm = new ChangeOrderLineVm(onChanged: RecalculateTotals)
        {
            MuestraUf = MuestraUf,
            UfRate = UfRate,
            ItemId = item.Id,
            Item = item.Item,
            DescripcionPartida = item.Descripcion,
            Unidad = string.IsNullOrWhiteSpace(item.Unidad) ? "UN" : item.Unidad,
            EsContractual = true,
            CantidadBase = item.CantidadContrato,
            CantidadAdicional = 1m,
            PrecioUnitarioClp = item.PrecioUnitarioClp,
            PrecioUnitarioUf = item.PrecioUnitarioUf
        };

        if (baseProjectCubicacion != null)
        {
            var matches = baseProjectCubicacion.Where(c => string.Equals(c.ItemId, item.Id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(c.Codigo)).ToList();
            if (matches.Count > 0)
            {
                var mats = new List<CubicacionRow>();
                foreach (var row in matches)
                {
                    // The copies get a new 32-hex-digit Id and zero quantity, so later edits do
                    // not touch the base-project rows.
                    var copy = new CubicacionRow
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ItemId = item.Id,
                        Tipo = string.IsNullOrWhiteSpace(row.Tipo) ? "MAT" : row.Tipo,
                        Codigo = row.Codigo,
                        Descripcion = row.Descripcion,
                        Unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "UN" : row.Unidad,
                        Cantidad = 0m,
                        TotalExpression = "",
                        QtyExpressions = Array.Empty<string>(),
                        MatClp = row.MatClpConFallback,
                        MoClp = row.MoClpConFallback,
                        GgUtFactor = row.GgUtFactor > 0m ? row.GgUtFactor : 1.00m,
                        NotaInterna = row.NotaInterna ?? ""
                    };
                    copy.RecalcularUf(UfRate);
                    mats.Add(copy);
                }
                // The materials are attached before the line is added and selected, so the
                // selection change loads them straight into the grid.
                vm.SetMateriales(mats);
            }
        }

        Lineas.Add(vm);
        SelectedLine = vm;
        RecalculateTotals();
    }

    /// <summary>
    /// Title rows are also non-contractual, so they count too. With one title and one extraordinary
    /// line present, the next code is "EXT-03".
    /// </summary>
    public void AddExtraordinariaPartida()
    {
        var nextExtra = Lineas.Count(l => !l.EsContractual) + 1;
        var vm = new ChangeOrderLineVm(onChanged: RecalculateTotals)
        {
            MuestraUf = MuestraUf,
            UfRate = UfRate,
            ItemId = $"EXT-{nextExtra:D2}",
            Item = $"EXT-{nextExtra:D2}",
            DescripcionPartida = "Nueva partida extraordinaria no contemplada en contrato",
            Unidad = "GL",
            EsContractual = false,
            EsTitulo = false,
            CantidadBase = 0m,
            CantidadAdicional = 1m,
            PrecioUnitarioClp = 0m,
            PrecioUnitarioUf = 0m
        };
        Lineas.Add(vm);
        SelectedLine = vm;
        RecalculateTotals();
    }

    public void AddTitulo()
    {
        AddTituloLine();
    }

    public void AddTituloLine()
    {
        // Numbered from the total line count, so with four lines the new title is "TITULO 5" with
        // ItemId "TIT-05".
        var nextTit = Lineas.Count + 1;
        var vm = new ChangeOrderLineVm(onChanged: RecalculateTotals)
        {
            MuestraUf = MuestraUf,
            UfRate = UfRate,
            ItemId = $"TIT-{nextTit:D2}",
            Item = $"TITULO {nextTit}",
            DescripcionPartida = "SECCION O TITULO DE PARTIDAS",
            Unidad = "",
            EsContractual = false,
            EsTitulo = true,
            CantidadBase = 0m,
            CantidadAdicional = 0m,
            PrecioUnitarioClp = 0m,
            PrecioUnitarioUf = 0m
        };
        Lineas.Add(vm);
        SelectedLine = vm;
        RecalculateTotals();
    }

    public void RemoveLine(ChangeOrderLineVm line)
    {
        DeleteLine(line);
    }

    /// <summary>
    /// Ignores null or unknown lines. When the selected line is removed, selection moves to the
    /// same index or the last one. Example: removing index 2 of three lines selects index 1. The
    /// selection change still writes the grid back into the removed line object, which is no longer
    /// in Lineas.
    /// </summary>
    public void DeleteLine(ChangeOrderLineVm line)
    {
        if (line == null) return;
        
        var idx = Lineas.IndexOf(line);
        if (idx < 0) return;
        
        Lineas.Remove(line);
        
        if (SelectedLine == line)
        {
            if (Lineas.Count > 0)
            {
                // Seleccionar fila contigua (la misma posición o la anterior)
                var nextIdx = Math.Min(idx, Lineas.Count - 1);
                SelectedLine = Lineas[nextIdx];
            }
            else
            {
                SelectedLine = null;
                ActiveMateriales.Clear();
            }
        }
        RecalculateTotals();
    }

    // ── Recálculo global ───────────────────────────────────────

    public void RecalculateTotals()
    {
        OnPropertyChanged(nameof(SubtotalContractualClp));
        OnPropertyChanged(nameof(SubtotalContractualUf));
        OnPropertyChanged(nameof(SubtotalExtraordinarioClp));
        OnPropertyChanged(nameof(SubtotalExtraordinarioUf));
        OnPropertyChanged(nameof(TotalAdicionalClp));
        OnPropertyChanged(nameof(TotalAdicionalUf));
        OnPropertyChanged(nameof(SubtotalContractualDisplay));
        OnPropertyChanged(nameof(SubtotalExtraordinarioDisplay));
        OnPropertyChanged(nameof(TotalAdicionalDisplay));
        OnPropertyChanged(nameof(HasLineas));
        OnPropertyChanged(nameof(PartidasCount));
        OnPropertyChanged(nameof(PartidasCountBadgeText));

        // Actualizar los textos de costo base y delta solo en modo líneas
        // (en modo sin líneas, el usuario los ingresa manualmente)
        if (Lineas.Count > 0)
        {
            var deltaCostoUf = TotalAdicionalUf;
            var deltaVentaUf = Math.Round(deltaCostoUf * (1m + (GastosGeneralesPct + UtilidadPct) / 100m), 4);
            DeltaCostoText = ToText(deltaCostoUf);
            DeltaVentaText = ToText(deltaVentaUf);
        }

        RefreshSelectedLineHeader();
    }

    // ── Conversión de moneda para los campos de totales ────────

    /// <summary>UF → texto en la moneda de visualización.</summary>
    private string ToText(decimal uf)
    {
        // Invariant formatting yields strings like "1,234.500" or "1,234,568". ParseDecimal reads
        // these back, because a comma followed by exactly three digits counts as grouping.
        return MuestraUf
            ? uf.ToString("N3", System.Globalization.CultureInfo.InvariantCulture)
            : Math.Round(uf * UfRate, 0, MidpointRounding.AwayFromZero)
                .ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Texto en la moneda de display → UF interno.</summary>
    private decimal ToUf(decimal valor)
        => MuestraUf ? valor : PriceConversion.ClpToUf(valor, UfRate);

    // ── Detección de cambios ───────────────────────────────────

    public void CaptureInitialSnapshot() => _initialSnapshot = ComputeSnapshot();

    /// <summary>
    /// Empty until CaptureInitialSnapshot runs, so before that HasChanges compares against an empty
    /// string.
    /// </summary>
    private string _initialSnapshot = "";

    /// <summary>
    /// Flushes the grid into the selected line first, since the line's Materiales may lag behind
    /// the grid. The JSON strings are then compared ordinally.
    /// </summary>
    public bool HasChanges()
    {
        if (SelectedLine != null && !SelectedLine.EsTitulo)
        {
            SelectedLine.SetMateriales(ActiveMateriales.Select(m => m.ToModel(SelectedLine.ItemId)));
        }
        return !string.Equals(_initialSnapshot, ComputeSnapshot(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Header texts are trimmed, so changes in whitespace alone are not reported. Fields not
    /// listed, such as PrecioUnitarioUf, CantidadBase or a material's Tipo, do not count as
    /// changes.
    /// </summary>
    private string ComputeSnapshot()
    {
        var snapshot = new
        {
            Numero = Numero.Trim(),
            Titulo = Titulo.Trim(),
            CreadoPor = CreadoPor.Trim(),
            Nota = Nota.Trim(),
            CostoBaseText = CostoBaseText.Trim(),
            DeltaVentaText = DeltaVentaText.Trim(),
            DeltaCostoText = DeltaCostoText.Trim(),
            Lineas = Lineas.Select(l => new
            {
                l.ItemId,
                l.Item,
                l.DescripcionPartida,
                l.Unidad,
                l.EsContractual,
                l.EsTitulo,
                l.CantidadAdicional,
                l.PrecioUnitarioClp,
                l.Nota,
                Materiales = (l.Materiales ?? Enumerable.Empty<CubicacionRow>()).Select(m => new
                {
                    m.Codigo,
                    m.Descripcion,
                    m.Unidad,
                    m.Cantidad,
                    m.MatClp,
                    m.MoClp,
                    m.GgUtFactor,
                    m.NotaInterna,
                    QtyExpressions = m.QtyExpressions ?? Array.Empty<string>()
                }).ToList()
            }).ToList()
        };
        return System.Text.Json.JsonSerializer.Serialize(snapshot);
    }

    /// <summary>
    /// Checks number, title, deltas and base cost in that order and stops at the first failure with
    /// a message. Target is written only after every check passes, so a failed save leaves it
    /// untouched.
    /// </summary>
    public bool TrySave(ChangeOrderRow target)
    {
        if (SelectedLine != null && !SelectedLine.EsTitulo)
        {
            SelectedLine.SetMateriales(ActiveMateriales.Select(m => m.ToModel(SelectedLine.ItemId)));
        }

        var num    = Numero.Trim();
        var titulo = Titulo.Trim();

        if (string.IsNullOrWhiteSpace(num))
        {
            ValidationErrorMessage = "El número de orden o adicional es obligatorio.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(titulo))
        {
            ValidationErrorMessage = "El título es obligatorio.";
            return false;
        }

        decimal deltaVentaUf, deltaCostoUf, deltaGgUf, deltaUtUf;

        if (Lineas.Count > 0)
        {
            // Modo líneas: la fuente de verdad son los subtotales calculados
            deltaCostoUf = TotalAdicionalUf;
            // Each part is rounded separately to four places. Example: cost 10, GG 15 and profit
            // 10 give 1.5, 1.0 and a sale of 12.5.
            deltaGgUf = Math.Round(deltaCostoUf * (GastosGeneralesPct / 100m), 4);
            deltaUtUf = Math.Round(deltaCostoUf * (UtilidadPct / 100m), 4);

            deltaVentaUf = Math.Round(deltaCostoUf * (1m + (GastosGeneralesPct + UtilidadPct) / 100m), 4);
        }
        else
        {
            // Modo sin líneas (legacy/manual): parsear texto del textbox
            if (!ParseDecimal(DeltaVentaText, out var dvV))
            {
                ValidationErrorMessage = $"Delta venta inválido ({EtiquetaMoneda}).";
                return false;
            }
            if (!ParseDecimal(DeltaCostoText, out var dcC))
            {
                ValidationErrorMessage = $"Delta costo inválido ({EtiquetaMoneda}).";
                return false;
            }
            deltaVentaUf = ToUf(dvV);
            deltaCostoUf = ToUf(dcC);
            
            deltaGgUf = Math.Round(deltaCostoUf * (GastosGeneralesPct / 100m), 4);
            deltaUtUf = Math.Round(deltaCostoUf * (UtilidadPct / 100m), 4);
        }

        // This holds the value in display currency, not UF, until ToUf converts it when target is
        // written. A blank field means zero.
        decimal costoBaseUf = 0m;
        if (!string.IsNullOrWhiteSpace(CostoBaseText))
        {
            if (!ParseDecimal(CostoBaseText, out var cbV) || cbV < 0m)
            {
                ValidationErrorMessage = "Costo base: ingrese un número válido no negativo.";
                return false;
            }
            costoBaseUf = cbV;
        }

        target.Numero        = num;
        target.Titulo        = titulo;
        target.CreadoPor     = CreadoPor.Trim();
        // Siempre guardar en UF
        target.CostoBaseUf   = ToUf(costoBaseUf);
        target.Nota          = Nota.Trim();

        // Snapshot de márgenes — guardado junto a la OT para no alterar históricas
        target.GastosGeneralesPct = GastosGeneralesPct;
        target.UtilidadPct        = UtilidadPct;
        
        target.DeltaCostoUf           = deltaCostoUf;
        target.DeltaGastosGeneralesUf = deltaGgUf;
        target.DeltaUtilidadUf        = deltaUtUf;
        target.DeltaVentaUf           = deltaVentaUf;
        target.FechaModificacion      = AppClock.Now;

        // Guardar líneas y materiales
        target.Lineas.Clear();
        foreach (var lineVm in Lineas)
        {
            target.Lineas.Add(lineVm.ToModel());
        }

        return true;
    }

    // ── Helpers ────────────────────────────────────────────────

    /// <summary>
    /// Parsea un string en formato CL o Invariant a <see cref="decimal"/>.
    /// </summary>
    public static bool ParseDecimal(string? text, out decimal val)
    {
        // Blank input returns false with val 0. The literal markers "$" and "UF" are removed
        // case-sensitively before parsing.
        val = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Limpiar símbolos de moneda
        var clean = text.Trim()
            .Replace("$", "")
            .Replace("UF", "")
            .Trim();

        // A comma is read as invariant grouping only before exactly three digits, as in "1,234,567";
        // otherwise ("2,5") it is a Chilean decimal comma, left to es-CL below instead of giving 25.
        if (!Regex.IsMatch(clean, @",(?!\d{3}(?!\d))")
            && decimal.TryParse(clean, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out val))
            return true;

        // Fallback for Chilean notation, where the dot groups and the comma is decimal. "$
        // 1.234.567" fails the invariant parse (two dots) and gives 1234567 here, while "2,5"
        // gives 2.5.
        var cl = new System.Globalization.CultureInfo("es-CL");
        if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any, cl, out val))
            return true;

        return false;
    }

    /// <summary>
    /// Any edit to a required header field dismisses a pending validation message.
    /// </summary>
    partial void OnNumeroChanged(string value) => ClearError();

    partial void OnTituloChanged(string value) => ClearError();

    partial void OnCreadoPorChanged(string value) => ClearError();

    partial void OnNotaChanged(string value) => ClearError();

    /// <summary>
    /// Assigns only when a message is present, so ordinary typing does not raise an extra property
    /// change.
    /// </summary>
    private void ClearError()
    {
        if (ValidationErrorMessage is not null)
            ValidationErrorMessage = null;
    }
}
