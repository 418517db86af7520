/*
 * Rolls a list of review issues up into counts, an export gate and a confidence score. Every
 * property is computed again from Issues on each access, and nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public sealed class FinalReviewSummary
{
    public IReadOnlyList<FinalReviewIssue> Issues { get; init; } = Array.Empty<FinalReviewIssue>();
    public int TotalIssues => Issues.Count;
    public int BlockingCount => Issues.Count(x => x.Severity == FinalReviewSeverity.Blocker);
    public int CriticalCount => Issues.Count(x => x.Severity == FinalReviewSeverity.Critical);
    public int WarningCount => Issues.Count(x => x.Severity == FinalReviewSeverity.Warning);
    public int InfoCount => Issues.Count(x => x.Severity == FinalReviewSeverity.Info);
    /// <summary>
    /// An issue with Id "EMPTY|SUMMARY" adds its own Count, and every other empty-partida issue
    /// adds 1. For example, a summary with Count 7 plus two single issues gives 9.
    /// </summary>
    public int EmptyPartidas => Issues.Where(x => x.Category == FinalReviewCategory.EmptyPartida).Sum(x => x.Id == "EMPTY|SUMMARY" ? x.Count : 1);
    public int MaterialsWithoutPrice => Issues.Count(x => x.Category == FinalReviewCategory.MaterialWithoutPrice);
    public int AreasNotAssigned => Issues.Count(x => x.Category == FinalReviewCategory.AreaNotAssigned);
    /// <summary>
    /// Missing APUs and incomplete APUs are counted together.
    /// </summary>
    public int MissingApus => Issues.Count(x => x.Category == FinalReviewCategory.MissingApu || x.Category == FinalReviewCategory.ApuIncomplete);
    public int FormulaErrors => Issues.Count(x => x.Category == FinalReviewCategory.FormulaSyntaxError);
    /// <summary>
    /// Only blockers prevent export; critical issues and warnings do not.
    /// </summary>
    public bool ReadyToExport => BlockingCount == 0;
    public decimal ConfidencePct
    {
        get
        {
            // Info issues count 1 point each, except those in the MissingApu category.
            var infoPenalty = Issues.Count(x => x.Severity == FinalReviewSeverity.Info && x.Category != FinalReviewCategory.MissingApu);
            // For example, 1 blocker, 2 critical, 3 warnings and 4 info issues (one of them
            // MissingApu) give 100 − 20 − 20 − 12 − 3 = 45.
            var score = 100m
                        - (BlockingCount * 20m)
                        - (CriticalCount * 10m)
                        - (WarningCount * 4m)
                        - (infoPenalty * 1m);

            // Clamped to 0–100, so five or more blockers always score 0.
            return Math.Max(0m, Math.Min(100m, score));
        }
    }
}
