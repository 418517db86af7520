/*
 * Names every action a Cubicacion cell input can resolve to, from passing through or swallowing
 * it, through editing, focus, suggestion and autocomplete moves, to clipboard, row and partida
 * operations and the unidad, cantidad and sector picks.
 */
namespace MileTo.Wpf.Features.Cubicacion;

public enum CubicacionCellAction
{
    PassThrough,
    RunShortcut,
    Swallow,
    StartEdit,
    BeginEditing,
    ClearField,
    CancelStay,
    CancelAndFocusGrid,
    RevertAndFocusGrid,
    CommitAndMove,
    MoveFocus,
    InsertReference,
    CloseSuggestions,
    MoveSuggestion,
    ApplySuggestion,
    FocusHeader,
    Paste, Copy, Cut, ClearCells,
    AddRow, DeleteRows,
    DuplicateRow,
    InsertRow,
    AddPartida, DeletePartida, Save,
    ClearPartidaFilter, TogglePartidaTag,
    CloseAutocomplete, MoveAutocomplete, ApplyAutocomplete,
    CommitTypedCodigo, ApplyAutocompleteTab,
    OpenHoja,
    PickUnidadFromRow,
    PickUnidadIntoEditor,
    PickCantCell,
    PickSectorReference,
    BeginGridEdit,
    SectorPickArrow,
    FocusSectorSlot,
    FocusCodigoColumn,
    SectorEdge
}
