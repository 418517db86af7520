/*
 * Holds an immutable snapshot of one cell input event: which source and key raised it, which
 * modifiers were held, and flags and counts describing the editor, suggestion, selection, sector,
 * unit and quantity state at that moment. Every member is an init-only property, so a snapshot is
 * filled once with an object initializer and never changes afterward.
 */
namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Being a record, it compares by value, so two snapshots with equal members are equal, and a with
/// expression yields a changed copy instead of altering this one.
/// </summary>
public sealed record CubicacionCellInput
{
    public CubicacionInputSource Source { get; init; }
    public CubicacionKey Key { get; init; }
    public CubicacionModifiers Modifiers { get; init; }
    public bool IgnoreShortcut { get; init; }
    public bool EditingField { get; init; }
    public bool FormulaMode { get; init; }
    public bool SuggestionsOpen { get; init; }
    public bool SuggestionsHaveSelection { get; init; }
    public int SelectionLength { get; init; }
    public int CaretIndex { get; init; }
    public int TextLength { get; init; }
    /// <summary>
    /// Defaults to -1 rather than 0, so an input that never sets it stays distinct from one naming
    /// position zero; ResolvedRefIndex, RowIndex and SectorSlot do the same.
    /// </summary>
    public int PickIndex { get; init; } = -1;
    public int ResolvedRefIndex { get; init; } = -1;
    public int RowCount { get; init; }
    public int RowIndex { get; init; } = -1;
    public bool HasSectorColumns { get; init; }
    public bool ReadOnly { get; init; }
    public bool GridEditing { get; init; }
    public bool ShortcutMatches { get; init; }
    public bool EventFromOutsideCell { get; init; }
    public bool QtyColumn { get; init; }
    public bool HasDeletableCells { get; init; }
    public int SelectedItemCount { get; init; }
    public int SelectedCellCount { get; init; }
    public bool SectorMatrixReady { get; init; }
    public bool SectorColumnActive { get; init; }
    public bool SectorPicking { get; init; }
    public bool CanStartSectorPick { get; init; }
    public bool FocusedEditorIsTextBox { get; init; }
    public int SectorSlot { get; init; } = -1;
    public bool OnCodigoColumn { get; init; }
    public bool PartidaFilterActive { get; init; }
    public bool FocusedIsTextBox { get; init; }
    public bool SelectedIsPartida { get; init; }
    public bool PasteAllowed { get; init; }
    public bool CanAddPartida { get; init; }
    public bool CanDeletePartida { get; init; }
    public bool AutocompleteOpen { get; init; }
    public bool AutocompleteHasItem { get; init; }
    public bool AutocompleteHasExplicitSelection { get; init; }
    public bool FirstIsExactMatch { get; init; }
    public int ClickCount { get; init; }
    public bool AltClickSector { get; init; }
    public bool UnidadActive { get; init; }
    public bool CantActive { get; init; }
    public bool ClickOnCantColumn { get; init; }
    public bool EditingUnidadCell { get; init; }
    public bool CanPickUnidadFromRow { get; init; }
    public bool SectorEditorClickOther { get; init; }
    public bool SectorFormulaArmed { get; init; }
    public bool CanPickSector { get; init; }
    public bool CellEditable { get; init; }
    public bool CellIsEditing { get; init; }
}
