/*
 * Key and mouse events are routed by their source to one handler per kind of control, and each
 * handler returns a CubicacionCellDecision naming the action, a move target and up to two integers
 * for row or slot. A header field's handler chains helpers in priority order: a helper whose
 * result has Action PassThrough is treated as unhandled, and the next helper is tried. The grid
 * handler layers guards, the header escape, shortcuts, clipboard, Tab routing, sector-matrix
 * handling and then row commands. Small helpers compute caret tests and clamped reference indexes
 * from the numbers the view supplies. No state is kept between calls.
 */
namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// Keyboard decision table for the costing grid (Sheets/Excel data-entry behavior).
/// Pure logic: given what happened (<see cref="CubicacionCellInput"/>) it returns what the view must
/// do (<see cref="CubicacionCellDecision"/>). No WPF, no lookups — the view collects the facts and
/// performs the action, which keeps every branch directly testable.
/// </summary>
public static class CubicacionCellSession
{
    /// <summary>
    /// Entry point. Each source maps to exactly one handler, and an unknown source yields Pass. The
    /// Observación header skips the navigation layer that Unidad and Cant have and goes straight to
    /// the shared field behavior.
    /// </summary>
    public static CubicacionCellDecision Decide(CubicacionCellInput input) => input.Source switch
    {
        CubicacionInputSource.UnidadHeader => DecideUnidad(input),
        CubicacionInputSource.CantHeader => DecideCant(input),
        CubicacionInputSource.ObservacionHeader => DecideFieldChrome(input),
        CubicacionInputSource.PartidaCodigo => DecidePartidaBox(input, toDescription: true),
        CubicacionInputSource.PartidaDescripcion => DecidePartidaBox(input, toDescription: false),
        CubicacionInputSource.PartidasPanel => DecidePartidasPanel(input),
        CubicacionInputSource.Grid => DecideGrid(input),
        CubicacionInputSource.CodigoEditor => DecideCodigoEditor(input),
        CubicacionInputSource.Shell => DecideShell(input),
        CubicacionInputSource.ResourceClick => DecideClick(input),
        _ => CubicacionCellDecision.Pass,
    };

    /// <summary>
    /// Priority order for the Unidad header: the open suggestion popup, then Escape, then arrow,
    /// Enter and Tab navigation, then the shared field behavior. Checking the popup first makes
    /// Escape close the popup instead of cancelling the edit.
    /// </summary>
    private static CubicacionCellDecision DecideUnidad(CubicacionCellInput input)
    {
        if (input.SuggestionsOpen)
        {
            // Enter or Tab with no highlighted suggestion comes back as Pass here, so it falls
            // through to navigation and commits to the Cant header.
            var popup = DecideSuggestionPopup(input);
            if (popup.Action != CubicacionCellAction.PassThrough) return popup;
        }

        if (input.Key == CubicacionKey.Escape)
            return CubicacionCellDecision.Of(CubicacionCellAction.CancelStay, CubicacionMoveTarget.None, 0);

        var nav = DecideUnidadNavigation(input);
        if (nav.Action != CubicacionCellAction.PassThrough) return nav;

        return DecideFieldChrome(input);
    }

    /// <summary>
    /// Cant has no suggestion popup, so only navigation and then the shared field behavior apply.
    /// </summary>
    private static CubicacionCellDecision DecideCant(CubicacionCellInput input)
    {
        var nav = DecideCantNavigation(input);
        if (nav.Action != CubicacionCellAction.PassThrough) return nav;

        return DecideFieldChrome(input);
    }

    /// <summary>
    /// Up and Down move the highlight by one step. The when clause covers both Enter and Tab, so
    /// either one applies only when a suggestion is selected.
    /// </summary>
    private static CubicacionCellDecision DecideSuggestionPopup(CubicacionCellInput input) => input.Key switch
    {
        CubicacionKey.Down => CubicacionCellDecision.Move(1, CubicacionCellAction.MoveSuggestion),
        CubicacionKey.Up => CubicacionCellDecision.Move(-1, CubicacionCellAction.MoveSuggestion),
        CubicacionKey.Enter or CubicacionKey.Tab when input.SuggestionsHaveSelection =>
            CubicacionCellDecision.Of(CubicacionCellAction.ApplySuggestion, CubicacionMoveTarget.None, 0),
        CubicacionKey.Escape => CubicacionCellDecision.Of(CubicacionCellAction.CloseSuggestions, CubicacionMoveTarget.None, 0),
        _ => CubicacionCellDecision.Pass,
    };

    /// <summary>
    /// In formula mode the vertical arrows pick a row reference instead of leaving the field.
    /// Outside formula mode, Down commits into the grid's Unidad column and Up is swallowed instead
    /// of passed on.
    /// </summary>
    private static CubicacionCellDecision DecideUnidadNavigation(CubicacionCellInput input) => input.Key switch
    {
        CubicacionKey.Enter or CubicacionKey.Tab => Commit(CubicacionMoveTarget.CantHeader),
        CubicacionKey.Right => input.FormulaMode
            ? Commit(CubicacionMoveTarget.CantHeader)
            : (CaretInside(input) ? CubicacionCellDecision.Pass : Commit(CubicacionMoveTarget.CantHeader)),
        CubicacionKey.Left => input.FormulaMode
            ? CubicacionCellDecision.Swallow()
            : CubicacionCellDecision.Pass,
        CubicacionKey.Down => input.FormulaMode
            ? CubicacionCellDecision.Reference(NextIndex(input, 1))
            : Commit(CubicacionMoveTarget.GridUnidad),
        CubicacionKey.Up => input.FormulaMode
            ? CubicacionCellDecision.Reference(NextIndex(input, -1))
            : CubicacionCellDecision.Swallow(),
        _ => CubicacionCellDecision.Pass,
    };

    /// <summary>
    /// A non-negative PickIndex means a row reference is being picked. Horizontal arrows are then
    /// swallowed so they do not leave the field, and Enter carries the picked row.
    /// </summary>
    private static CubicacionCellDecision DecideCantNavigation(CubicacionCellInput input)
    {
        var picking = input.PickIndex >= 0;
        return input.Key switch
        {
            CubicacionKey.Tab when input.Modifiers.HasFlag(CubicacionModifiers.Shift) =>
                Commit(CubicacionMoveTarget.UnidadHeader),
            CubicacionKey.Tab =>
                Commit(input.HasSectorColumns ? CubicacionMoveTarget.GridFirstSector : CubicacionMoveTarget.ObservacionHeader),
            CubicacionKey.Left when picking => CubicacionCellDecision.Swallow(),
            CubicacionKey.Left => CaretInsideBackward(input)
                ? CubicacionCellDecision.Pass
                : CubicacionCellDecision.Go(CubicacionMoveTarget.UnidadHeader),
            CubicacionKey.Right when picking => CubicacionCellDecision.Swallow(),
            CubicacionKey.Right => CaretInside(input)
                ? CubicacionCellDecision.Pass
                : Commit(input.HasSectorColumns ? CubicacionMoveTarget.GridFirstSector : CubicacionMoveTarget.ObservacionHeader),
            CubicacionKey.Down when !input.FormulaMode && !picking =>
                Commit(CubicacionMoveTarget.GridCant),
            CubicacionKey.Down => CubicacionCellDecision.Reference(NextIndex(input, 1)),
            CubicacionKey.Up when !input.FormulaMode && !picking => CubicacionCellDecision.Swallow(),
            CubicacionKey.Up => CubicacionCellDecision.Reference(NextIndex(input, -1)),
            CubicacionKey.Enter =>
                Commit(CubicacionMoveTarget.GridCodigo, picking ? input.PickIndex : 0),
            CubicacionKey.Escape =>
                CubicacionCellDecision.Of(CubicacionCellAction.CancelAndFocusGrid, CubicacionMoveTarget.GridCodigo, 0),
            _ => CubicacionCellDecision.Pass,
        };
    }

    /// <summary>
    /// Shared behavior for all three header fields, checked in this order: F2, Escape, Enter,
    /// clearing, arrows, then begin editing. Every branch that is not taken returns Pass.
    /// </summary>
    private static CubicacionCellDecision DecideFieldChrome(CubicacionCellInput input)
    {
        if (input.Key == CubicacionKey.F2)
            return CubicacionCellDecision.Of(CubicacionCellAction.StartEdit, CubicacionMoveTarget.None, 0);
        if (input.Key == CubicacionKey.Escape)
            return CubicacionCellDecision.Of(CubicacionCellAction.CancelStay, CubicacionMoveTarget.None, 0);
        if (input.Key == CubicacionKey.Enter)
            return Commit(EnterTarget(input));

        // Delete/Backspace on a cell that is only being viewed clears its content.
        if (!input.EditingField && input.Key is CubicacionKey.Delete or CubicacionKey.Backspace)
        {
            return CubicacionCellDecision.Of(CubicacionCellAction.ClearField, CubicacionMoveTarget.None, 0);
        }

        // Arrows are handled here when the modifiers are exactly Control, or when the field is
        // only being viewed. Plain arrows while editing therefore keep moving the caret.
        if ((input.Modifiers == CubicacionModifiers.Control || !input.EditingField)
            && input.Key is CubicacionKey.Left or CubicacionKey.Right)
        {
            var arrow = DecideFieldArrow(input);
            if (arrow.Action != CubicacionCellAction.PassThrough) return arrow;
        }

        // Any other key on a cell that is only being viewed (even while the box has keyboard focus,
        // e.g. right after pressing Tab) first turns the value into an editing textbox, so the key —
        // typically a continuation of a number — is typed into it instead of triggering shortcuts.
        if (!IsChromeKey(input.Key) && !input.EditingField)
            return new CubicacionCellDecision(CubicacionCellAction.BeginEditing, false, CubicacionMoveTarget.None, 0, 0, false, false);

        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// Enter from Observación has no target, so it commits with MoveTarget None.
    /// </summary>
    private static CubicacionMoveTarget EnterTarget(CubicacionCellInput input) => input.Source switch
    {
        CubicacionInputSource.UnidadHeader => CubicacionMoveTarget.CantHeader,
        CubicacionInputSource.CantHeader => CubicacionMoveTarget.GridCodigo,
        _ => CubicacionMoveTarget.None,
    };

    /// <summary>
    /// Only the Cant → sector/Observación move commits; the other three moves use Go.
    /// </summary>
    private static CubicacionCellDecision DecideFieldArrow(CubicacionCellInput input)
    {
        if (input.Source == CubicacionInputSource.UnidadHeader && input.Key == CubicacionKey.Right)
            return CubicacionCellDecision.Go(CubicacionMoveTarget.CantHeader);
        if (input.Source == CubicacionInputSource.CantHeader && input.Key == CubicacionKey.Left)
            return CubicacionCellDecision.Go(CubicacionMoveTarget.UnidadHeader);
        if (input.Source == CubicacionInputSource.CantHeader && input.Key == CubicacionKey.Right)
            return Commit(input.HasSectorColumns ? CubicacionMoveTarget.GridFirstSector : CubicacionMoveTarget.ObservacionHeader);
        if (input.Source == CubicacionInputSource.ObservacionHeader && input.Key == CubicacionKey.Left)
            return CubicacionCellDecision.Go(CubicacionMoveTarget.CantHeader);
        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// Both partida boxes share this handler. Enter moves from the code box to the description box,
    /// then from the description box to the Unidad header.
    /// </summary>
    private static CubicacionCellDecision DecidePartidaBox(CubicacionCellInput input, bool toDescription) =>
        input.Key switch
        {
            CubicacionKey.Enter => Commit(toDescription ? CubicacionMoveTarget.PartidaDescripcion : CubicacionMoveTarget.UnidadHeader),
            CubicacionKey.Escape => CubicacionCellDecision.Of(CubicacionCellAction.RevertAndFocusGrid, CubicacionMoveTarget.Grid, 0),
            _ => CubicacionCellDecision.Pass,
        };

    /// <summary>
    /// Modifiers are read with HasFlag, so Ctrl+Shift+Plus still adds a partida, while deleting
    /// requires Shift to be absent.
    /// </summary>
    private static CubicacionCellDecision DecidePartidasPanel(CubicacionCellInput input)
    {
        var ctrl = input.Modifiers.HasFlag(CubicacionModifiers.Control);
        var alt = input.Modifiers.HasFlag(CubicacionModifiers.Alt);
        var shift = input.Modifiers.HasFlag(CubicacionModifiers.Shift);

        // Escape is handled here only while a filter is active; otherwise it passes on.
        if (input.Key == CubicacionKey.Escape && input.PartidaFilterActive)
            return CubicacionCellDecision.Of(CubicacionCellAction.ClearPartidaFilter, CubicacionMoveTarget.None, 0);

        if (ctrl && !alt && input.Key == CubicacionKey.Plus)
            return CubicacionCellDecision.Of(CubicacionCellAction.AddPartida, CubicacionMoveTarget.None, 0);
        if (ctrl && !alt && !shift && input.Key == CubicacionKey.Minus)
            return CubicacionCellDecision.Of(CubicacionCellAction.DeletePartida, CubicacionMoveTarget.None, 0);

        // The drill-filter under the tree must not swallow the Space of a toggle gesture.
        if (!ctrl && !alt && input.Key == CubicacionKey.Space && !input.FocusedIsTextBox && input.SelectedIsPartida)
            return CubicacionCellDecision.Of(CubicacionCellAction.TogglePartidaTag, CubicacionMoveTarget.None, 0);

        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// Escape is always answered first. Every other key becomes RunShortcut unless IgnoreShortcut
    /// is set, so the explicit bindings below apply only in that case.
    /// </summary>
    private static CubicacionCellDecision DecideShell(CubicacionCellInput input)
    {
        if (input.Key == CubicacionKey.Escape)
            return CubicacionCellDecision.Of(CubicacionCellAction.CloseAutocomplete, CubicacionMoveTarget.None, 0);

        if (!input.IgnoreShortcut)
            return CubicacionCellDecision.Of(CubicacionCellAction.RunShortcut, CubicacionMoveTarget.None, 0);

        var ctrl = input.Modifiers.HasFlag(CubicacionModifiers.Control);
        var alt = input.Modifiers.HasFlag(CubicacionModifiers.Alt);
        var shift = input.Modifiers.HasFlag(CubicacionModifiers.Shift);
        var noneModifier = input.Modifiers == CubicacionModifiers.Control;

        // Add and delete depend on the view's CanAddPartida and CanDeletePartida facts and pass
        // when these are false. Save and paste need the modifiers to be exactly Control.
        if (ctrl && !alt && (input.Key == CubicacionKey.Plus || (shift && input.Key is CubicacionKey.Plus)))
        {
            return input.CanAddPartida
                ? CubicacionCellDecision.Of(CubicacionCellAction.AddPartida, CubicacionMoveTarget.None, 0)
                : CubicacionCellDecision.Pass;
        }
        if (ctrl && !alt && !shift && input.Key == CubicacionKey.Minus)
        {
            return input.CanDeletePartida
                ? CubicacionCellDecision.Of(CubicacionCellAction.DeletePartida, CubicacionMoveTarget.None, 0)
                : CubicacionCellDecision.Pass;
        }
        if (noneModifier && input.Key == CubicacionKey.S)
            return CubicacionCellDecision.Of(CubicacionCellAction.Save, CubicacionMoveTarget.None, 0);
        if (noneModifier && input.Key == CubicacionKey.V)
        {
            return input.PasteAllowed
                ? CubicacionCellDecision.Of(CubicacionCellAction.Paste, CubicacionMoveTarget.None, 0)
                : CubicacionCellDecision.Pass;
        }

        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// Processing order: guards, header escape, shortcut, clipboard, clearing, Tab routing, sector
    /// matrix, and finally row commands. The first branch that returns wins.
    /// </summary>
    private static CubicacionCellDecision DecideGrid(CubicacionCellInput input)
    {
        // Keys from an editor inside the cell, or typed while the autocomplete is open, are left
        // entirely to the editor handlers.
        if (input.EventFromOutsideCell || input.AutocompleteOpen)
            return CubicacionCellDecision.Pass;

        // Excel: Up on the first row continues past the headers into the partida field that the
        // grid scope is partitioned by (quantity column → Cant, unit/description → Unidad).
        if (!input.GridEditing && input.Key == CubicacionKey.Up
            && input.Modifiers == CubicacionModifiers.None && input.RowIndex <= 0)
        {
            return CubicacionCellDecision.Of(CubicacionCellAction.FocusHeader,
                input.QtyColumn ? CubicacionMoveTarget.CantHeader : CubicacionMoveTarget.UnidadHeader, 0);
        }

        // Once a shortcut is to run, no grid binding below applies. The sixth argument is true
        // only when editing and the shortcut matches.
        if (!input.IgnoreShortcut)
            return new CubicacionCellDecision(CubicacionCellAction.RunShortcut, true, CubicacionMoveTarget.None, 0, 0,
                input.GridEditing && input.ShortcutMatches, false);

        if (!input.GridEditing && input.Modifiers == CubicacionModifiers.Control && input.Key == CubicacionKey.V)
            return CubicacionCellDecision.Of(CubicacionCellAction.Paste, CubicacionMoveTarget.None, 0);
        if (!input.GridEditing && input.Modifiers == CubicacionModifiers.Control && input.Key == CubicacionKey.C)
            return CubicacionCellDecision.Of(CubicacionCellAction.Copy, CubicacionMoveTarget.None, 0);
        if (!input.GridEditing && input.Modifiers == CubicacionModifiers.Control && input.Key == CubicacionKey.X)
            return CubicacionCellDecision.Of(CubicacionCellAction.Cut, CubicacionMoveTarget.None, 0);
        // Delete and Backspace clear cells here regardless of modifiers, as long as something is
        // deletable.
        if (!input.GridEditing && input.Key is CubicacionKey.Delete or CubicacionKey.Backspace
            && input.HasDeletableCells)
        {
            return CubicacionCellDecision.Of(CubicacionCellAction.ClearCells, CubicacionMoveTarget.None, 0);
        }

        // Tab from the Código column goes to Cant on the same row when there are no sector columns
        // and no sector matrix. Otherwise it targets sector slot 0 of that row.
        if (!input.GridEditing && input.Key == CubicacionKey.Tab
            && input.OnCodigoColumn && !input.Modifiers.HasFlag(CubicacionModifiers.Shift))
        {
            if (!input.HasSectorColumns && !input.SectorMatrixReady)
                return Commit(CubicacionMoveTarget.GridCant, input.RowIndex);
            return CubicacionCellDecision.Of(CubicacionCellAction.FocusSectorSlot, CubicacionMoveTarget.None, input.RowIndex, 0);
        }
        // Shift+Tab from the first sector slot returns to Código on the same row.
        if (!input.GridEditing && input.Key == CubicacionKey.Tab && input.SectorSlot == 0
            && input.Modifiers.HasFlag(CubicacionModifiers.Shift))
        {
            return CubicacionCellDecision.Of(CubicacionCellAction.FocusCodigoColumn, CubicacionMoveTarget.None, input.RowIndex, 0);
        }

        // With a sector matrix, arrows that pick a reference win first. Ctrl+Left and Ctrl+Right
        // come next, and only after that the row commands.
        if (input.SectorMatrixReady)
        {
            if (IsSectorPickArrow(input))
                return CubicacionCellDecision.Of(CubicacionCellAction.SectorPickArrow, CubicacionMoveTarget.None, 0, ArrowDelta(input.Key));

            var ctrl = DecideSectorCtrl(input);
            var result = ctrl.Action == CubicacionCellAction.PassThrough ? DecideGridCommands(input) : ctrl;
            if (input.SectorPicking)
            {
                // The decision is copied with the flag set, so the value from the decide helpers is
                // never changed in place.
                return result with { FinalizeSectorPick = true };
            }
            return result;
        }

        return DecideGridCommands(input);
    }

    /// <summary>
    /// Only Ctrl+Left and Ctrl+Right with exactly Control are handled. A slot below 0 means no
    /// sector slot is focused, so anything beyond the Código-column case passes.
    /// </summary>
    private static CubicacionCellDecision DecideSectorCtrl(CubicacionCellInput input)
    {
        if (input.Modifiers != CubicacionModifiers.Control || input.Key is not (CubicacionKey.Left or CubicacionKey.Right))
            return CubicacionCellDecision.Pass;

        if (input.Key == CubicacionKey.Right && input.OnCodigoColumn)
            return CubicacionCellDecision.Of(CubicacionCellAction.FocusSectorSlot, CubicacionMoveTarget.None, 0);
        if (input.SectorSlot < 0)
            return CubicacionCellDecision.Pass;
        if (input.Key == CubicacionKey.Left && input.SectorSlot == 0)
            return CubicacionCellDecision.Of(CubicacionCellAction.FocusCodigoColumn, CubicacionMoveTarget.None, 0);

        // From any slot except the Ctrl+Left case at slot 0, the edge move carries its direction
        // as ±1.
        var delta = input.Key == CubicacionKey.Right ? 1 : -1;
        return new CubicacionCellDecision(CubicacionCellAction.SectorEdge, true, CubicacionMoveTarget.None, 0, delta, true, false);
    }

    /// <summary>
    /// Modifiers are compared exactly, so Ctrl+Shift+N does not add a row.
    /// </summary>
    private static CubicacionCellDecision DecideGridCommands(CubicacionCellInput input)
    {
        var none = input.Modifiers == CubicacionModifiers.None;
        var ctrl = input.Modifiers == CubicacionModifiers.Control;

        if (!input.GridEditing && (input.Key == CubicacionKey.Insert && none || input.Key == CubicacionKey.N && ctrl))
            return CubicacionCellDecision.Of(CubicacionCellAction.AddRow, CubicacionMoveTarget.None, 0);
        // With no modifier, Delete or Backspace returns Swallow rather than Pass when nothing is
        // deletable.
        if (!input.GridEditing && input.Key is CubicacionKey.Delete or CubicacionKey.Backspace && none)
        {
            return input.HasDeletableCells
                ? CubicacionCellDecision.Of(CubicacionCellAction.ClearCells, CubicacionMoveTarget.None, 0)
                : CubicacionCellDecision.Swallow();
        }
        if (!input.GridEditing && input.Key == CubicacionKey.D && ctrl)
        {
            // Duplicating needs at most one selected item and at most one selected cell; any
            // larger selection is swallowed.
            return input.SelectedItemCount <= 1 && input.SelectedCellCount <= 1
                ? CubicacionCellDecision.Of(CubicacionCellAction.DuplicateRow, CubicacionMoveTarget.None, 0)
                : CubicacionCellDecision.Swallow();
        }
        // Inserting and deleting rows also fire while a cell is being edited, and GridEditing is
        // passed along in the sixth argument.
        if (ctrl && input.Key == CubicacionKey.Plus)
            return new CubicacionCellDecision(CubicacionCellAction.InsertRow, true, CubicacionMoveTarget.None, 0, 0, input.GridEditing, false);
        if (ctrl && input.Key == CubicacionKey.Minus)
            return new CubicacionCellDecision(CubicacionCellAction.DeleteRows, true, CubicacionMoveTarget.None, 0, 0, input.GridEditing, false);

        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// With the list closed, Enter commits the typed code and Tab (without Shift) still asks for
    /// the autocomplete Tab action. With the list open, Enter applies the highlighted item when
    /// there is one, and otherwise commits the typed text.
    /// </summary>
    private static CubicacionCellDecision DecideCodigoEditor(CubicacionCellInput input)
    {
        if (!input.AutocompleteOpen)
        {
            if (input.Key == CubicacionKey.Enter)
                return CubicacionCellDecision.Of(CubicacionCellAction.CommitTypedCodigo, CubicacionMoveTarget.None, 0);
            if (input.Key == CubicacionKey.Tab && !input.Modifiers.HasFlag(CubicacionModifiers.Shift))
                return new CubicacionCellDecision(CubicacionCellAction.ApplyAutocompleteTab, true, CubicacionMoveTarget.None, 0, 0, false, false);
            return CubicacionCellDecision.Pass;
        }

        return input.Key switch
        {
            CubicacionKey.Down => CubicacionCellDecision.Move(1, CubicacionCellAction.MoveAutocomplete),
            CubicacionKey.Up => CubicacionCellDecision.Move(-1, CubicacionCellAction.MoveAutocomplete),
            CubicacionKey.Enter when input.AutocompleteHasItem =>
                CubicacionCellDecision.Of(CubicacionCellAction.ApplyAutocomplete, CubicacionMoveTarget.None, 0),
            CubicacionKey.Enter =>
                CubicacionCellDecision.Of(CubicacionCellAction.CommitTypedCodigo, CubicacionMoveTarget.None, 0),
            CubicacionKey.Tab when !input.Modifiers.HasFlag(CubicacionModifiers.Shift) =>
                new CubicacionCellDecision(CubicacionCellAction.ApplyAutocompleteTab, true, CubicacionMoveTarget.None, 0, 0, false, false),
            CubicacionKey.Escape => CubicacionCellDecision.Of(CubicacionCellAction.CloseAutocomplete, CubicacionMoveTarget.None, 0),
            _ => CubicacionCellDecision.Pass,
        };
    }

    /// <summary>
    /// Click rules are tried in priority order, and the first match wins: Alt-click on a sector
    /// cell, Unidad picking, picking into the Unidad editor, Cant picking, sector formula
    /// reference, and double-click editing.
    /// </summary>
    private static CubicacionCellDecision DecideClick(CubicacionCellInput input)
    {
        if (input.AltClickSector && input.SectorSlot >= 0 && input.RowIndex >= 0)
            return CubicacionCellDecision.Of(CubicacionCellAction.OpenHoja, CubicacionMoveTarget.None, input.RowIndex, input.SectorSlot);

        // In Unidad mode a single click picks the row's unit, and a double click commits and moves
        // to Cant with that row.
        if (input.UnidadActive && input.RowIndex >= 0)
        {
            return input.ClickCount >= 2
                ? CubicacionCellDecision.Of(CubicacionCellAction.CommitAndMove, CubicacionMoveTarget.CantHeader, input.RowIndex)
                : CubicacionCellDecision.Of(CubicacionCellAction.PickUnidadFromRow, CubicacionMoveTarget.None, input.RowIndex);
        }
        if (input.EditingUnidadCell && input.CanPickUnidadFromRow)
            return CubicacionCellDecision.Of(CubicacionCellAction.PickUnidadIntoEditor, CubicacionMoveTarget.None, input.RowIndex);

        if (input.CantActive && input.RowIndex >= 0 && input.ClickOnCantColumn)
            return CubicacionCellDecision.Of(CubicacionCellAction.PickCantCell, CubicacionMoveTarget.None, input.RowIndex);

        if (input.SectorEditorClickOther && input.SectorFormulaArmed && input.CanPickSector)
            return CubicacionCellDecision.Of(CubicacionCellAction.PickSectorReference, CubicacionMoveTarget.None, input.RowIndex, input.SectorSlot);

        // A double click starts editing only on a writable, editable cell that is not already
        // editing.
        if (!input.ReadOnly && input.CellEditable && !input.CellIsEditing && input.ClickCount >= 2)
            return new CubicacionCellDecision(CubicacionCellAction.BeginGridEdit, false, CubicacionMoveTarget.None, 0, 0, false, false);

        return CubicacionCellDecision.Pass;
    }

    /// <summary>
    /// Reference picking by arrow needs all of these: editing, no modifier, an arrow key, an active
    /// sector column, a pick either in progress or allowed to start, and a focused TextBox editor.
    /// </summary>
    private static bool IsSectorPickArrow(CubicacionCellInput input)
    {
        if (!(input.GridEditing && input.Modifiers == CubicacionModifiers.None
            && input.Key is CubicacionKey.Left or CubicacionKey.Right or CubicacionKey.Up or CubicacionKey.Down)) return false;
        if (!input.SectorColumnActive) return false;
        if (!input.SectorPicking && !input.CanStartSectorPick) return false;
        return input.FocusedEditorIsTextBox;
    }

    private static int ArrowDelta(CubicacionKey key) => key switch
    {
        CubicacionKey.Right or CubicacionKey.Down => 1,
        _ => -1,
    };

    /// <summary>
    /// Equivalent to "Right would move the caret inside the text". When text is selected or the
    /// caret is at the end, the key leaves the field.
    /// </summary>
    private static bool CaretInside(CubicacionCellInput input) =>
        input.SelectionLength == 0 && input.CaretIndex < input.TextLength;

    private static bool CaretInsideBackward(CubicacionCellInput input) =>
        input.SelectionLength == 0 && input.CaretIndex > 0;

    /// <summary>
    /// Clamps the reference index to the rows [0, RowCount-1]. With RowCount 5: current 4 and +1
    /// gives 4; current -1 (nothing resolved) and +1 gives 0; current 3 and -1 gives 2; current 0
    /// or -1 and -1 gives 0.
    /// </summary>
    private static int NextIndex(CubicacionCellInput input, int delta)
    {
        // An empty row list gives max 0, so Down still yields row 0.
        var max = input.RowCount > 0 ? input.RowCount - 1 : 0;
        var current = input.ResolvedRefIndex;
        if (delta > 0) return current >= 0 ? Math.Min(current + 1, max) : 0;
        return current > 0 ? current - 1 : 0;
    }

    /// <summary>
    /// Keys in this set never switch a viewed field into editing.
    /// </summary>
    private static bool IsChromeKey(CubicacionKey key) => key is
        CubicacionKey.Escape or CubicacionKey.Enter or CubicacionKey.Tab or CubicacionKey.F2 or
        CubicacionKey.Up or CubicacionKey.Down or CubicacionKey.Left or CubicacionKey.Right or
        CubicacionKey.Shift or CubicacionKey.Control or CubicacionKey.Alt;

    /// <summary>
    /// The row defaults to 0 when the target needs no particular row.
    /// </summary>
    private static CubicacionCellDecision Commit(CubicacionMoveTarget target, int row = 0) =>
        CubicacionCellDecision.Of(CubicacionCellAction.CommitAndMove, target, row);
}
