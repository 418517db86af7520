namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Immutable decision produced by <see cref="CubicacionGridCellInputPolicy"/> for a cell-navigation
/// keystroke. Carries enough context that the host simply executes it (no derived state).
/// </summary>
public readonly record struct CubicacionCellDecision(
    CubicacionCellAction Action,
    bool Handled = true,
    CubicacionMoveTarget Target = CubicacionMoveTarget.None,
    int RowIndex = 0,
    int Delta = 0,
    bool CommitEditBefore = false,
    bool FinalizeSectorPick = false)
{
    /// <summary>
    /// Default decision when the policy does not act: Handled is false so the host lets the grid
    /// process the key itself.
    /// </summary>
    public static CubicacionCellDecision Pass { get; } = new(CubicacionCellAction.PassThrough, Handled: false);

    /// <summary>
    /// Generic factory; Handled stays true and both edit flags stay false, so the host consumes the
    /// key.
    /// </summary>
    public static CubicacionCellDecision Of(
        CubicacionCellAction action,
        CubicacionMoveTarget target = CubicacionMoveTarget.None,
        int rowIndex = 0,
        int delta = 0) => new(action, Target: target, RowIndex: rowIndex, Delta: delta);

    /// <summary>Unconditional focus jump for the navigation chord.</summary>
    public static CubicacionCellDecision Go(CubicacionMoveTarget target) =>
        new(CubicacionCellAction.MoveFocus, Target: target);

    /// <summary>
    /// Consumes the key with no other effect, keeping the grid from acting on it.
    /// </summary>
    public static CubicacionCellDecision Swallow() =>
        new(CubicacionCellAction.Swallow);

    /// <summary>
    /// Delta is a signed step applied by the host, for example -1 or +1 through the suggestion list
    /// unless another action is passed.
    /// </summary>
    public static CubicacionCellDecision Move(int delta, CubicacionCellAction action = CubicacionCellAction.MoveSuggestion) =>
        new(action, Delta: delta);

    /// <summary>
    /// RowIndex names the row whose reference is inserted into the cell being edited.
    /// </summary>
    public static CubicacionCellDecision Reference(int rowIndex) =>
        new(CubicacionCellAction.InsertReference, RowIndex: rowIndex);
}
