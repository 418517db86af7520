/*
 * Records for the itemized grid, for an import plan with partida and title counts and a
 * replace-confirmation flag, and for navigating to an item's cubicación.
 */
using System.Collections.Generic;

namespace MileTo;

public sealed record ItemizadoGridState(
    IReadOnlyList<ItemizadoRow> Rows,
    PartidaCompletionSummary Completion);

public sealed record ItemizadoImportPlan(
    IReadOnlyList<ItemizadoRow> Rows,
    int Partidas,
    int Titulos,
    bool RequiresReplaceConfirmation,
    int CurrentRowCount,
    string ActionLabel);

public sealed record ItemizadoCubicacionNavigation(
    string ItemId,
    string ItemCode,
    string Description);
