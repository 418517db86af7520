/*
 * Contract that produces a BudgetVersionComparisonSummary. It compares a saved version against the
 * current project or against another version, or incoming itemized rows against the current
 * project, and labels name each side.
 */
using System.Collections.Generic;
using MileTo;

namespace MileTo;

public interface IVersionComparisonService
{
    BudgetVersionComparisonSummary Compare(BudgetVersionData baseline, ProjectFileData current,
        string baselineLabel = "Versión base", string currentLabel = "Estado actual");

    BudgetVersionComparisonSummary Compare(BudgetVersionData baseline, BudgetVersionData current,
        string baselineLabel, string currentLabel);

    BudgetVersionComparisonSummary CompareWithIncomingItemizado(
        IReadOnlyList<ItemizadoRow> incomingItems,
        ProjectFileData currentProject,
        string incomingLabel = "Aclaración / Addenda",
        string currentLabel = "Presupuesto Actual");
}
