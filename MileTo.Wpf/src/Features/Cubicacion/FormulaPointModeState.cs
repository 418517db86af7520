using System.Windows.Controls;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Point mode of the takeoff sheet: while a formula is being typed, the arrows or a click move a
/// target cell whose reference replaces the text typed after <see cref="PrefixLength"/>.
/// </summary>
internal sealed class FormulaPointModeState
{
    public DataGrid Grid { get; init; } = null!;
    public HojaCubicacionItemVm Item { get; init; } = null!;
    /// <summary>The box whose text receives the reference: the cell editor or the formula bar.</summary>
    public TextBox Editor { get; init; } = null!;
    public int EditRowIndex { get; init; }
    public int EditColIndex { get; init; }
    public int TargetRowIndex { get; set; }
    public int TargetColIndex { get; set; }
    /// <summary>Length of the editor text when point mode started; the text up to it is kept.</summary>
    public int PrefixLength { get; init; }
    public bool IsActive { get; set; }
    public bool IsFormulaBar { get; init; }
}
