/*
 * Shows the selected partida's header fields to the Cubicación view model and writes edits back:
 * code, description, unit, quantity, observation and the exclusion flag. Most setters follow one
 * pattern. They return early when the session is read-only or the selection does not qualify, and
 * they skip values that have not changed. Otherwise they push an undo point before changing
 * anything, update the session's Itemizado entry (matched by Id, ignoring case) and the selected
 * list item, raise notifications through the parent and mark it dirty. Quantity accepts a number
 * or a formula over the resource rows, evaluated against variables from
 * CubicacionPartidaHelper.BuildVariables. TryReevaluatePartidaCantidadFormula re-runs that stored
 * formula and guards against re-entry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MileTo.Wpf.Features.Cubicacion;

internal sealed class CubicacionPartidaCoordinator
{
    private readonly CubicacionViewModel parent;
    private readonly BudgetProjectSession session;
    private readonly MileTo.Wpf.Infrastructure.WpfUndoService undo;
    /// <summary>
    /// Re-entry guard for TryReevaluatePartidaCantidadFormula. It is set while the formula is
    /// evaluated and reset in finally, so a nested call triggered by its own notifications returns
    /// false instead of recursing.
    /// </summary>
    private bool isReevaluatingFormula;

    public CubicacionPartidaCoordinator(CubicacionViewModel parent, BudgetProjectSession session, MileTo.Wpf.Infrastructure.WpfUndoService undo)
    {
        this.parent = parent;
        this.session = session;
        this.undo = undo;
    }

    /// <summary>
    /// Checks run in order: no partida, then any observation text (trimmed), then cubicada or
    /// vacía. A partida that has both materials and a note therefore shows the note.
    /// </summary>
    public string PartidaEstadoText
    {
        get
        {
            if (!parent.HasPartida)
            {
                return "Sin partida seleccionada";
            }

            if (HasPartidaNote)
            {
                return MotivoNoCubicarText.Trim();
            }

            return parent.SelectedPartida?.TieneCubicacion == true
                ? "Partida cubicada"
                : "Partida vacía";
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no note, matching the check in PartidaEstadoText.
    /// </summary>
    public bool HasPartidaNote => !string.IsNullOrWhiteSpace(MotivoNoCubicarText);

    public string PartidaNoteLabel => HasPartidaNote ? "Observación:" : "";

    /// <summary>
    /// Only a real partida (EsPartida) in an editable session can toggle this. If there is no
    /// Itemizado entry, or the value is unchanged, it returns before any undo point is pushed.
    /// </summary>
    public bool ExcluidoCubicacion
    {
        get => parent.SelectedPartida?.ExcluidoCubicacion == true;
        set
        {
            if (session.IsReadOnly || parent.SelectedPartida?.EsPartida != true)
            {
                return;
            }

            var item = session.Itemizado.FirstOrDefault(x =>
                string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
            if (item == null || item.ExcluidoCubicacion == value)
            {
                return;
            }

            // The undo label depends on direction and is pushed before the flag changes, so undo
            // restores the previous state.
            undo.PushUndoPoint(session, value
                ? $"Excluir de cubicación {parent.SelectedPartida.Codigo}"
                : $"Incluir en cubicación {parent.SelectedPartida.Codigo}");

            // Both the stored Itemizado entry and the list item get the flag, so the partida list
            // and the saved project agree.
            item.ExcluidoCubicacion = value;
            parent.SelectedPartida.ExcluidoCubicacion = value;
            parent.MarkDirty();
            parent.NotifyProperty(nameof(ExcluidoCubicacion));
            // The parent's IsReadOnly and the row commands' CanExecute are re-queried after the
            // flag flips. The casts below require those commands to be RelayCommand instances.
            parent.NotifyProperty(nameof(parent.IsReadOnly));
            parent.NotifyProperty(nameof(PartidaEstadoText));
            ((MileTo.Wpf.Infrastructure.RelayCommand)parent.AddRowCommand).RaiseCanExecuteChanged();
            ((MileTo.Wpf.Infrastructure.RelayCommand)parent.InsertRowCommand).RaiseCanExecuteChanged();
            ((MileTo.Wpf.Infrastructure.RelayCommand)parent.AplicarConjuntoCommand).RaiseCanExecuteChanged();
            ((MileTo.Wpf.Infrastructure.RelayCommand)parent.CrearConjuntoDesdePartidaCommand).RaiseCanExecuteChanged();
            ((MileTo.Wpf.Infrastructure.RelayCommand)parent.OpenScTomarCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Observaciones is read first, with MotivoNoCubicar as the fallback. The setter writes both
    /// fields with the same text, so they behave as a single note.
    /// </summary>
    public string MotivoNoCubicarText
    {
        get
        {
            if (parent.SelectedPartida == null)
            {
                return "";
            }

            var item = session.Itemizado.FirstOrDefault(x =>
                string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return "";
            }

            // Whitespace-only Observaciones is treated as absent, so MotivoNoCubicar is shown
            // instead.
            if (!string.IsNullOrWhiteSpace(item.Observaciones))
            {
                return item.Observaciones;
            }

            return item.MotivoNoCubicar ?? "";
        }
        set
        {
            if (session.IsReadOnly || parent.SelectedPartida?.EsPartida != true)
            {
                return;
            }

            var item = session.Itemizado.FirstOrDefault(x =>
                string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return;
            }

            // Null becomes empty. The edit is skipped only when both stored fields already equal
            // the new text ordinally; if either differs, both are rewritten.
            var next = value ?? "";
            if (string.Equals(item.MotivoNoCubicar, next, System.StringComparison.Ordinal)
                && string.Equals(item.Observaciones, next, System.StringComparison.Ordinal))
            {
                return;
            }

            undo.PushUndoPoint(session, $"Observación partida {parent.SelectedPartida.Codigo}");
            item.MotivoNoCubicar = next;
            item.Observaciones = next;
            // Only MotivoNoCubicar is mirrored onto the list item; the getter reads the Itemizado
            // entry.
            parent.SelectedPartida.MotivoNoCubicar = next;

            if (!string.IsNullOrWhiteSpace(next))
            {
                // Non-blank notes are stored in the observation memory, with user preferences
                // loaded again on each call. Clearing a note stores nothing.
                ObservationMemoryStore.Remember(MileTo.Infrastructure.UserPreferencesStore.Load(), next);
            }

            parent.NotifyProperty(nameof(MotivoNoCubicarText));
            parent.NotifyProperty(nameof(PartidaObservacionesText));
            parent.NotifyProperty(nameof(HasPartidaNote));
            parent.NotifyProperty(nameof(PartidaNoteLabel));
            parent.NotifyProperty(nameof(PartidaEstadoText));
            parent.MarkDirty();
        }
    }

    public IReadOnlyList<ObservationChipPreset> ObservationChips => ObservationMemoryStore.StandardChips;

    /// <summary>
    /// Goes through MotivoNoCubicarText's setter, so undo, memory and notifications all apply. The
    /// status message is still set when the setter skips an unchanged value.
    /// </summary>
    public void ApplyObservationChip(string text)
    {
        if (session.IsReadOnly || parent.SelectedPartida?.EsPartida != true)
        {
            return;
        }

        MotivoNoCubicarText = text;
        parent.SaveStatusText = $"Observación aplicada: '{text}'.";
    }

    /// <summary>
    /// Setting empty text clears both stored note fields. Nothing is added to observation memory.
    /// </summary>
    public void ClearObservation()
    {
        if (session.IsReadOnly || parent.SelectedPartida?.EsPartida != true)
        {
            return;
        }

        MotivoNoCubicarText = string.Empty;
        parent.SaveStatusText = "Observación eliminada.";
    }

    /// <summary>
    /// Counts only rows with content and formats both numbers with N0 in the current culture. For
    /// example, 3 rows and a total of 12500.4 give "3 recursos · $ 12,500 CLP" under en-US
    /// grouping.
    /// </summary>
    public string PartidaResumenText => parent.HasPartida
        ? $"{parent.Rows.Count(r => r.HasContent):N0} recursos · $ {parent.TotalPartida:N0} CLP"
        : "Seleccione una partida para ver el detalle";

    /// <summary>
    /// The code is trimmed before comparing, so retyping the same code with surrounding spaces is a
    /// no-op.
    /// </summary>
    public string PartidaCodigo
    {
        get => parent.SelectedPartida?.Codigo ?? "";
        set
        {
            if (session.IsReadOnly || parent.SelectedPartida == null)
            {
                return;
            }

            var next = (value ?? "").Trim();
            if (parent.SelectedPartida.Codigo == next)
            {
                return;
            }

            // Disposing the SuppressSessionReload scope is guaranteed by using, even if a step
            // inside throws.
            using (parent.SuppressSessionReload())
            {
                // The undo label is built from the old code before Codigo is overwritten.
                undo.PushUndoPoint(session, $"Cambiar ítem partida {parent.SelectedPartida.Codigo} a {next}");
                var item = session.Itemizado.FirstOrDefault(x =>
                    string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
                // With no Itemizado entry, only the list item's code changes.
                if (item != null)
                {
                    item.Item = next;
                }

                parent.SelectedPartida.Codigo = next;
                parent.NotifyProperty(nameof(PartidaCodigo));
                parent.NotifyProperty(nameof(PartidaPositionText));
                parent.MarkDirty();
                // The view model and the session's Itemizado scope are both flagged dirty.
                session.MarkDirty(ProjectDirtyScope.Itemizado);
            }
        }
    }

    /// <summary>
    /// Same flow as PartidaCodigo: trim, compare, then undo, write Itemizado Descripcion and the
    /// list item inside the suppression scope.
    /// </summary>
    public string PartidaDescripcion
    {
        get => parent.SelectedPartida?.Descripcion ?? "";
        set
        {
            if (session.IsReadOnly || parent.SelectedPartida == null)
            {
                return;
            }

            var next = (value ?? "").Trim();
            if (parent.SelectedPartida.Descripcion == next)
            {
                return;
            }

            using (parent.SuppressSessionReload())
            {
                undo.PushUndoPoint(session, $"Cambiar nombre partida {parent.SelectedPartida.Codigo}");
                var item = session.Itemizado.FirstOrDefault(x =>
                    string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
                if (item != null)
                {
                    item.Descripcion = next;
                }

                parent.SelectedPartida.Descripcion = next;
                parent.NotifyProperty(nameof(PartidaDescripcion));
                parent.MarkDirty();
                session.MarkDirty(ProjectDirtyScope.Itemizado);
            }
        }
    }

    /// <summary>
    /// This is the read-only view of the unit; PartidaUnidadText is the editable form bound to
    /// input.
    /// </summary>
    public string PartidaUnidad => parent.SelectedPartida?.Unidad ?? "";

    public string PartidaUnidadText
    {
        get => PartidaUnidad;
        set
        {
            if (session.IsReadOnly)
            {
                return;
            }

            if (parent.SelectedPartida == null)
            {
                return;
            }

            // A reference such as "U3" or "=c3" is replaced by row 3's unit before the comparison.
            // A reference that resolves to the current unit therefore does nothing.
            var next = (value ?? "").Trim();
            next = ResolveUnidadReference(next);
            if (parent.SelectedPartida.Unidad == next)
            {
                return;
            }

            using (parent.SuppressSessionReload())
            {
                undo.PushUndoPoint(session, $"Cambiar unidad partida {parent.SelectedPartida.Codigo}");
                // Only the selected partida's Unidad is assigned; resource rows keep their own
                // units, as the status message tells the user.
                parent.SelectedPartida.Unidad = next;
                parent.NotifyProperty(nameof(PartidaUnidadText));
                parent.NotifyProperty(nameof(PartidaUnidad));
                NotifyGlobalValorizacionChanged();
                parent.MarkDirty();
                session.MarkDirty(ProjectDirtyScope.Itemizado);
                parent.SaveStatusText = $"Unidad de la partida: {next}. Los materiales no cambian.";
            }
        }
    }

    public string ResolveUnidadReference(string input)
    {
        return CubicacionPartidaHelper.ResolveUnidadReference(input, parent.Rows);
    }

    /// <summary>
    /// The position counts only EsPartida entries in the filtered list, starting at 1. For example,
    /// the third of 12 visible partidas gives "Partida 3/12". The text is empty when the selection
    /// is filtered out and IndexOf returns -1.
    /// </summary>
    public string PartidaPositionText
    {
        get
        {
            if (parent.SelectedPartida == null)
            {
                return "";
            }

            var partidas = parent.FilteredPartidas.Where(p => p.EsPartida).ToList();
            var index = partidas.IndexOf(parent.SelectedPartida);
            return index < 0 ? "" : $"Partida {index + 1}/{partidas.Count}";
        }
    }

    /// <summary>
    /// Whole quantities show with no decimals and others with at most two, in the current culture.
    /// Under en-US, 1500 becomes "1,500" and 2.345 becomes "2.35"; the stored value is not rounded.
    /// </summary>
    public string PartidaCantidadText
    {
        get => parent.SelectedPartida == null
            ? ""
            : parent.SelectedPartida.Cantidad % 1 == 0
                ? parent.SelectedPartida.Cantidad.ToString("N0", CultureInfo.CurrentCulture)
                : parent.SelectedPartida.Cantidad.ToString("#,##0.##", CultureInfo.CurrentCulture);
        set
        {
            if (session.IsReadOnly || parent.SelectedPartida == null)
            {
                return;
            }

            // Empty input parses as 0; the input may also be a number or a formula over the row
            // variables. On failure nothing is stored, and the display is renotified so the field
            // shows the stored quantity again.
            if (!CubicacionPartidaHelper.TryParsePartidaCantidad(
                    (value ?? "").Trim(),
                    BuildPartidaCantidadVariables(),
                    out var parsed,
                    out var formula))
            {
                parent.NotifyProperty(nameof(PartidaCantidadText));
                parent.NotifyProperty(nameof(PartidaCantidadToolTip));
                NotifyGlobalValorizacionChanged();
                return;
            }

            using (parent.SuppressSessionReload())
            {
                var oldCantidad = parent.SelectedPartida.Cantidad;
                // An undo point is pushed only when the number changes. Retyping a different
                // formula that gives the same value replaces the formula without one.
                if (oldCantidad != parsed)
                {
                    undo.PushUndoPoint(session, $"Modificar cantidad en Partida {parent.SelectedPartida.Codigo} ({oldCantidad:G29} → {parsed:G29})");
                }

                // A successful formula is written to both the list item and its Source. A plain
                // number clears the formula only when the value changed or no formula exists.
                // Typing the current value therefore keeps an existing formula link.
                if (!string.IsNullOrEmpty(formula))
                {
                    parent.SelectedPartida.CantidadFormula = formula;
                    parent.SelectedPartida.Source.CantidadFormula = formula;
                }
                else if (oldCantidad != parsed
                         || string.IsNullOrEmpty(parent.SelectedPartida.CantidadFormula))
                {
                    parent.SelectedPartida.CantidadFormula = "";
                    parent.SelectedPartida.Source.CantidadFormula = "";
                }

                if (oldCantidad != parsed)
                {
                    parent.SelectedPartida.Cantidad = parsed;
                }

                parent.NotifyProperty(nameof(PartidaCantidadText));
                parent.NotifyProperty(nameof(PartidaCantidadToolTip));
                NotifyGlobalValorizacionChanged();
                parent.MarkDirty();
                session.MarkDirty(ProjectDirtyScope.Itemizado);
                // Totals are refreshed through the parent's schedule rather than recomputed here.
                parent.ScheduleRefreshTotals();
                // The message includes the formula only when one remains stored after the edit.
                parent.SaveStatusText = string.IsNullOrEmpty(parent.SelectedPartida.CantidadFormula)
                    ? $"Cantidad de la partida: {parsed:G29}. Las cantidades de los materiales no cambian."
                    : $"Cantidad de la partida: {parsed:G29} ({parent.SelectedPartida.CantidadFormula}). Las cantidades de los materiales no cambian.";
            }
        }
    }

    public string PartidaCantidadToolTip =>
        parent.SelectedPartida?.CantidadToolTip
        ?? "Cantidad oficial de la partida. No modifica las cantidades de cada material.";

    /// <summary>
    /// The property pattern returns false when nothing is selected, with no null check needed.
    /// </summary>
    public bool HasAlertaSinValorizacionGlobal =>
        parent.SelectedPartida is { SinValorizacionGlobal: true };

    public bool IsPartidaUnidadMissing =>
        parent.SelectedPartida is { HasMissingGlobalUnidad: true };

    public bool IsPartidaCantidadMissing =>
        parent.SelectedPartida is { HasMissingGlobalCantidad: true };

    public string AlertaSinValorizacionGlobalMensaje =>
        CubicacionPartidaHelper.GetAlertaMensaje(parent.SelectedPartida);

    /// <summary>
    /// Same order as GetAlertaMensaje: both missing first, then missing quantity, otherwise missing
    /// unit.
    /// </summary>
    public string AlertaSinValorizacionGlobalBadgeText
    {
        get
        {
            if (parent.SelectedPartida == null || !parent.SelectedPartida.SinValorizacionGlobal)
            {
                return "";
            }

            if (parent.SelectedPartida.HasMissingGlobalUnidad && parent.SelectedPartida.HasMissingGlobalCantidad)
            {
                return "Sin unidad ni cantidad";
            }
            if (parent.SelectedPartida.HasMissingGlobalCantidad)
            {
                return "Sin cantidad global";
            }
            return "Sin unidad global";
        }
    }

    /// <summary>
    /// The alert properties derive from both unit and quantity, so every change to either raises
    /// all five together.
    /// </summary>
    public void NotifyGlobalValorizacionChanged()
    {
        parent.NotifyProperty(nameof(HasAlertaSinValorizacionGlobal));
        parent.NotifyProperty(nameof(AlertaSinValorizacionGlobalMensaje));
        parent.NotifyProperty(nameof(AlertaSinValorizacionGlobalBadgeText));
        parent.NotifyProperty(nameof(IsPartidaUnidadMissing));
        parent.NotifyProperty(nameof(IsPartidaCantidadMissing));
    }

    /// <summary>
    /// Recomputes the partida quantity from its stored formula and returns true only when the value
    /// changed. Pass markDirty false to refresh the display without flagging the project. This path
    /// pushes no undo point.
    /// </summary>
    public bool TryReevaluatePartidaCantidadFormula(bool markDirty = true)
    {
        if (isReevaluatingFormula)
        {
            return false;
        }
        if (session.IsReadOnly || parent.SelectedPartida == null)
        {
            return false;
        }

        var formula = parent.SelectedPartida.CantidadFormula;
        // Without a formula, only a quantity of zero or less triggers auto-linking; a positive
        // quantity is left alone and false is returned.
        if (string.IsNullOrWhiteSpace(formula))
        {
            if (parent.SelectedPartida.Cantidad <= 0)
            {
                // Candidates are tried in order: a content row with a code and a quantity or unit,
                // then one with a quantity or unit, then one with a code, then any content row.
                var candidate = parent.Rows.FirstOrDefault(r => r.HasContent
                                                                && !string.IsNullOrWhiteSpace(r.Codigo)
                                                                && (r.Cantidad > 0 || !string.IsNullOrWhiteSpace(r.Unidad)))
                                ?? parent.Rows.FirstOrDefault(r => r.HasContent
                                                                   && (r.Cantidad > 0 || !string.IsNullOrWhiteSpace(r.Unidad)))
                                ?? parent.Rows.FirstOrDefault(r => r.HasContent
                                                                   && !string.IsNullOrWhiteSpace(r.Codigo))
                                ?? parent.Rows.FirstOrDefault(r => r.HasContent);
                if (candidate is not null)
                {
                    var index = parent.Rows.IndexOf(candidate);
                    // The row reference is 1-based. If the fifth row (index 4) is picked, the
                    // formula becomes "+C5" and is stored on the list item and its Source.
                    formula = $"+C{index + 1}";
                    parent.SelectedPartida.CantidadFormula = formula;
                    parent.SelectedPartida.Source.CantidadFormula = formula;

                    // The candidate's unit is adopted only when the partida's unit is blank, "0"
                    // or "GL".
                    if (!string.IsNullOrWhiteSpace(candidate.Unidad)
                        && (string.IsNullOrWhiteSpace(parent.SelectedPartida.Unidad)
                            || parent.SelectedPartida.Unidad == "0"
                            || parent.SelectedPartida.Unidad == "GL"))
                    {
                        parent.SelectedPartida.Unidad = candidate.Unidad;
                        parent.SelectedPartida.Source.Unidad = candidate.Unidad;
                        parent.NotifyProperty(nameof(PartidaUnidadText));
                        parent.NotifyProperty(nameof(PartidaUnidad));
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        using (parent.SuppressSessionReload())
        {
            // The guard is raised inside the suppression scope, and finally clears it even when
            // parsing throws.
            isReevaluatingFormula = true;
            try
            {
                var variables = BuildPartidaCantidadVariables();
                if (CubicacionPartidaHelper.TryParsePartidaCantidad(formula, variables, out var parsed, out _))
                {
                // After a successful parse, a blank or "0" unit is filled from the first content
                // row that has a unit. Unlike the linking step above, "GL" is kept here.
                var firstUnitRow = parent.Rows.FirstOrDefault(r => r.HasContent && !string.IsNullOrWhiteSpace(r.Unidad));
                if (firstUnitRow is not null)
                {
                    if (string.IsNullOrWhiteSpace(parent.SelectedPartida.Unidad) || parent.SelectedPartida.Unidad == "0")
                    {
                        parent.SelectedPartida.Unidad = firstUnitRow.Unidad;
                        parent.SelectedPartida.Source.Unidad = firstUnitRow.Unidad;
                        parent.NotifyProperty(nameof(PartidaUnidadText));
                        parent.NotifyProperty(nameof(PartidaUnidad));
                    }
                }

                // Quantity and Source are written only on a real change. An unchanged result still
                // renotifies the display and returns false.
                if (parent.SelectedPartida.Cantidad != parsed)
                {
                    parent.SelectedPartida.Cantidad = parsed;
                    parent.SelectedPartida.Source.Cantidad = parsed;
                    parent.NotifyProperty(nameof(PartidaCantidadText));
                    parent.NotifyProperty(nameof(PartidaCantidadToolTip));
                    NotifyGlobalValorizacionChanged();
                    if (markDirty)
                    {
                        parent.MarkDirty();
                        session.MarkDirty(ProjectDirtyScope.Itemizado);
                    }

                    parent.SaveStatusText = $"Cantidad de la partida: {parsed:G29} ({formula}). En vivo con cubicación.";
                    return true;
                }

                parent.NotifyProperty(nameof(PartidaCantidadText));
                parent.NotifyProperty(nameof(PartidaCantidadToolTip));
                NotifyGlobalValorizacionChanged();
            }

            // Reached when the result is unchanged or the formula fails to parse; the quantity
            // stays as it was.
            return false;
            }
            finally
            {
                isReevaluatingFormula = false;
            }
        }
    }

    public Dictionary<string, decimal> BuildPartidaCantidadVariables()
    {
        return CubicacionPartidaHelper.BuildVariables(parent.Rows, session);
    }

    /// <summary>
    /// Reads the same way as MotivoNoCubicarText. The setter, however, accepts any selected entry,
    /// not only EsPartida ones.
    /// </summary>
    public string PartidaObservacionesText
    {
        get
        {
            var item = parent.SelectedPartida == null ? null : session.Itemizado.FirstOrDefault(x =>
                string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(item.Observaciones))
            {
                return item.Observaciones;
            }

            return item.MotivoNoCubicar ?? "";
        }
        set
        {
            if (session.IsReadOnly)
            {
                return;
            }
            if (parent.SelectedPartida == null)
            {
                return;
            }

            var item = session.Itemizado.FirstOrDefault(x =>
                string.Equals(x.Id, parent.SelectedPartida.Id, System.StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return;
            }

            var next = value ?? "";
            // The skip rule matches MotivoNoCubicarText: both fields must already equal the new
            // text ordinally.
            if (string.Equals(item.Observaciones, next, System.StringComparison.Ordinal)
                && string.Equals(item.MotivoNoCubicar, next, System.StringComparison.Ordinal))
            {
                return;
            }

            // The undo label differs from the MotivoNoCubicarText one, though both store the same
            // two fields.
            undo.PushUndoPoint(session, $"Editar observación de {parent.SelectedPartida.Codigo}");
            item.Observaciones = next;
            item.MotivoNoCubicar = next;
            parent.SelectedPartida.MotivoNoCubicar = next;
            if (!string.IsNullOrWhiteSpace(next))
            {
                ObservationMemoryStore.Remember(MileTo.Infrastructure.UserPreferencesStore.Load(), next);
            }
            parent.NotifyProperty(nameof(PartidaObservacionesText));
            parent.NotifyProperty(nameof(MotivoNoCubicarText));
            parent.NotifyProperty(nameof(HasPartidaNote));
            parent.NotifyProperty(nameof(PartidaNoteLabel));
            parent.NotifyProperty(nameof(PartidaEstadoText));
            parent.MarkDirty();
        }
    }
}
