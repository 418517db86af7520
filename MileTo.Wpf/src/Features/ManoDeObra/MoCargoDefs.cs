using System;
using System.Globalization;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.ManoDeObra;

/// <summary>Metadata de cada cargo.</summary>
public sealed class MoCargoDef
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Tag { get; set; } = "";
    /// <summary>
    /// Unlike the editor, this default is not clamped here; the card clamps it to 0..1 when it is
    /// built.
    /// </summary>
    public decimal FraccionObra { get; set; } = 1;
    public decimal SueldoBase { get; set; }
    public int DotPico { get; set; }
    public bool EsDirecta { get; set; }
}

/// <summary>Un card de un cargo: valores editables de Sueldo base y Fracción en obra, con cálculo reactivo.</summary>
public sealed class MoCargoEditorVm : ViewModelBase
{
    private readonly MoCargoDef def;
    private readonly Action onEditorChanged;
    private readonly Action<MoCargoEditorVm> onDelete;
    private decimal sueldoBase;
    private decimal fraccionObra;
    private decimal leyesPct;
    private string tag = "";
    private string nombre = "";

    public string Id { get; }
    public string Hint { get; }

    private string sueldoEditText = "0";
    private string fraccionEditText = "";

    public MoCargoEditorVm(MoCargoDef def, string hint, Action onEditorChanged, Action<MoCargoEditorVm> onDelete)
    {
        this.def = def;
        this.onEditorChanged = onEditorChanged;
        this.onDelete = onDelete;
        Id = def.Id;
        tag = def.Tag;
        nombre = def.Nombre;
        Hint = hint;
        sueldoBase = def.SueldoBase;
        sueldoEditText = FormatEdit(def.SueldoBase);
        // Clamped so a stored value outside 0..1 never reaches the cost label or the edit text.
        fraccionObra = ClampFraccion(def.FraccionObra);
        fraccionEditText = FormatFraccion(fraccionObra);
        DeleteCommand = new RelayCommand(() => onDelete(this), null);
    }

    /// <summary>La definición del cargo que este card edita.</summary>
    public MoCargoDef Def => def;
    public System.Windows.Input.ICommand DeleteCommand { get; }

    /// <summary>Renombrar: etiqueta (TAG) y etiqueta de fila (FUNCIÓN).</summary>
    public string Tag
    {
        get => tag;
        set
        {
            // Blank or whitespace input is ignored, so the previous tag stays and the definition
            // is never emptied.
            var v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v) || v == tag) return;
            // Writes through to the shared definition before notifying the host, so the host reads
            // the new tag.
            if (SetProperty(ref tag, v)) { def.Tag = v; onEditorChanged(); }
        }
    }

    public string Nombre
    {
        get => nombre;
        set
        {
            var v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v) || v == nombre) return;
            // Same rule as Tag: the definition is updated first, then the host is told.
            if (SetProperty(ref nombre, v)) { def.Nombre = v; onEditorChanged(); }
        }
    }

    public decimal SueldoBase => sueldoBase;
    public decimal FraccionObra => fraccionObra;

    /// <summary>Sueldo sin leyes sociales, entero editable.</summary>
    public string SueldoEditText
    {
        get => sueldoEditText;
        set
        {
            // Every keystroke is parsed, but the host is only notified when the parsed amount
            // actually changes; text with no digits parses to 0.
            if (!SetProperty(ref sueldoEditText, value ?? "")) return;
            // The label is not refreshed here; the host is expected to call UpdateConLeyes after
            // onEditorChanged.
            var next = ParseMoney(value);
            if (next == sueldoBase) return;
            sueldoBase = next;
            OnPropertyChanged(nameof(SueldoBase));
            onEditorChanged();
        }
    }

    /// <summary>Fracción en obra editable, como 0..1 o como porcentaje 0..100. Se almacena como 0..1.</summary>
    public string FraccionEditText
    {
        get => fraccionEditText;
        set
        {
            if (!SetProperty(ref fraccionEditText, value ?? "")) return;
            // An unparseable entry keeps the current fraction, so partial typing such as "0," does
            // not reset it.
            var next = ParseFraccion(value, fraccionObra);
            if (next == fraccionObra) return;
            fraccionObra = next;
            OnPropertyChanged(nameof(FraccionObra));
            // Recomputed with the last stored rate, because the social-charges rate itself did not
            // change.
            UpdateConLeyes(leyesPct);
            onEditorChanged();
        }
    }

    private string conLeyesLabel = "";
    public string ConLeyesLabel
    {
        get => conLeyesLabel;
        private set => SetProperty(ref conLeyesLabel, value);
    }

    /// <summary>Parsea sueldo y fracción tal cual están en pantalla, normaliza los textos y avisa al host.</summary>
    public void CommitEdit()
    {
        // Unlike the setters, this writes the backing fields directly so the typed text is
        // replaced by its normalized form, e.g. "1.250.000abc" becomes "1.250.000".
        sueldoBase = ParseMoney(sueldoEditText);
        sueldoEditText = FormatEdit(sueldoBase);
        fraccionObra = ParseFraccion(fraccionEditText, fraccionObra);
        fraccionEditText = FormatFraccion(fraccionObra);
        OnPropertyChanged(nameof(SueldoEditText));
        OnPropertyChanged(nameof(SueldoBase));
        OnPropertyChanged(nameof(FraccionEditText));
        OnPropertyChanged(nameof(FraccionObra));
        // Always notifies, even when nothing changed, so the host can recompute totals on commit.
        onEditorChanged();
    }

    public void UpdateConLeyes(decimal pct)
    {
        // Stored so a later fraction edit can rebuild the label without the host passing the rate
        // again.
        leyesPct = pct;
        // Example: 1.000.000 × 0,5 × (1 + 0,25) = 625.000, shown as "$ 625.000".
        var baseCost = sueldoBase * fraccionObra;
        ConLeyesLabel = "$ " + Math.Round(baseCost * (1m + pct)).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    }

    private static readonly CultureInfo ClCultura = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Texto editable del sueldo: entero con miles en formato es-CL.</summary>
    private static string FormatEdit(decimal n) => Math.Round(n).ToString("N0", ClCultura);

    /// <summary>Texto editable de la fracción: 2 decimales en formato es-CL.</summary>
    public static string FormatFraccion(decimal n) => n.ToString("N2", ClCultura);

    /// <summary>Fracción de obra acotada a 0..1.</summary>
    public static decimal ClampFraccion(decimal n) => Math.Clamp(n, 0m, 1m);

    /// <summary>Parsea una fracción tecleada (0..1 o porcentaje hasta 100); si no se puede, devuelve el respaldo.</summary>
    public static decimal ParseFraccion(string? raw, decimal fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // Commas become dots so "0,75" and "0.75" both parse; with the invariant culture a value
        // such as "1.000,5" turns into "1.000.5" and fails, returning the fallback.
        var s = raw.Trim().Replace("%", "").Trim().Replace(',', '.');
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return fallback;
        // Values above 1 and up to 100 are read as percentages, e.g. "85" → 0,85; values above 100
        // are clamped to 1. "1" stays 1, not 1%.
        if (v > 1m && v <= 100m) v /= 100m;
        return ClampFraccion(v);
    }

    /// <summary>Parsea un sueldo tecleado: solo se toman los dígitos.</summary>
    private static decimal ParseMoney(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        // Separators, signs and decimals are dropped, so "-1.234,56" reads as 123456; the result
        // is never negative.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // A digit string too long for decimal fails to parse and yields 0.
        if (!decimal.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return 0m;
        return Math.Max(0m, v);
    }
}

/// <summary>
/// Dato puro de metadata de un mes para el strip horizontal del Gantt: Numero, Fase y la dotación
/// DotDir/DotInd.
/// </summary>
public sealed class MoMesInfo
{
    public int Numero { get; init; }

    public string Fase { get; init; } = "";
    /// <summary>
    /// Only the exact lowercase value "peak" counts as the peak phase.
    /// </summary>
    public bool EsPeak => Fase == "peak";

    public int DotDir { get; init; }
    public int DotInd { get; init; }
    public int DotTotal => DotDir + DotInd;

    /// <summary>Costo total del mes.</summary>
    public decimal CostoTotal { get; init; }

    /// <summary>Costo del mes formateado.</summary>
    public string CostoStr { get; init; } = "";
}

/// <summary>Una barra del Gantt con labels de barra incluidos.</summary>
public sealed class MoChartBarVm
{
    public string Label { get; init; } = "";
    public double DirPct { get; init; }
    public double IndPct { get; init; }
    public string Tip { get; init; } = "";
}

/// <summary>
/// Fila de la tabla de dotación (sección 04) y del desglose inferior de costos (sección 08): un mismo
/// shape para cargos directos, subtotal directa, indirecta y total general.
/// </summary>
public sealed class MoTableRow
{
    public bool IsGroupHeader { get; init; }
    public bool IsSubtotal { get; init; }
    public bool IsGrandTotal { get; init; }
    public string GroupLabel { get; init; } = "";
    public string GroupBadge { get; init; } = "";
    /// <summary>
    /// Only "dir" or "ind" are expected; rows built without setting it default to directa.
    /// </summary>
    public string GroupBadgeType { get; init; } = "dir"; // "dir" | "ind" (solo Tabla 04)
    public string Tag { get; init; } = "";
    public string CargoId { get; init; } = "";
    public string Nombre { get; init; } = "";
    public bool EsDirecta { get; init; }
    public int DotPico { get; init; }
    public string DotacionStr { get; init; } = "";    // Tabla 04: dot. pico
    public string SueldoBaseStr { get; init; } = "";  // Tabla 04: sueldo base
    public decimal FraccionObra { get; init; } = 1;   // Tabla 04: fracción en obra
    public string FraccionStr { get; init; } = "";
    public string LeyesStr { get; init; } = "";       // Costos: leyes
    public string TotalMensualStr { get; init; } = ""; // Costos: costo + leyes
    /// <summary>
    /// Expected to hold one headcount per month, matching the Gantt months.
    /// </summary>
    public int[] Dotaciones { get; init; } = [];
    public string TotalStr { get; init; } = "";
}

/// <summary>Fila del desglose de costos y del resumen.</summary>
public sealed class MoCostRow
{
    public bool IsSubtotal { get; init; }
    public bool IsGrandTotal { get; init; }
    public string Label { get; init; } = "";
    public string Tag { get; init; } = "";
    public string BaseStr { get; init; } = "";
    public string LeyesStr { get; init; } = "";
    public string TotalStr { get; init; } = "";
    public string[] CostosStr { get; init; } = [];
    public string TotalFinalStr { get; init; } = "";
}
