/*
 * Turns a free-text command-palette query into zero or more command items, each carrying a title,
 * description, shortcut hint, category and a deferred action that edits or navigates the open
 * budget project. Parse normalizes the query, checks that a project is open and whether edits are
 * allowed, then runs a fixed series of independent keyword checks, so one query can yield items
 * from several branches, in source order. Percentage branches read their value through
 * TryExtractNumber and, when run, write it to the project info, mark it dirty and call
 * RefreshActivePage. Navigation branches only ask the shell for a route, while template and
 * replace branches resolve their undo, audit and price-bank services when the item runs, not when
 * it is parsed.
 */
using System.Globalization;
using System.Windows;
using System.Text.RegularExpressions;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.CommandPalette;

/// <summary>
/// Natural Language Action Parser: converts user intent queries into executable command items.
/// </summary>
public static class NaturalLanguageActionParser
{
    /// <summary>
    /// Finds a number followed by a percent sign, with optional spaces between them and at most one
    /// dot or comma decimal part; group 1 holds the digits, e.g. "gg 12,5 %" gives "12,5".
    /// </summary>
    private static readonly Regex PctNumberRegex = new(@"(\d+(?:[.,]\d+)?)\s*%", RegexOptions.Compiled);

    /// <summary>
    /// Fallback for numbers without a percent sign; the word boundaries reject digits glued to
    /// letters, so "tdf 60a" gives no match while "ut=15" gives "15".
    /// </summary>
    private static readonly Regex PureNumberRegex = new(@"\b(\d+(?:[.,]\d+)?)\b", RegexOptions.Compiled);

    /// <summary>
    /// Convenience overload that passes null for the price bank and undo service, so the items it
    /// yields fall back to the services on shell.Host when they run.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<CommandPaletteItemVm> Parse(
        string rawQuery,
        BudgetProjectSession session,
        IShellNavigationHost shell,
        System.Action<string>? showToast = null)
    {
        return Parse(rawQuery, session, shell, null, null, showToast);
    }

    /// <summary>
    /// This is an iterator: none of the checks run until the caller enumerates the result, and
    /// session state such as the current percentages is read at that moment. Every yielded action
    /// does its work synchronously and returns an already completed task.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<CommandPaletteItemVm> Parse(
        string rawQuery,
        BudgetProjectSession session,
        IShellNavigationHost shell,
        IPriceBankStore? priceBankStore,
        WpfUndoService? undo,
        System.Action<string>? showToast = null)
    {
        // Blank queries produce no items. Matching below uses the trimmed, lower-cased copy, so
        // every keyword is written in lower case.
        if (string.IsNullOrWhiteSpace(rawQuery)) yield break;
        var q = rawQuery.Trim().ToLowerInvariant();

        // With neither a project path nor a project name set there is no project to act on, so
        // nothing at all is offered.
        if (string.IsNullOrWhiteSpace(session.CurrentProjectPath) && string.IsNullOrWhiteSpace(session.ProjectInfo.Nombre)) yield break;
        // Editing branches are skipped for read-only sessions; when the host or its permissions
        // object is missing, editing defaults to allowed.
        var canEdit = !session.IsReadOnly && (shell.Host?.Permissions?.CanEditBudget ?? true);

        // 1) Utility margin / Utilidad adjustment
        if (canEdit && (q.Contains("margen") || q.Contains("utilidad") || q.StartsWith("ut ") || q.StartsWith("ut=")))
        {
            // Only values from 0 to 100 inclusive become an item, so "margen 150" or "margen"
            // alone yields nothing here. Example: "ut=18" enters through the "ut=" prefix and
            // extracts 18.
            if (TryExtractNumber(q, out var val) && val >= 0 && val <= 100)
            {
                // The current value is read only for the description text; the action writes the
                // val captured at parse time.
                var current = session.ProjectInfo.UtilidadPct;
                yield return new CommandPaletteItemVm(
                    $"Aplicar Margen de Utilidad: {val:N1}%",
                    $"Actualizar utilidad del proyecto de {current:N1}% a {val:N1}% y recalcular costos",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        session.ProjectInfo.UtilidadPct = val;
                        // The write is recorded against the project-info dirty scope before the
                        // page refresh, so the session knows about the unsaved change.
                        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                        RefreshActivePage(shell);
                        showToast?.Invoke($"Margen de utilidad actualizado a {val:N1}%");
                        return Task.CompletedTask;
                    },
                    "\uE945",
                    true,
                    "MARGEN / UTILIDAD",
                    1200);
            }
        }

        // 2) General expenses / Gastos Generales adjustment
        if (canEdit && (q.Contains("gastos generales") || q.Contains("gg") || q.StartsWith("g.g")))
        {
            // Several percentage branches can fire together: "utilidad y gg 10" yields both the
            // margin and the general-expenses item with 10, because TryExtractNumber takes the
            // first number it finds.
            if (TryExtractNumber(q, out var val) && val >= 0 && val <= 100)
            {
                var current = session.ProjectInfo.GastosGeneralesPct;
                yield return new CommandPaletteItemVm(
                    $"Aplicar Gastos Generales: {val:N1}%",
                    $"Actualizar GG del proyecto de {current:N1}% a {val:N1}% y recalcular costos",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        session.ProjectInfo.GastosGeneralesPct = val;
                        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                        RefreshActivePage(shell);
                        showToast?.Invoke($"Gastos generales actualizados a {val:N1}%");
                        return Task.CompletedTask;
                    },
                    "\uE825",
                    true,
                    "GASTOS GENERALES",
                    1200);
            }
        }

        // 3) Discount / Descuento Comercial adjustment
        if (canEdit && (q.Contains("descuento") || q.StartsWith("desc ") || q.StartsWith("desc=")))
        {
            // Both "desc 5%" and "descuento 5" extract 5 here.
            if (TryExtractNumber(q, out var val) && val >= 0 && val <= 100)
            {
                var current = session.ProjectInfo.DescuentoPct;
                yield return new CommandPaletteItemVm(
                    $"Aplicar Descuento Comercial: {val:N1}%",
                    $"Actualizar descuento del proyecto de {current:N1}% a {val:N1}%",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        session.ProjectInfo.DescuentoPct = val;
                        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                        RefreshActivePage(shell);
                        showToast?.Invoke($"Descuento actualizado a {val:N1}%");
                        return Task.CompletedTask;
                    },
                    "\uE8C0",
                    true,
                    "DESCUENTO",
                    1200);
            }
        }

        // 4) Contingency / Imprevistos adjustment
        if (canEdit && (q.Contains("riesgo") || q.Contains("imprevisto") || q.Contains("contingencia")))
        {
            // Any of the three keywords enters; for example "imprevisto 3,5%" gives 3.5 once the
            // comma is converted.
            if (TryExtractNumber(q, out var val) && val >= 0 && val <= 100)
            {
                var current = session.ProjectInfo.RiesgoPct;
                yield return new CommandPaletteItemVm(
                    $"Aplicar Factor de Riesgo: {val:N1}%",
                    $"Actualizar provisión de riesgo de {current:N1}% a {val:N1}%",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        session.ProjectInfo.RiesgoPct = val;
                        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                        RefreshActivePage(shell);
                        showToast?.Invoke($"Factor de riesgo actualizado a {val:N1}%");
                        return Task.CompletedTask;
                    },
                    "\uE7BA",
                    true,
                    "RIESGO",
                    1200);
            }
        }

        // 5) Tablero navigation query (e.g., "ir a tablero tre" or "tdf 60a")
        if (q.StartsWith("tablero") || q.StartsWith("ir a tablero") || q.Contains("tdf") || q.Contains("tda"))
        {
            // "ir a tablero" is stripped before "tablero"; in the reverse order "ir a" would be
            // left in the term. Queries that matched only through tdf or tda keep that text, so
            // "tdf 60a" stays "tdf 60a".
            var term = q.Replace("ir a tablero", "").Replace("tablero", "").Trim();
            // A bare "tablero" leaves an empty term and offers no item.
            if (!string.IsNullOrWhiteSpace(term))
            {
                foreach (var row in session.CubicacionSC)
                {
                    // Matches either way round: the row name contains the term, ignoring case, or
                    // the term contains the lower-cased row name, so "ir a tablero tdf-1 norte"
                    // matches a row named "TDF-1".
                    if (row.Nombre.Contains(term, StringComparison.OrdinalIgnoreCase) || term.Contains(row.Nombre.ToLowerInvariant()))
                    {
                        var matchName = row.Nombre;
                        yield return new CommandPaletteItemVm(
                            "Ir a Tablero SC: " + matchName,
                            $"Servicios Comunes · {row.Circuitos.Count} circuitos instalados · {row.Descripcion}",
                            "Enter ↵",
                            CommandPaletteCategory.TablerosSc,
                            () =>
                            {
                                // The action opens the Cubicación SC page; the matched row name is
                                // used only in the title and description.
                                shell.RequestNavigate(ShellRoute.CubicacionSc);
                                return Task.CompletedTask;
                            },
                            "\uE74C",
                            true,
                            "TABLERO SC",
                            1100);
                        // Stops at the first matching row, so this branch yields at most one item.
                        break;
                    }
                }
            }
        }

        // 6) Audit query
        if (q.Contains("partidas en $0") || q.Contains("partidas en cero") || q.Contains("sin apu") || q.Contains("revisar partidas"))
        {
            // No canEdit check here, since the item only navigates to the offer documents page. A
            // query with "sin apu" also triggers the filter item further down, so it yields both.
            yield return new CommandPaletteItemVm(
                "Revisar Partidas en $0 y sin APU",
                "Abrir oferta y exportación (F8)",
                "F8",
                CommandPaletteCategory.Actions,
                () =>
                {
                    shell.RequestNavigate(ShellRoute.OfferDocuments);
                    return Task.CompletedTask;
                },
                "\uE7BA",
                true,
                "AUDITORÍA",
                1150);
        }

        // 7) Duplicate Circuit/Feeder Action
        if (q.Contains("duplicar circuito") || q.Contains("duplicar alimentador") || q.Contains("duplicar"))
        {
            // Plain "duplicar" is one of the keywords, so any query containing it yields this
            // item; it only navigates and therefore ignores canEdit.
            yield return new CommandPaletteItemVm(
                "Duplicar Circuito / Alimentador (Ctrl+D)",
                "Cubicación SC → Duplicar circuito seleccionado con protecciones y canalizaciones",
                "Ctrl+D",
                CommandPaletteCategory.Actions,
                () =>
                {
                    shell.RequestNavigate(ShellRoute.CubicacionSc);
                    return Task.CompletedTask;
                },
                "\uE8C8",
                true,
                "SERVICIOS COMUNES",
                1150);
        }

        // 8) Load Template queries (e.g., "plantilla residencial")
        if (canEdit && (q.Contains("plantilla") || q.Contains("template")))
        {
            // Blank templates are left out of both the matching and the fallback list.
            var templates = ProjectTemplateCatalog.All.Where(t => !t.EsEnBlanco).ToList();
            // A template matches when its full lower-cased name appears in the query, or when the
            // query holds one of four category words and the template name contains that word.
            var filtered = templates.Where(t => 
                q.Contains(t.Nombre.ToLowerInvariant()) ||
                (q.Contains("industrial") && t.Nombre.Contains("Industrial", StringComparison.OrdinalIgnoreCase)) ||
                (q.Contains("residencial") && t.Nombre.Contains("Residencial", StringComparison.OrdinalIgnoreCase)) ||
                (q.Contains("comercial") && t.Nombre.Contains("Comercial", StringComparison.OrdinalIgnoreCase)) ||
                (q.Contains("solar") && t.Nombre.Contains("Solar", StringComparison.OrdinalIgnoreCase))
            ).ToList();

            // When nothing matched, generic phrases such as exactly "plantilla" or anything
            // containing "cargar plantilla" offer every non-blank template; other unmatched
            // queries such as "plantilla xyz" yield nothing.
            if (filtered.Count == 0 && (q.Contains("cargar plantilla") || q == "plantilla" || q == "plantillas" || q.Contains("plantilla ric")))
            {
                filtered = templates;
            }

            foreach (var t in filtered)
            {
                yield return new CommandPaletteItemVm(
                    "Cargar Plantilla RIC: " + t.Nombre,
                    $"{t.Descripcion} · {t.PartidasCount} partidas/títulos estándar SEC",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        // Resolved when the item runs: the host's audit recorder, or a new
                        // recorder bound to this session.
                        var auditRecorder = shell.Host?.Audit ?? new ProjectAuditRecorder(session);
                        // Undo service chosen in order: the one passed to Parse, then the host's,
                        // then a new instance.
                        var undoSvc = undo ?? shell.Host?.UndoService ?? new WpfUndoService();
                        // Hands over the template Id plus callbacks that refresh the active page
                        // and forward messages to the toast when one was given.
                        Features.Itemizado.ItemizadoTemplateCoordinator.LoadTemplate(
                            session,
                            t.Id,
                            undoSvc,
                            auditRecorder,
                            () => RefreshActivePage(shell),
                            msg => showToast?.Invoke(msg));
                        return Task.CompletedTask;
                    },
                    "\uE8D6",
                    true,
                    "PLANTILLA RIC",
                    1300);
            }
        }

        // 9) Global Replace / Material Assistant query
        if (canEdit && (q.Contains("reemplazar") || q.Contains("reemplazo") || q.StartsWith("cambiar ")))
        {
            // Captures a source and a target token after "reemplazar" or "cambiar", with an
            // optional "material" or "materiales" before them and "por" or "a" between; e.g.
            // "cambiar materiales thhn por thw-2" gives "thhn" and "thw-2". Tokens may hold only
            // letters, digits, underscore and hyphen.
            var replaceMatch = Regex.Match(q, @"(?:reemplazar|cambiar)\s+(?:material(?:es)?\s+)?([a-zA-Z0-9_-]+)\s+(?:por|a)\s+([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
            if (replaceMatch.Success)
            {
                // Prefill values are upper-cased, so the example becomes "THHN" and "THW-2".
                var srcPrefill = replaceMatch.Groups[1].Value.ToUpperInvariant();
                var dstPrefill = replaceMatch.Groups[2].Value.ToUpperInvariant();
                yield return new CommandPaletteItemVm(
                    "Reemplazar Materiales: " + srcPrefill + " ➔ " + dstPrefill,
                    $"Abrir asistente de sustitución y conversión normativa de materiales ({srcPrefill} ➔ {dstPrefill})",
                    "Enter ↵",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        // MainWindow is null when there is no current application; it is passed on
                        // as given.
                        var windowReplace = System.Windows.Application.Current?.MainWindow;
                        var undoSvc = undo ?? shell.Host?.UndoService ?? new WpfUndoService();
                        // Price bank comes from Parse first, then from the host; with neither, the
                        // action does nothing and the page is not refreshed.
                        var bankStore = priceBankStore ?? shell.Host?.PriceBankStore;
                        if (bankStore != null)
                        {
                            Features.Cubicacion.FamilyBatchReplaceDialog.Execute(
                                windowReplace,
                                session,
                                bankStore,
                                undoSvc,
                                srcPrefill,
                                dstPrefill);
                            RefreshActivePage(shell);
                        }
                        return Task.CompletedTask;
                    },
                    "\uE8C8",
                    true,
                    "REEMPLAZO MASIVO",
                    1350);
            }
            else
            {
                // Reached when the query mentions replacing but the pattern does not fit, e.g.
                // "reemplazo de cables"; this entry opens the same dialog without prefill.
                yield return new CommandPaletteItemVm(
                    "Reemplazar Materiales y Familias (Ctrl+Shift+H)",
                    "Abrir asistente de sustitución masiva y conversión normativa de materiales",
                    "Ctrl+Shift+H",
                    CommandPaletteCategory.Actions,
                    () =>
                    {
                        var windowReplace = System.Windows.Application.Current?.MainWindow;
                        var undoSvc = undo ?? shell.Host?.UndoService ?? new WpfUndoService();
                        var bankStore = priceBankStore ?? shell.Host?.PriceBankStore;
                        if (bankStore != null)
                        {
                            // Null source and target mean the dialog opens with nothing prefilled.
                            Features.Cubicacion.FamilyBatchReplaceDialog.Execute(windowReplace, session, bankStore, undoSvc, null, null);
                            RefreshActivePage(shell);
                        }
                        return Task.CompletedTask;
                    },
                    "\uE8C8",
                    true,
                    "REEMPLAZO MASIVO",
                    1250);
            }
        }

        // 10) Itemized / Filters queries
        if (q.Contains("filtrar pendientes") || q.Contains("partidas pendientes") || q.Contains("ver pendientes") || (q.Contains("pendientes") && !q.Contains("tarea")))
        {
            yield return new CommandPaletteItemVm(
                "Filtrar Partidas Pendientes",
                "Ir a Itemizado y filtrar únicamente partidas incompletas o pendientes de análisis",
                "Enter ↵",
                CommandPaletteCategory.Actions,
                () =>
                {
                    // The filter travels with the navigation request as an
                    // ItemizadoNavigationContext; the toast follows straight after the request.
                    shell.RequestNavigate(ShellRoute.Itemized, new ItemizadoNavigationContext(FilterMode: ItemizadoFilterMode.Incompletos));
                    showToast?.Invoke("Mostrando partidas pendientes.");
                    return Task.CompletedTask;
                },
                "\uE71C",
                true,
                "FILTRO ITEMIZADO",
                1280);
        }

        // This and the next filter branch ignore canEdit, since they only navigate with a filter
        // mode.
        if (q.Contains("sin apu") || q.Contains("sin precio"))
        {
            yield return new CommandPaletteItemVm(
                "Filtrar Partidas sin APU / sin Precio",
                "Ir a Itemizado y mostrar partidas que no cuentan con análisis de precios unitarios",
                "Enter ↵",
                CommandPaletteCategory.Actions,
                () =>
                {
                    shell.RequestNavigate(ShellRoute.Itemized, new ItemizadoNavigationContext(FilterMode: ItemizadoFilterMode.SinPrecio));
                    showToast?.Invoke("Mostrando partidas sin APU.");
                    return Task.CompletedTask;
                },
                "\uE7BA",
                true,
                "FILTRO ITEMIZADO",
                1280);
        }

        // Both spellings select the same SinCubicar filter; queries using the accented
        // "cubicación" do not contain "sin cubicacion" and only match through "sin cubicar".
        if (q.Contains("sin cubicar") || q.Contains("sin cubicacion"))
        {
            yield return new CommandPaletteItemVm(
                "Filtrar Partidas sin Cubicar",
                "Ir a Itemizado y mostrar partidas que no registran cantidades cubicadas",
                "Enter ↵",
                CommandPaletteCategory.Actions,
                () =>
                {
                    shell.RequestNavigate(ShellRoute.Itemized, new ItemizadoNavigationContext(FilterMode: ItemizadoFilterMode.SinCubicar));
                    showToast?.Invoke("Mostrando partidas sin cubicar.");
                    return Task.CompletedTask;
                },
                "\uE81E",
                true,
                "FILTRO ITEMIZADO",
                1280);
        }

        // 11) Export / Deliver extended queries
        if (q.Contains("exportar pdf") || q.Contains("exportar a pdf") || q.Contains("exportar oferta") || q.Contains("exportar excel") || q.Contains("exportar a excel") || q.Contains("generar oferta") || q.Contains("dossier"))
        {
            // All seven phrases lead to the same single item, which navigates to the offer
            // documents page.
            yield return new CommandPaletteItemVm(
                "Exportar Dossier de Oferta (PDF / Excel)",
                "Asistente de cierre comercial, validación técnica y generación de documentos",
                "Alt+O",
                CommandPaletteCategory.Actions,
                () =>
                {
                    shell.RequestNavigate(ShellRoute.OfferDocuments);
                    return Task.CompletedTask;
                },
                "\uE896",
                true,
                "EXPORTACIÓN",
                1300);
        }
    }

    /// <summary>
    /// A percent-marked number wins over a bare one: "margen 2 a 30%" extracts 30, while "margen 2
    /// a 30" extracts 2.
    /// </summary>
    private static bool TryExtractNumber(string text, out decimal value)
    {
        // The out value must be set on every path; 0 stays when no number is found.
        value = 0;
        var pctMatch = PctNumberRegex.Match(text);
        if (pctMatch.Success)
        {
            // The comma becomes a dot and parsing uses the invariant culture, so "12,5" and "12.5"
            // both give 12.5 whatever the user's locale.
            return decimal.TryParse(pctMatch.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }
        var numMatch = PureNumberRegex.Match(text);
        // Without a percent sign, the first standalone number in the text is used.
        return numMatch.Success && decimal.TryParse(numMatch.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static void RefreshActivePage(IShellNavigationHost shell)
    {
        // Only a ShellViewModel host can refresh its page; with any other implementation of the
        // navigation host this call does nothing.
        if (shell is ShellViewModel vm)
        {
            vm.RefreshCurrentPage();
        }
    }
}
