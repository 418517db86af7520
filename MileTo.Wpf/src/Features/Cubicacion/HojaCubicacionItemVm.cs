/*
 * Keeps one takeoff item as rows of cell text and recomputes every cell on each change: a row's
 * Valores handler calls RefreshAllDisplays, which runs Evaluate over all rows and columns,
 * resolving references recursively with a per-pass cache and a cycle guard, and pushes displays,
 * row sums and the subtotal back into the rows. FromSaved loads under suspendRefresh and evaluates
 * once at the end.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// One item (partida) of the takeoff sheet: a small spreadsheet whose rows add their data columns
/// into Suma and whose Sumas add into <see cref="Subtotal"/>. Cells hold numbers or formulas of the
/// quantity dialect that reference other cells (=A1*B2, =SUMA(A1:C1)); they are evaluated with
/// <see cref="QuantityFormulaService"/>.
/// </summary>
public sealed class HojaCubicacionItemVm : ViewModelBase
{
    /// <summary>
    /// Evaluate visits every column of every row on each refresh, so a new item with its label row
    /// and one data row evaluates 800 cells per pass.
    /// </summary>
    public const int DefaultColumnCount = 400;

    /// <summary>
    /// Matches ranges like A1:C3, with spaces allowed around the colon; the look-arounds stop a
    /// match inside a longer name or number and skip a token directly followed by "(".
    /// </summary>
    private static readonly Regex RangeRegex = new(@"(?<![A-Za-z0-9_.])([A-Za-z]{1,3})(\d+)\s*:\s*([A-Za-z]{1,3})(\d+)(?![A-Za-z0-9_.(])", RegexOptions.Compiled);
    private static readonly Regex CellRefRegex = new(@"(?<![A-Za-z0-9_.])([A-Za-z]{1,3})(\d+)(?![A-Za-z0-9_.(])", RegexOptions.Compiled);

    private string codigo;
    private string titulo;
    private string unidad;
    private int columnCount;
    private decimal subtotal;
    private bool isCollapsed;
    private bool isPicked;
    private string? pickedTargetKey;
    /// <summary>
    /// While set, RefreshAllDisplays does nothing; FromSaved holds it for the whole load.
    /// </summary>
    private bool suspendRefresh;

    public HojaCubicacionItemVm(string codigo, string titulo, string unidad, int columns = DefaultColumnCount)
        : this(codigo, titulo, unidad, columns, addDefaultRows: true)
    {
    }

    private HojaCubicacionItemVm(string codigo, string titulo, string unidad, int columns, bool addDefaultRows)
    {
        this.codigo = codigo ?? "";
        this.titulo = titulo ?? "";
        this.unidad = unidad ?? "";
        columnCount = Math.Max(1, columns);
        if (addDefaultRows)
        {
            // The label row is Filas[0] here, so references count it: A1 is a label cell worth 0
            // and A2 is the first data row.
            AttachFila(new HojaCubicacionFilaVm(columnCount, isLabelRow: true));
            AttachFila(new HojaCubicacionFilaVm(columnCount));
        }
    }

    public string Id { get; private init; } = Guid.NewGuid().ToString("N");

    public int Orden { get; set; }

    public string Codigo { get => codigo; set => SetProperty(ref codigo, value ?? ""); }

    public string Titulo { get => titulo; set => SetProperty(ref titulo, value ?? ""); }

    public string Unidad { get => unidad; set => SetProperty(ref unidad, value ?? ""); }

    public ObservableCollection<HojaCubicacionFilaVm> Filas { get; } = new();

    public int ColumnCount
    {
        get => columnCount;
        private set => SetProperty(ref columnCount, value);
    }

    /// <summary>Sum of the Suma of every data row.</summary>
    public decimal Subtotal
    {
        get => subtotal;
        private set => SetProperty(ref subtotal, value);
    }

    public bool IsCollapsed { get => isCollapsed; set => SetProperty(ref isCollapsed, value); }

    public bool IsPicked { get => isPicked; set => SetProperty(ref isPicked, value); }

    public string? PickedTargetKey { get => pickedTargetKey; set => SetProperty(ref pickedTargetKey, value); }

    public void AddFila()
    {
        AttachFila(new HojaCubicacionFilaVm(columnCount));
        RefreshAllDisplays();
    }

    /// <summary>Removes a data row; the label row stays.</summary>
    public void RemoveFila(HojaCubicacionFilaVm fila)
    {
        // The label row and rows not in Filas are left alone; clearing Owner stops edits on the
        // detached row from refreshing this item.
        if (fila.IsLabelRow || !Filas.Remove(fila)) return;
        fila.Owner = null;
        RefreshAllDisplays();
    }

    public void AddColumn()
    {
        // Rows add the empty cell with their change handler detached, so no per-row refresh runs;
        // an empty cell changes no sum.
        foreach (var fila in Filas)
            fila.AddColumn();
        ColumnCount = columnCount + 1;
    }

    /// <summary>Evaluates every cell and updates the displays, the row sums and the subtotal.</summary>
    public void RefreshAllDisplays()
    {
        if (suspendRefresh) return;
        var grid = Evaluate();
        for (var r = 0; r < Filas.Count; r++)
            Filas[r].ApplyResult(grid.Rows[r].Cells, grid.Rows[r].Suma, grid.Rows[r].SumaDisplay);
        Subtotal = grid.Subtotal;
    }

    public static HojaCubicacionItemVm FromSaved(HojaCubicacionItem saved)
    {
        // Rows of 3 and 450 values give 450 columns, rows of 3 give 400, and no rows give 400
        // through DefaultIfEmpty.
        var columns = Math.Max(DefaultColumnCount, saved.Filas.Select(f => f.Valores.Count).DefaultIfEmpty(0).Max());
        var item = new HojaCubicacionItemVm(saved.Codigo, saved.Titulo, saved.Unidad, columns, addDefaultRows: false)
        {
            Id = string.IsNullOrWhiteSpace(saved.Id) ? Guid.NewGuid().ToString("N") : saved.Id,
            Orden = saved.Orden,
            IsPicked = saved.IsPicked,
            PickedTargetKey = saved.PickedTargetKey
        };
        item.suspendRefresh = true;
        foreach (var savedFila in saved.Filas)
        {
            var fila = new HojaCubicacionFilaVm(columns, savedFila.IsLabelRow)
            {
                Descripcion = savedFila.Descripcion,
                IsPicked = savedFila.IsPicked,
                PickedTargetKey = savedFila.PickedTargetKey
            };
            // The column count is at least every saved row's length, so the index is in range.
            for (var i = 0; i < savedFila.Valores.Count; i++)
                fila.Valores[i] = savedFila.Valores[i] ?? "";
            item.AttachFila(fila);
        }
        // An item saved with no data row gets one empty data row.
        if (!item.Filas.Any(f => !f.IsLabelRow))
            item.AttachFila(new HojaCubicacionFilaVm(columns));
        item.suspendRefresh = false;
        item.RefreshAllDisplays();
        return item;
    }

    /// <summary>Saved form; trailing empty cells of each row are not stored.</summary>
    public HojaCubicacionItem ToSaved() => new()
    {
        Id = Id,
        Orden = Orden,
        Codigo = codigo,
        Titulo = titulo,
        Unidad = unidad,
        IsPicked = isPicked,
        PickedTargetKey = pickedTargetKey,
        Filas = Filas.Select(f =>
        {
            var valores = f.Valores.ToList();
            // Only trailing blanks go, so inner blanks keep values in their columns: ["1", "",
            // "2", " "] is stored as ["1", "", "2"].
            while (valores.Count > 0 && string.IsNullOrWhiteSpace(valores[^1]))
                valores.RemoveAt(valores.Count - 1);
            return new HojaCubicacionFila
            {
                IsLabelRow = f.IsLabelRow,
                IsPicked = f.IsPicked,
                PickedTargetKey = f.PickedTargetKey,
                Descripcion = f.Descripcion,
                Valores = valores
            };
        }).ToList()
    };

    private void AttachFila(HojaCubicacionFilaVm fila)
    {
        fila.Owner = this;
        Filas.Add(fila);
    }

    private HojaCubicacionGridResult Evaluate()
    {
        // Each cell is computed at most once per pass; visiting holds the formula cells whose
        // references are still being resolved.
        var cache = new Dictionary<(int Row, int Col), HojaCubicacionCellResult>();
        var visiting = new HashSet<(int Row, int Col)>();

        HojaCubicacionCellResult Cell(int r, int c)
        {
            if (cache.TryGetValue((r, c), out var known)) return known;
            var fila = Filas[r];
            var raw = c < fila.Valores.Count ? (fila.Valores[c] ?? "").Trim() : "";
            HojaCubicacionCellResult result;
            // Label and empty cells are worth 0; a plain number shows its typed text rather than
            // FormatNumber's.
            if (fila.IsLabelRow || raw.Length == 0)
                result = new HojaCubicacionCellResult(0m, raw.Length > 0, "", raw);
            else if (!raw.StartsWith('=') && QuantityFormulaService.TryParseNumberLiteral(raw, out var number))
                result = new HojaCubicacionCellResult(number, true, "", raw);
            else if (!QuantityFormulaService.IsFormulaLike(raw))
                result = new HojaCubicacionCellResult(0m, false, "El valor no es un número.", raw);
            else if (!visiting.Add((r, c)))
                return new HojaCubicacionCellResult(0m, false, "Referencia circular.", "#CIRC");
            else
            {
                var expression = RangeRegex.Replace(raw, ExpandRange);
                var variables = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                HojaCubicacionCellResult? failedReference = null;
                foreach (Match m in CellRefRegex.Matches(expression))
                {
                    var col = HojaCubicacionColumns.DataColumnIndex(m.Groups[1].Value);
                    if (col < 0 || !int.TryParse(m.Groups[2].Value, out var rowNumber)) continue;
                    var row = rowNumber - 1;
                    // Re-entering a cell still in visiting returns #CIRC uncached: with A2 "=B2"
                    // and B2 "=A2", B2 reaches A2, gets #CIRC and is cached as failed, and A2 then
                    // fails through B2. Rows or columns out of range, A0 included, count as 0.
                    var referenced = row >= 0 && row < Filas.Count && col < columnCount ? Cell(row, col) : null;
                    // A reference to a formula that failed (#ERROR, #CIRC) fails too, as in a spreadsheet.
                    if (referenced is { Success: false } && referenced.DisplayText.StartsWith('#'))
                        failedReference ??= referenced;
                    variables[m.Value] = referenced?.Value ?? 0m;
                }
                // Leaving visiting here lets a later reference on another path read the cached
                // result instead of being taken as circular.
                visiting.Remove((r, c));
                var evaluated = QuantityFormulaService.Evaluate(expression, variables);
                if (failedReference is not null)
                    result = new HojaCubicacionCellResult(0m, false, failedReference.Error, failedReference.DisplayText);
                else if (evaluated.Success)
                    result = new HojaCubicacionCellResult(evaluated.Value, true, "", FormatNumber(evaluated.Value));
                else if (!raw.StartsWith('='))
                    // Text that only looks like a formula (a note such as "tramo A") is shown as typed.
                    result = new HojaCubicacionCellResult(0m, false, evaluated.Error ?? "", raw);
                else
                    result = new HojaCubicacionCellResult(0m, false, evaluated.Error ?? "", "#ERROR");
            }
            cache[(r, c)] = result;
            return result;
        }

        var rows = new List<HojaCubicacionRowResult>(Filas.Count);
        var total = 0m;
        for (var r = 0; r < Filas.Count; r++)
        {
            var cells = new List<HojaCubicacionCellResult>(columnCount);
            var sum = 0m;
            var hasNumber = false;
            for (var c = 0; c < columnCount; c++)
            {
                var cell = Cell(r, c);
                cells.Add(cell);
                // With A2 "2" and B2 "=A2*3" the row's Suma is 2 + 6 = 8: a formula's value counts
                // alongside the cells it reads.
                if (Filas[r].IsLabelRow || !cell.Success || cell.DisplayText.Length == 0) continue;
                sum += cell.Value;
                hasNumber = true;
            }
            rows.Add(new HojaCubicacionRowResult(cells, sum, hasNumber ? FormatNumber(sum) : ""));
            if (!Filas[r].IsLabelRow) total += sum;
        }
        return new HojaCubicacionGridResult(rows, total);
    }

    /// <summary>A1:B2 becomes A1;A2;B1;B2, the argument list the dialect's functions take.</summary>
    private static string ExpandRange(Match m)
    {
        int c1 = HojaCubicacionColumns.DataColumnIndex(m.Groups[1].Value), c2 = HojaCubicacionColumns.DataColumnIndex(m.Groups[3].Value);
        if (c1 < 0 || c2 < 0 || !int.TryParse(m.Groups[2].Value, out var r1) || !int.TryParse(m.Groups[4].Value, out var r2))
            return m.Value;
        // Cells are listed column by column, with the corners in any order: B3:A2 becomes
        // A2;A3;B2;B3.
        var refs = new List<string>();
        for (var c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
            for (var r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                refs.Add(HojaCubicacionColumns.DataColumnLetter(c) + r.ToString(CultureInfo.InvariantCulture));
        return string.Join(";", refs);
    }

    /// <summary>
    /// 1.23456 gives "1.2346" and 2.50 gives "2.5", with the current culture's decimal separator.
    /// </summary>
    private static string FormatNumber(decimal value) => value.ToString("0.####", CultureInfo.CurrentCulture);
}
