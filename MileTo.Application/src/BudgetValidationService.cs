/*
 * Collects validation issues in a list and works out every count and the summary by scanning issue
 * severities again on each read, so the figures always match the list. Issues arrive one at a time
 * through Add, or in bulk when Merge appends another result's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public sealed record BudgetValidationIssue(
    BudgetValidationSeverity Severity,
    string Scope,
    string Code,
    string Message,
    string Reference = "");

public sealed class BudgetValidationResult
{
    public List<BudgetValidationIssue> Issues { get; } = new();

    /// <summary>
    /// Only errors make a result invalid, so a result with warnings or info alone is still valid.
    /// </summary>
    public bool IsValid => ErrorCount == 0;

    public bool HasErrors => ErrorCount > 0;

    public bool HasWarnings => WarningCount > 0;

    public int ErrorCount => Issues.Count(x => x.Severity == BudgetValidationSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == BudgetValidationSeverity.Warning);

    public int InfoCount => Issues.Count(x => x.Severity == BudgetValidationSeverity.Info);

    /// <summary>
    /// For example, two errors and one warning give "2 errores · 1 advertencias · 0 info".
    /// </summary>
    public string Summary => $"{ErrorCount} errores · {WarningCount} advertencias · {InfoCount} info";

    public void Add(BudgetValidationSeverity severity, string scope, string code, string message, string reference = "")
    {
        Issues.Add(new BudgetValidationIssue(severity, scope, code, message, reference));
    }

    public void Merge(BudgetValidationResult? other)
    {
        if (other == null)
        {
            return;
        }

        // Issues are appended as they are, with no removal of duplicates, so an issue present in
        // both results appears twice.
        Issues.AddRange(other.Issues);
    }
}
