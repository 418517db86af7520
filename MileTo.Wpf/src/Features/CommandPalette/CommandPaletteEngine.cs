/*
 * Builds the ranked result list for a command palette from several sources: natural-language
 * actions, a fixed set of module and file commands, the shared price bank and, when a project is
 * loaded, contract items, takeoff rows, unit-price analysis resources and common-service boards.
 * Search runs each source past the category filter, scores candidates with FuzzyMatcher and keeps
 * only positive scores. A per-source bonus is added, so project data outranks bank entries at
 * equal match quality. Each result carries a closure that, when executed, passes navigation
 * context to the shell and requests a route, or runs a file, dialog or undo command. Nothing is
 * cached between calls, so every search reads the current session and bank contents.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using MileTo.Wpf.Features.CommandPalette;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CommandPalette;

public sealed class CommandPaletteEngine
{
    /// <summary>
    /// Source of every project collection searched here, and the place where takeoff navigation
    /// context is written before navigating.
    /// </summary>
    private readonly BudgetProjectSession session;
    private readonly IShellNavigationHost shell;
    private readonly IPriceBankStore priceBankStore;
    private readonly IProjectWorkspaceService workspace;
    private readonly WpfUndoService undo;

    public CommandPaletteEngine(
        BudgetProjectSession session,
        IShellNavigationHost shell,
        IPriceBankStore priceBankStore,
        IProjectWorkspaceService workspace,
        WpfUndoService undo)
    {
        this.session = session;
        this.shell = shell;
        this.priceBankStore = priceBankStore;
        this.workspace = workspace;
        this.undo = undo;
    }

    /// <summary>
    /// Returns at most 50 items. With filter All, every source is searched; a specific value
    /// searches only the sources that list it. Materiales also pulls in takeoff and APU rows, which
    /// keep their own categories in the result. showToast is forwarded only to the natural-language
    /// parser.
    /// </summary>
    public IReadOnlyList<CommandPaletteItemVm> Search(string rawQuery, CommandPaletteCategory categoryFilter = CommandPaletteCategory.All, System.Action<string>? showToast = null)
    {
        // A null query becomes an empty string, so the parser and FuzzyMatcher never receive null.
        var query = rawQuery?.Trim() ?? string.Empty;
        var results = new List<CommandPaletteItemVm>();

        // 0. Línea de comandos en lenguaje natural (Ej: "Agregar Interruptor Térmico Termomagnético Territorial 6A" o "cubica cable 6mm")
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Parsed actions skip FuzzyMatcher entirely; their rank depends only on the Score and
            // IsHeroAction values they were created with.
            var nlActions = NaturalLanguageActionParser.Parse(query, session, shell, priceBankStore, undo, showToast!);
            foreach (var action in nlActions)
            {
                if (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Actions)
                    results.Add(action);
            }
        }

        // 1. Navegación de módulos (estático)
        if (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Navigation || categoryFilter == CommandPaletteCategory.Actions)
        {
            // The Actions filter also enters this block because the static list mixes Navigation
            // and Actions items; the check below then drops items whose category differs from the
            // selected one.
            foreach (var item in GetStaticNavigationItems())
            {
                if (categoryFilter != CommandPaletteCategory.All && item.Category != categoryFilter) continue;
                var score = FuzzyMatcher.Score(item.Title, query, item.Subtitle);
                if (score > 0)
                {
                    // Score is written onto the item itself; GetStaticNavigationItems builds new
                    // instances on every call, so a score never carries over into the next search.
                    item.Score = score;
                    results.Add(item);
                }
            }
        }

        // A project counts as present when the workspace reports one open or the session already
        // holds itemized rows; the project-only sections below all require this flag.
        bool hasProject = workspace.HasOpenProject || session.Itemizado.Count > 0;

        // 2. Otimización: Pre-agrupar ItemizadoRow por ID en O(N) para búsquedas O(1) ultrarrápidas
        var itemizadoMap = session.Itemizado
            .Where(p => !p.EsTitulo)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());

        // 3. Partidas contractuales
        if (hasProject && (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Partidas))
        {
            // Rows flagged EsTitulo are skipped, so only non-title rows become results.
            foreach (var partida in session.Itemizado)
            {
                if (partida.EsTitulo) continue;

                // Example: Item "3.2" and Descripcion "Excavación" give "3.2 — Excavación"; a
                // blank Item leaves just the description.
                var title = !string.IsNullOrWhiteSpace(partida.Item) ? $"{partida.Item} — {partida.Descripcion}" : partida.Descripcion;
                var subtitle = $"Partida contractual #{partida.Item} · {partida.Unidad} · Cant: {partida.Cantidad:N2}";

                // Matched on the description with the item code as secondary text; a match gets a
                // +50 bonus, the highest of any source.
                var score = FuzzyMatcher.Score(partida.Descripcion, query, partida.Item);
                if (score > 0)
                {
                    // Values are copied into locals, so the closure navigates with the data as it
                    // was at search time even if the row changes before the item is executed.
                    var pId = partida.Id;
                    var pItem = partida.Item;
                    var pDesc = partida.Descripcion;
                    
                    results.Add(new CommandPaletteItemVm(
                        title,
                        subtitle,
                        $"#{partida.Item}",
                        CommandPaletteCategory.Partidas,
                        async () =>
                        {
                            // The context is stored on the session and also handed to
                            // RequestNavigate as the route parameter.
                            session.PendingTakeoffNavigation = new TakeoffNavigationContext(pId, pItem, pDesc);
                            shell.RequestNavigate(ShellRoute.Takeoff, session.PendingTakeoffNavigation);
                            // Awaiting an already completed task only makes the lambda a valid
                            // async Func<Task>; the whole action finishes synchronously.
                            await Task.CompletedTask;
                        },
                        icon: "\uE8A5",
                        score: score + 50
                    ));
                }
            }
        }

        // 4. Cubicación detallada
        if (hasProject && (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Cubicacion || categoryFilter == CommandPaletteCategory.Materiales))
        {
            // The cap counts matches, not rows scanned: once 35 rows have scored above zero the
            // loop stops, so later rows are never scored even if they would rank higher.
            int cubicLimit = 0;
            foreach (var c in session.Cubicacion)
            {
                if (cubicLimit >= 35) break;
                // Rows with neither description nor code carry nothing to show or match, so they
                // are skipped.
                if (string.IsNullOrWhiteSpace(c.Descripcion) && string.IsNullOrWhiteSpace(c.Codigo)) continue;

                // Code and category are joined with a space as secondary match text; Codigo "X1"
                // and Categoria "Cables" give "X1 Cables".
                var score = FuzzyMatcher.Score(c.Descripcion, query, c.Codigo + " " + c.Categoria);
                if (score > 0)
                {
                    cubicLimit++;
                    var rItemId = c.ItemId;
                    var rRowId = c.Id;
                    var rCodigo = c.Codigo ?? "";
                    // itemizadoMap holds only non-title rows keyed by Id, keeping the first row
                    // when several share an Id; a row whose ItemId points to a title or to no row
                    // gets no parent and falls back to the "Cubicación" header and an empty
                    // description.
                    var parentPartida = itemizadoMap.TryGetValue(rItemId, out var p) ? p : null;

                    var headerLabel = parentPartida != null ? $"Partida {parentPartida.Item}" : "Cubicación";
                    var partidaDesc = parentPartida?.Descripcion ?? "";
                    // Both code and description present give "code — description"; otherwise the
                    // description alone, then the code, then "Recurso" when the code is null.
                    var summary = (string.IsNullOrWhiteSpace(c.Codigo) || string.IsNullOrWhiteSpace(c.Descripcion)) 
                        ? (string.IsNullOrWhiteSpace(c.Descripcion) ? c.Codigo ?? "Recurso" : c.Descripcion) 
                        : $"{c.Codigo} — {c.Descripcion}";
                    
                    // A positive CLP price wins and shows with its unit; with no price only the
                    // unit is shown; with neither, nothing is appended.
                    var priceStr = c.PrecioUnitClpConFallback > 0 ? $" · ${c.PrecioUnitClpConFallback:N0} / {c.Unidad}" : (!string.IsNullOrWhiteSpace(c.Unidad) ? $" · {c.Unidad}" : "");
                    var cantStr = c.Cantidad > 0 ? $" · Cant: {c.Cantidad:N2}" : "";
                    var subtitle = $"{headerLabel} ({partidaDesc}){cantStr}{priceStr}";

                    results.Add(new CommandPaletteItemVm(
                        summary,
                        subtitle,
                        headerLabel,
                        CommandPaletteCategory.Cubicacion,
                        async () =>
                        {
                            // parentPartida is captured as a reference, so its Item is read when
                            // the action runs; the row Id and code are also passed so the takeoff
                            // page receives the specific row, not just its item.
                            session.PendingTakeoffNavigation = new TakeoffNavigationContext(rItemId, parentPartida?.Item ?? "", partidaDesc, rRowId, rCodigo);
                            shell.RequestNavigate(ShellRoute.Takeoff, session.PendingTakeoffNavigation);
                            await Task.CompletedTask;
                        },
                        icon: "\uE805",
                        score: score + 45
                    ));
                }
            }
        }

        // 5. Análisis de Precios Unitarios (APU)
        if (hasProject && (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Apu || categoryFilter == CommandPaletteCategory.Materiales))
        {
            // One cap of 25 matches is shared by all APUs. It is checked in both loops because the
            // inner break only leaves the inner loop.
            int apuLimit = 0;
            foreach (var eq in session.Apus)
            {
                if (apuLimit >= 25) break;
                // APUs whose resource list is null are skipped.
                if (eq.Recursos == null) continue;
                
                var parentPartida = itemizadoMap.TryGetValue(eq.ItemId, out var p) ? p : null;
                // Without a matching non-title row the header shows the raw ItemId instead of the
                // item code.
                var headerLabel = parentPartida != null ? $"Partida {parentPartida.Item}" : $"Partida {eq.ItemId}";
                
                foreach (var r in eq.Recursos)
                {
                    if (apuLimit >= 25) break;
                    if (string.IsNullOrWhiteSpace(r.Descripcion) && string.IsNullOrWhiteSpace(r.CodigoMaterial)) continue;

                    var score = FuzzyMatcher.Score(r.Descripcion, query, r.CodigoMaterial);
                    if (score > 0)
                    {
                        apuLimit++;
                        var aItemId = eq.ItemId;
                        var aCodigo = r.CodigoMaterial ?? "";
                        var aDesc = r.Descripcion ?? "";

                        var summary = (string.IsNullOrWhiteSpace(r.CodigoMaterial) || string.IsNullOrWhiteSpace(r.Descripcion))
                            ? (string.IsNullOrWhiteSpace(r.Descripcion) ? r.CodigoMaterial ?? "Insumo APU" : r.Descripcion)
                            : $"{r.CodigoMaterial} — {r.Descripcion}";
                        
                        // The base UF price is preferred, then PrecioUf; when neither is positive
                        // no price text is shown. Both are formatted with three decimals.
                        var priceStr = r.PrecioBaseUf > 0 ? $" · {r.PrecioBaseUf:N3} UF / {r.Unidad}" : (r.PrecioUf > 0 ? $" · {r.PrecioUf:N3} UF / {r.Unidad}" : "");
                        var subtitle = $"APU {headerLabel} · Rend: {r.Rendimiento:N2} {r.Unidad}{priceStr}";

                        results.Add(new CommandPaletteItemVm(
                            summary,
                            subtitle,
                            parentPartida != null ? $"Partida {parentPartida.Item}" : "APU",
                            CommandPaletteCategory.Apu,
                            async () =>
                            {
                                // Null code or description reach the APU route as empty strings.
                                shell.RequestNavigate(ShellRoute.Apu, new Features.Apu.ApuNavContext(aItemId, aCodigo, aDesc));
                                await Task.CompletedTask;
                            },
                            icon: "\uE8C0",
                            score: score + 40
                        ));
                    }
                }
            }
        }

        // 6. Tableros SC (servicios comunes)
        if (hasProject && (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.TablerosSc))
        {
            // Boards have no cap. Each board and each of its circuits is scored independently, so
            // a circuit can match even when its board does not.
            foreach (var cd in session.CubicacionSC)
            {
                var score = FuzzyMatcher.Score(cd.Nombre, query, cd.Descripcion);
                if (score > 0)
                {
                    // Board matches get +40, the same bonus as APU resources.
                    results.Add(new CommandPaletteItemVm(
                        $"Tablero: {cd.Nombre}",
                        $"{cd.Circuitos.Count} circuitos · {cd.Descripcion}",
                        "Tablero",
                        CommandPaletteCategory.TablerosSc,
                        async () =>
                        {
                            shell.RequestNavigate(ShellRoute.CubicacionSc);
                            await Task.CompletedTask;
                        },
                        icon: "\uE74C",
                        score: score + 40
                    ));
                }

                foreach (var ckt in cd.Circuitos)
                {
                    var cktSummary = $"{cd.Nombre} / C{ckt.Numero}: {ckt.Descripcion}";
                    // The score variable is reused. The circuit is matched on its description with
                    // "board C number" as secondary text, so board "TG", circuit 3 gives "TG C3";
                    // circuit matches get no bonus.
                    score = FuzzyMatcher.Score(ckt.Descripcion, query, $"{cd.Nombre} C{ckt.Numero}");
                    if (score > 0)
                    {
                        results.Add(new CommandPaletteItemVm(
                            cktSummary,
                            $"Tipo: {ckt.Tipo} · Cable: {ckt.ConductorDerivacion} {ckt.SeccionDerivacion} · {ckt.PotenciaW:N0} W",
                            $"C{ckt.Numero}",
                            CommandPaletteCategory.TablerosSc,
                            async () =>
                            {
                                // Both board and circuit results open the CubicacionSc route
                                // without a context object.
                                shell.RequestNavigate(ShellRoute.CubicacionSc);
                                await Task.CompletedTask;
                            },
                            icon: "\uE719",
                            score: score
                        ));
                    }
                }
            }
        }

        // 7. Banco de precios / Banco Insumos
        if (categoryFilter == CommandPaletteCategory.All || categoryFilter == CommandPaletteCategory.Materiales)
        {
            // The price bank is searched even without a project. At most 15 matches are kept, and
            // each gets +30, the lowest bonus.
            int bankLimit = 0;
            foreach (var b in priceBankStore.GetAll())
            {
                if (bankLimit >= 15) break;
                var score = FuzzyMatcher.Score(b.Descripcion, query, b.Codigo);
                if (score > 0)
                {
                    bankLimit++;
                    var bCode = b.Codigo ?? "";
                    results.Add(new CommandPaletteItemVm(
                        $"{b.Codigo} — {b.Descripcion}",
                        $"Banco de Precios · ${b.MatClpConFallback:N0} / {b.Unidad}",
                        "Insumo Central",
                        CommandPaletteCategory.Materiales,
                        async () =>
                        {
                            // The bank code, with null turned into an empty string, is passed as
                            // the price-route context.
                            shell.RequestNavigate(ShellRoute.Prices, new PriceBankNavigationContext(bCode));
                            await Task.CompletedTask;
                        },
                        icon: "\uE8B8",
                        score: score + 30
                    ));
                }
            }
        }

        // Hero items come first, then higher scores. LINQ ordering is stable, so ties keep
        // insertion order: parsed actions, static items, partidas, takeoff, APU, boards, bank.
        // Example: a partida with raw score 10 ranks at 60, above a bank entry with raw 25 at 55.
        // Only the first 50 are returned.
        return results.OrderByDescending(r => r.IsHeroAction).ThenByDescending(r => r.Score).Take(50).ToList();
    }

    /// <summary>
    /// Enumerated lazily and rebuilt on every call. IsReadOnly is read during enumeration, so a
    /// read-only session gets no editing, saving or undo commands. Shortcut texts are display
    /// labels only and bind no keys here.
    /// </summary>
    private IEnumerable<CommandPaletteItemVm> GetStaticNavigationItems()
    {
        yield return new CommandPaletteItemVm("Dashboard / Cockpit Financiero", "Panel ejecutivo de control y resumen de rentabilidad", "Alt+1", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Dashboard); await Task.CompletedTask; }, icon: "\uE80F");
        yield return new CommandPaletteItemVm("Itemizado Contractual", "Estructura de partidas, cubicaciones base y modelos comerciales", "Alt+2", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Itemized); await Task.CompletedTask; }, icon: "\uE8A5");
        yield return new CommandPaletteItemVm("Cubicación de Partidas", "Desarrollo de mediciones, fórmulas y memorias de cálculo", "Alt+3", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Takeoff); await Task.CompletedTask; }, icon: "\uE805");
        yield return new CommandPaletteItemVm("Cubicación SC (Circuitos)", "Tableros, alimentadores y circuitos de servicios comunes", "Alt+Shift+3", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.CubicacionSc); await Task.CompletedTask; }, icon: "\uE74C");
        yield return new CommandPaletteItemVm("Análisis de Precios Unitarios (APU)", "Composición de materiales, mano de obra y equipos", "Alt+4", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Apu); await Task.CompletedTask; }, icon: "\uE8C0");
        yield return new CommandPaletteItemVm("Estructura de Costos y Cierre", "Gastos generales, utilidad, factores por familia y políticas", "Alt+C", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Costo); await Task.CompletedTask; }, icon: "\uE945");
        yield return new CommandPaletteItemVm("Banco de Precios Central", "Biblioteca corporativa de insumos y rendimientos", "Alt+6", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Prices); await Task.CompletedTask; }, icon: "\uE8B8");
        yield return new CommandPaletteItemVm("Cotizaciones de Proveedores", "Comparador de ofertas, listas de precios y adjudicaciones", "Alt+7", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Quotes); await Task.CompletedTask; }, icon: "\uE775");
        yield return new CommandPaletteItemVm("Estados de pago", "Cronograma mensual de cobros, anticipos y retenciones de la obra", "", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.EstadosPagos); await Task.CompletedTask; }, icon: "\uE787");
        yield return new CommandPaletteItemVm("Cronograma de Obra (Gantt)", "Programación macro de capítulos, plazos y exportación a MS Project / Excel", "", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Schedule); await Task.CompletedTask; }, icon: "\uE787");
        yield return new CommandPaletteItemVm("Lista Consolidada de Compra", "Explosión de insumos de compra con stock y mermas", "Alt+8", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Purchases); await Task.CompletedTask; }, icon: "\uE7BF");
        yield return new CommandPaletteItemVm("Oferta Comercial y Exportación", "Asistente de propuesta formal, cartas y reportes PDF/Excel", "F8 · Alt+O", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.OfferDocuments); await Task.CompletedTask; }, icon: "\uE896");
        yield return new CommandPaletteItemVm("Versiones y Trazabilidad", "Historial de versiones y auditoría del presupuesto", "Alt+0", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Versions); await Task.CompletedTask; }, icon: "\uE81C");
        yield return new CommandPaletteItemVm("Preferencias", "Configuración general, roles y temas de la aplicación", "Alt+,", CommandPaletteCategory.Navigation, async () => { shell.RequestNavigate(ShellRoute.Preferences); await Task.CompletedTask; }, icon: "\uE713");
        yield return new CommandPaletteItemVm("Acerca de MileTo", "Presentación corporativa, versión, licencia y novedades", "", CommandPaletteCategory.Actions, async () => { shell.ShowAboutDialog(); await Task.CompletedTask; }, icon: "\uE946");

        // Acciones de Archivo y ayuda
        yield return new CommandPaletteItemVm("Atajos de teclado", "Ver todos los atajos de teclado del sistema", "F1", CommandPaletteCategory.Actions, async () =>
        {
            // Opening the dialog is queued on the dispatcher and not awaited, so the action's task
            // completes before the dialog shows; without a main window no dialog opens.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (System.Windows.Application.Current?.MainWindow is Window owner)
                {
                    KeyboardShortcutsDialog.Show(owner);
                }
            });
            await Task.CompletedTask;
        }, icon: "\uE765");
        // The shell's task is returned directly, so awaiting ExecuteAsync waits for the whole open
        // operation; the file commands below work the same way.
        yield return new CommandPaletteItemVm("Abrir proyecto", "Abrir un presupuesto existente", "Ctrl+O", CommandPaletteCategory.Actions, () => shell.OpenProjectAsync(), icon: "\uE8E5");

        // New, save, close, batch replace, undo and redo are offered only when the session is
        // editable; opening a project stays available.
        if (!session.IsReadOnly)
        {
            yield return new CommandPaletteItemVm("Nuevo proyecto", "Crear un nuevo presupuesto", "Ctrl+N", CommandPaletteCategory.Actions, () => shell.NewProjectAsync(), icon: "\uE710");
            yield return new CommandPaletteItemVm("Guardar proyecto", "Guardar cambios en archivo SQLite .qce", "Ctrl+S", CommandPaletteCategory.Actions, () => shell.SaveProjectAsync(), icon: "\uE74E");
            yield return new CommandPaletteItemVm("Guardar como", "Guardar copia del presupuesto con nuevo nombre", "Ctrl+Shift+S", CommandPaletteCategory.Actions, () => shell.SaveProjectAsAsync(), icon: "\uE792");
            yield return new CommandPaletteItemVm("Cerrar proyecto", "Cerrar el presupuesto activo", "Ctrl+W", CommandPaletteCategory.Actions, () => shell.CloseProjectAsync(), icon: "\uE8BB");
            
            yield return new CommandPaletteItemVm("Buscar y Reemplazar Material", "Reemplazar un material en todas las partidas manteniendo metrajes y fórmulas", "Ctrl+H", CommandPaletteCategory.Actions, async () =>
            {
                shell.RequestNavigate(ShellRoute.Takeoff);
                // The dialog is queued on the dispatcher after the takeoff navigation request
                // rather than run inline. When Execute returns, the current page is refreshed so
                // it reflects any replacements.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    var owner = System.Windows.Application.Current?.MainWindow;
                    Wpf.Features.Cubicacion.MaterialBatchReplaceDialog.Execute(owner, session, priceBankStore, undo);
                    shell.RefreshCurrentPage();
                });
                await Task.CompletedTask;
            }, icon: "\uE8B8");

            yield return new CommandPaletteItemVm("Cambio de Línea o Familia Masivo", "Sustitución masiva de familias de materiales e ingeniería de valor", "Ctrl+Shift+H", CommandPaletteCategory.Actions, async () =>
            {
                shell.RequestNavigate(ShellRoute.Takeoff);
                // Same sequence as the material replace: navigate, queue the family dialog, then
                // refresh the page once it returns.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    var owner = System.Windows.Application.Current?.MainWindow;
                    Wpf.Features.Cubicacion.FamilyBatchReplaceDialog.Execute(owner, session, priceBankStore, undo);
                    shell.RefreshCurrentPage();
                });
                await Task.CompletedTask;
            }, icon: "\uE8B8");

            // Undo and redo act on the session and then refresh the page, which otherwise would
            // keep showing the previous state.
            yield return new CommandPaletteItemVm("Deshacer", "Deshacer la última acción realizada", "Ctrl+Z", CommandPaletteCategory.Actions, async () => { undo.Undo(session); shell.RefreshCurrentPage(); await Task.CompletedTask; }, icon: "\uE7A7");
            yield return new CommandPaletteItemVm("Rehacer", "Rehacer la última acción deshecha", "Ctrl+Y", CommandPaletteCategory.Actions, async () => { undo.Redo(session); shell.RefreshCurrentPage(); await Task.CompletedTask; }, icon: "\uE7A6");
        }
    }
}
