/*
 * Drives a tabbed cost view: five CostoTabVm buttons choose which panel is visible, and
 * CostoViewTabsVm holds that choice plus every figure the panels bind to. Selection always goes
 * through the owner: a tab's command or its IsSelected setter calls Select, which marks each tab
 * silently and then sets Selected, whose setter raises all the Is* flags. Update is called with
 * fresh cost data. It rebuilds the composition groups and the concentration ranking, fills the
 * summary labels and then sets tab badges from the rebuilt collections. The line, row and legend
 * classes are init-only snapshots that take their origin colours from the shared OrigenFill
 * palette.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

public sealed class CostoTabVm : ViewModelBase
{
    /// <summary>
    /// Callback to the owner. SelectCommand and the IsSelected setter both route through it, so the
    /// owner decides the selection for every tab.
    /// </summary>
    private readonly Action<CostoTabKind> onSelect;
    private bool isSelected;
    private int count;
    /// <summary>
    /// Starts as "0" so the badge has text before the first SetCount.
    /// </summary>
    private string countLabel = "0";

    public CostoTabVm(CostoTabKind kind, string label, string glyph, Action<CostoTabKind> onSelect)
    {
        Kind = kind;
        Label = label;
        Glyph = glyph;
        this.onSelect = onSelect;
        // Executing the command does not touch isSelected here; the owner updates the flag through
        // SetSelectedSilent.
        SelectCommand = new RelayCommand(() => onSelect(Kind));
    }

    public CostoTabKind Kind { get; }
    public string Label { get; }
    public string Glyph { get; }
    public string CountLabel { get => countLabel; private set => SetProperty(ref countLabel, value); }
    public bool HasCount => count > 0;
    public RelayCommand SelectCommand { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Only a real change to true notifies the owner. Setting false just clears the flag.
            if (!SetProperty(ref isSelected, value)) return;
            if (value) onSelect(Kind);
        }
    }

    /// <summary>
    /// Changes the flag without calling onSelect, which lets the owner's Select loop over every tab
    /// without re-entering itself. No notification is raised when the value is unchanged.
    /// </summary>
    internal void SetSelectedSilent(bool value)
    {
        if (isSelected == value) return;
        isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>
    /// count has no notifying setter, so HasCount is raised by hand. Example: 1234 gives "1,234"
    /// under an en-US culture and HasCount true; 0 gives "0" and HasCount false.
    /// </summary>
    internal void SetCount(int value)
    {
        count = value;
        CountLabel = value.ToString("N0", CultureInfo.CurrentCulture);
        OnPropertyChanged(nameof(HasCount));
    }
}

public sealed class CostoSubFamilyLineVm
{
    public string Concepto { get; init; } = "";
    public string Explicacion { get; init; } = "";
    public string OrigenCode { get; init; } = "";
    public string OrigenHint { get; init; } = "";
    public string ImporteLabel { get; init; } = "";
    public string ImporteSecundario { get; init; } = "";
    public string PctLabel { get; init; } = "";
    public bool IsZero { get; init; }
    /// <summary>
    /// True for any non-empty secondary amount, so the view can hide an empty second line.
    /// </summary>
    public bool HasSecundario => ImporteSecundario.Length > 0;

    /// <summary>
    /// Brushes are rebuilt from OrigenCode on every read: full opacity for text and 0.14 for the
    /// chip behind it.
    /// </summary>
    public Brush OrigenForeground => CostoViewTabsVm.OrigenFill(OrigenCode, 1.0);
    public Brush OrigenBackground => CostoViewTabsVm.OrigenFill(OrigenCode, 0.14);
}

public sealed class CostoSubFamilyVm : ViewModelBase
{
    private bool isExpanded;

    public string Titulo { get; init; } = "";
    public string OrigenCode { get; init; } = "";
    public string OrigenHint { get; init; } = "";
    public string TotalLabel { get; init; } = "";
    public string TotalSecundario { get; init; } = "";
    public string PctLabel { get; init; } = "";
    public string DetalleLabel { get; init; } = "";
    public bool HasTotalSecundario => TotalSecundario.Length > 0;
    public ObservableCollection<CostoSubFamilyLineVm> Lineas { get; } = new();

    public Brush OrigenForeground => CostoViewTabsVm.OrigenFill(OrigenCode, 1.0);
    public Brush OrigenBackground => CostoViewTabsVm.OrigenFill(OrigenCode, 0.14);
    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (!SetProperty(ref isExpanded, value)) return;
            // Chevron is derived from isExpanded, so it is raised only when the flag really
            // changes.
            OnPropertyChanged(nameof(Chevron));
        }
    }
    public string Chevron => isExpanded ? "▾" : "▸";
}

public sealed class CostoConcentracionRowVm
{
    public int Puesto { get; init; }
    public string Familia { get; init; } = "";
    public string ImporteLabel { get; init; } = "";
    public string ShareLabel { get; init; } = "";
    /// <summary>
    /// Share is a fraction from 0 to 1 of the positive-family total; ShareLabel is the same value
    /// times 100.
    /// </summary>
    public double Share { get; init; }
}

public sealed class CostoOriginLegendVm
{
    public string Code { get; init; } = "";
    public string Hint { get; init; } = "";
    public Brush Foreground => CostoViewTabsVm.OrigenFill(Code, 1.0);
    public Brush Background => CostoViewTabsVm.OrigenFill(Code, 0.14);
}

public sealed class CostoViewTabsVm : ViewModelBase
{
    /// <summary>
    /// The order matters: Update addresses the tabs by index 0–4 in the order the constructor
    /// builds them.
    /// </summary>
    public ObservableCollection<CostoTabVm> Items { get; }

    /// <summary>
    /// Adds one entry per code in this fixed order, with each hint taken from DescripcionOrigen.
    /// </summary>
    private void BuildLegend()
    {
        foreach (var code in new[] { "CUB", "APU", "OC", "GLO", "COEF", "FAM", "NEG", "TRIB" })
            OrigenesLegend.Add(new CostoOriginLegendVm { Code = code, Hint = DescripcionOrigen(code) });
    }

    private CostoTabKind selected;

    public CostoViewTabsVm()
    {
        Items = new ObservableCollection<CostoTabVm>
        {
            new(CostoTabKind.Composicion, "Composición", "▦", Select),
            new(CostoTabKind.Cierre, "Márgenes y cierre", "◔", Select),
            new(CostoTabKind.Familias, "Familias", "▤", Select),
            new(CostoTabKind.MoViaticos, "M.O. y viáticos", "☷", Select),
            new(CostoTabKind.GastosOperacionales, "Gastos operacionales", "≡", Select)
        };
        // Marks the first tab without calling Select, so Selected keeps the enum's default value
        // until a tab is chosen.
        Items[0].SetSelectedSilent(true);
        BuildLegend();
    }

    public CostoTabKind Selected
    {
        get => selected;
        private set
        {
            // Reselecting the current tab returns here and raises none of the notifications.
            if (selected == value)
                return;

            selected = value;
            OnPropertyChanged(nameof(Selected));
            // Each Is* flag is computed from selected, so each must be raised here for its panel
            // to show or hide.
            OnPropertyChanged(nameof(IsComposicion));
            OnPropertyChanged(nameof(IsCierre));
            OnPropertyChanged(nameof(IsFamilias));
            OnPropertyChanged(nameof(IsMoViaticos));
            OnPropertyChanged(nameof(IsGastosOperacionales));
        }
    }

    public bool IsComposicion => selected == CostoTabKind.Composicion;
    public bool IsCierre => selected == CostoTabKind.Cierre;
    public bool IsFamilias => selected == CostoTabKind.Familias;
    public bool IsMoViaticos => selected == CostoTabKind.MoViaticos;
    public bool IsGastosOperacionales => selected == CostoTabKind.GastosOperacionales;

    /// <summary>
    /// Placeholders shown until the first Update; "—" marks a missing figure.
    /// </summary>
    private string costoProyectoLabel = "—";
    private string costoProyectoSub = "";
    private string ventaNetaLabel = "—";
    private string ventaNetaSub = "";
    private string totalOfertaConIvaLabel = "";
    private string diferenciaFactoresLabel = "—";
    private string diferenciaFactoresSub = "";
    private string concentracionLabel = "—";
    private string concentracionSub = "Sin familias de materiales";
    private string subFamiliaTotalLabel = "—";
    private string subFamiliaTotalSub = "";
    private string subFamiliaTotalPct = "";

    public ObservableCollection<CostoSubFamilyVm> SubFamilies { get; } = new();
    public ObservableCollection<CostoConcentracionRowVm> Concentracion { get; } = new();
    public ObservableCollection<CostoOriginLegendVm> OrigenesLegend { get; } = new();

    public string CostoProyectoLabel { get => costoProyectoLabel; private set => SetProperty(ref costoProyectoLabel, value); }
    public string CostoProyectoSub { get => costoProyectoSub; private set => SetProperty(ref costoProyectoSub, value); }
    public string VentaNetaLabel { get => ventaNetaLabel; private set => SetProperty(ref ventaNetaLabel, value); }
    public string TotalOfertaConIvaLabel { get => totalOfertaConIvaLabel; private set => SetProperty(ref totalOfertaConIvaLabel, value); }
    public bool HasTotalOfertaConIva { get => hasTotalOfertaConIva; private set => SetProperty(ref hasTotalOfertaConIva, value); }
    private bool hasTotalOfertaConIva;
    public string VentaNetaSub { get => ventaNetaSub; private set => SetProperty(ref ventaNetaSub, value); }
    public string DiferenciaFactoresLabel { get => diferenciaFactoresLabel; private set => SetProperty(ref diferenciaFactoresLabel, value); }
    public string DiferenciaFactoresSub { get => diferenciaFactoresSub; private set => SetProperty(ref diferenciaFactoresSub, value); }
    public string ConcentracionLabel { get => concentracionLabel; private set => SetProperty(ref concentracionLabel, value); }
    public string ConcentracionSub { get => concentracionSub; private set => SetProperty(ref concentracionSub, value); }
    public string SubFamiliaTotalLabel { get => subFamiliaTotalLabel; private set => SetProperty(ref subFamiliaTotalLabel, value); }
    public string SubFamiliaTotalSub { get => subFamiliaTotalSub; private set => SetProperty(ref subFamiliaTotalSub, value); }
    public string SubFamiliaTotalPct { get => subFamiliaTotalPct; private set => SetProperty(ref subFamiliaTotalPct, value); }
    private bool hasSubFamilies;
    public bool HasSubFamilies { get => hasSubFamilies; private set => SetProperty(ref hasSubFamilies, value); }

    /// <summary>
    /// Public entry for navigation from code; it takes the same path as a tab click.
    /// </summary>
    public void SelectTab(CostoTabKind kind) => Select(kind);

    private void Select(CostoTabKind kind)
    {
        // Each tab is set silently so none calls back into Select; only the tab whose Kind matches
        // ends up true.
        foreach (var b in Items)
            b.SetSelectedSilent(b.Kind == kind);
        Selected = kind;
    }

    public void Update(CostBreakdown cost, ProjectInfoRow project, IReadOnlyList<CostoFamiliaVm> familias, Func<decimal, string> money, Func<decimal, string> moneySecondary)
    {
        var lines = CostoBreakdownLineBuilder.BuildLines(cost, project);
        // TotalVentaUf is the denominator for every composition percentage, including the group
        // total below.
        var ventaBase = cost.TotalVentaUf;

        BuildSubFamilies(lines, ventaBase, money, moneySecondary);
        // The total row uses cost.CostoDirectoUf and is not summed from the groups just built.
        SubFamiliaTotalLabel = money(cost.CostoDirectoUf);
        SubFamiliaTotalSub = moneySecondary(cost.CostoDirectoUf);
        SubFamiliaTotalPct = Pct(cost.CostoDirectoUf, ventaBase);

        CostoProyectoLabel = money(cost.CostoProyectoUf);
        CostoProyectoSub = moneySecondary(cost.CostoProyectoUf);

        VentaNetaLabel = money(cost.TotalVentaNetoUf);
        VentaNetaSub = moneySecondary(cost.TotalVentaNetoUf);

        // Shown only when the project opts in, the gross total is positive and it differs from
        // net. Example: net 100 and gross 119 show "Total c/IVA: " plus money(119); gross 100
        // against net 100 hides the label.
        if (project.IncluirIvaEnTotal && cost.TotalVentaConIvaUf > 0 && cost.TotalVentaConIvaUf != cost.TotalVentaNetoUf)
        {
            HasTotalOfertaConIva = true;
            TotalOfertaConIvaLabel = "Total c/IVA: " + money(cost.TotalVentaConIvaUf);
        }
        else
        {
            HasTotalOfertaConIva = false;
            TotalOfertaConIvaLabel = "";
        }

        DiferenciaFactoresLabel = money(cost.DiferenciaFactoresUf);
        DiferenciaFactoresSub = moneySecondary(cost.DiferenciaFactoresUf);

        BuildConcentracion(familias, money);

        // Badges read the collections rebuilt above, so they must come after BuildSubFamilies and
        // BuildConcentracion. The Familias badge counts every family passed in, including
        // non-positive ones; tabs 3 and 4 get 0, so HasCount hides their badges.
        Items[0].SetCount(SubFamilies.Sum(f => f.Lineas.Count));
        Items[1].SetCount(CierreCount(lines));
        Items[2].SetCount(familias.Count);
        Items[3].SetCount(0);
        Items[4].SetCount(0);
    }

    /// <summary>
    /// Counts regular, non-zero lines after the first "total" line. Example: [A, total, B=5, C=0,
    /// total, D=3] gives 2 (B and D); a later "total" just keeps the flag set.
    /// </summary>
    private static int CierreCount(IReadOnlyList<CostoBreakdownLine> lines)
    {
        var inCierre = false;
        var count = 0;
        foreach (var line in lines)
        {
            if (line.Kind == "total")
            {
                inCierre = true;
                continue;
            }
            if (inCierre && line.Kind == "regular" && line.AmountUf != 0)
                count++;
        }
        return count;
    }

    private void BuildSubFamilies(IReadOnlyList<CostoBreakdownLine> lines, decimal ventaBase, Func<decimal, string> money, Func<decimal, string> moneySecondary)
    {
        SubFamilies.Clear();
        // Parallel arrays indexed like Composicion: the running sum and the detail rows for each
        // group.
        var totals = new decimal[Composicion.Length];
        var details = new List<CostoSubFamilyLineVm>[Composicion.Length];
        for (var i = 0; i < details.Length; i++)
            details[i] = new List<CostoSubFamilyLineVm>();

        foreach (var line in lines)
        {
            // Only lines before the first "total" belong to the composition; the lines after it
            // are the closing lines that CierreCount counts.
            if (line.Kind == "total") break;
            if (line.Kind != "regular") continue;
            var idx = IndexOfGroup(line.Label);
            // A regular line whose label matches no group prefix is dropped from both totals and
            // details.
            if (idx < 0) continue;

            totals[idx] += line.AmountUf;
            // Finds the line's own origin by label prefix, which can differ from its group's
            // origin: "Ferretería" is COEF inside the Materiales group tagged CUB. With no match,
            // the default pair has a null Value, giving "" and the "Origen no clasificado" hint.
            // No key is a prefix of another, so enumeration order cannot change the result.
            var code = OrigenDeLinea.FirstOrDefault(kv => line.Label.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            details[idx].Add(new CostoSubFamilyLineVm
            {
                Concepto = line.Label,
                Explicacion = line.Explanation,
                OrigenCode = code,
                OrigenHint = DescripcionOrigen(code),
                ImporteLabel = money(line.AmountUf),
                ImporteSecundario = moneySecondary(line.AmountUf),
                PctLabel = Pct(line.AmountUf, ventaBase),
                IsZero = line.AmountUf == 0
            });
        }

        // Every group is emitted even with no lines, so all four appear in Composicion order. An
        // empty group shows a zero total and "0 líneas"; a single line shows "1 línea".
        for (var i = 0; i < Composicion.Length; i++)
        {
            var g = new CostoSubFamilyVm
            {
                Titulo = Composicion[i].Title,
                OrigenCode = Composicion[i].Origen,
                OrigenHint = Composicion[i].OrigenHint,
                TotalLabel = money(totals[i]),
                TotalSecundario = moneySecondary(totals[i]),
                PctLabel = Pct(totals[i], ventaBase),
                DetalleLabel = details[i].Count == 1 ? "1 línea" : $"{details[i].Count} líneas"
            };
            foreach (var d in details[i])
                g.Lineas.Add(d);
            SubFamilies.Add(g);
        }

        // True only when at least one group received a line.
        HasSubFamilies = SubFamilies.Any(g => g.Lineas.Count > 0);
    }

    /// <summary>
    /// Returns the first group with a matching prefix (case-insensitive), or -1 when none matches.
    /// </summary>
    private static int IndexOfGroup(string label)
    {
        for (var i = 0; i < Composicion.Length; i++)
        {
            if (Composicion[i].Prefijos.Any(p => label.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return i;
        }
        return -1;
    }

    private void BuildConcentracion(IReadOnlyList<CostoFamiliaVm> familias, Func<decimal, string> money)
    {
        Concentracion.Clear();
        // Families with a non-positive TotalClp are left out of both the ranking and the
        // denominator.
        var ordered = familias.Where(f => f.TotalClp > 0).OrderByDescending(f => f.TotalClp).ToList();
        var total = ordered.Sum(f => f.TotalClp);
        // With nothing positive, the labels reset to their placeholders and Concentracion stays
        // empty.
        if (total <= 0)
        {
            ConcentracionLabel = "—";
            ConcentracionSub = "Sin familias de materiales";
            return;
        }

        // Example: families of 50, 30, 10 and 10 give a total of 100 and a top three summing to
        // 90. The label reads "90.0 %" and the sub "Top 3 · 90 % del material". With two families,
        // top.Count is 2 and the share is 100 %.
        var top = ordered.Take(3).ToList();
        for (var i = 0; i < top.Count; i++)
        {
            // The division is done in decimal and only then converted to double for Share.
            var share = (double)(top[i].TotalClp / total);
            Concentracion.Add(new CostoConcentracionRowVm
            {
                Puesto = i + 1,
                Familia = top[i].Familia,
                ImporteLabel = money(top[i].TotalClp),
                ShareLabel = (share * 100).ToString("N1", CultureInfo.CurrentCulture) + " %",
                Share = share
            });
        }

        var topTotal = top.Sum(f => f.TotalClp);
        var pct = topTotal / total;
        ConcentracionLabel = (pct * 100m).ToString("N1", CultureInfo.CurrentCulture) + " %";
        ConcentracionSub = $"Top {top.Count} · {pct * 100m:N0} % del material";
    }

    /// <summary>
    /// Example: 25 over 200 gives "12.5 %" (culture-formatted). A zero base gives "—" instead of
    /// dividing.
    /// </summary>
    private static string Pct(decimal monto, decimal baseUf)
    {
        if (baseUf == 0)
            return "—";
        return (monto / baseUf * 100m).ToString("N1", CultureInfo.CurrentCulture) + " %";
    }

    /// <summary>
    /// A null or unknown code falls back to the "Brush.Slate3" key; lookups ignore case.
    /// </summary>
    public static Brush OrigenFill(string? code, double opacity) =>
        CostoUiBrushes.Parse(OriginPalette.TryGetValue(code ?? "", out var b) ? b : "Brush.Slate3", opacity);

    private static string DescripcionOrigen(string? code) => code switch
    {
        "CUB" => "Partidas valorizadas desde la cubicación",
        "APU" => "Análisis de precios unitarios",
        "OC" => "Órdenes de cambio aprobadas",
        "GLO" => "Recargos globales del motor",
        "COEF" => "Coeficiente sobre materiales",
        "FAM" => "Factores de presentación por familia",
        "NEG" => "Descuentos negociados",
        "TRIB" => "Tributos e IVA",
        _ => "Origen no clasificado"
    };

    /// <summary>
    /// Array order is both the display order and the match priority in IndexOfGroup. Origen and
    /// OrigenHint describe the group as a whole, not its individual lines.
    /// </summary>
    private static readonly (string Title, string Origen, string OrigenHint, string[] Prefijos)[] Composicion =
    {
        ("Materiales", "CUB", "Cubicación y banco de precios", new[] { "Materiales", "Ferretería", "Mermas" }),
        ("Mano de obra", "CUB", "APU y módulo de mano de obra", new[] { "Mano de obra" }),
        ("Equipos", "APU", "Equipos y herramientas provenientes de APU", new[] { "Equipos", "Herramientas" }),
        ("Complementarios", "GLO", "Globales, subcontratos y órdenes de cambio", new[] { "Gastos operacionales", "Subcontratos", "Transporte", "Órdenes de cambio" })
    };

    /// <summary>
    /// Per-line origin, matched case-insensitively as a label prefix in BuildSubFamilies.
    /// </summary>
    private static readonly Dictionary<string, string> OrigenDeLinea = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Materiales"] = "CUB",
        ["Ferretería"] = "COEF",
        ["Mermas"] = "COEF",
        ["Mano de obra"] = "CUB",
        ["Equipos"] = "APU",
        ["Herramientas"] = "APU",
        ["Gastos operacionales"] = "GLO",
        ["Subcontratos"] = "CUB",
        ["Transporte"] = "GLO",
        ["Órdenes de cambio"] = "OC"
    };

    /// <summary>
    /// Maps origin codes to brush keys passed to CostoUiBrushes.Parse.
    /// </summary>
    private static readonly Dictionary<string, string> OriginPalette = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CUB"] = "Brush.Blue",
        ["APU"] = "Brush.Violet",
        ["OC"] = "Brush.Amber",
        ["GLO"] = "Brush.Slate",
        ["COEF"] = "Brush.Cyan",
        ["FAM"] = "Brush.Purple",
        ["NEG"] = "Brush.Pink",
        ["TRIB"] = "Brush.Red"
    };
}
