/*
 * Holds one read-only checklist row with its label, status, issue count and optional category,
 * plus a command that passes the category to a filter callback supplied by the owner.
 */
using System;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Review;

public sealed class ChecklistItemVm
{
    private readonly Action<FinalReviewCategory?> onFilter;
    private readonly Func<bool> canFilter;

    public ChecklistItemVm(
        string text,
        ChecklistStatus status,
        int issueCount,
        FinalReviewCategory? category,
        Action<FinalReviewCategory?> onFilter,
        Func<bool> canFilter)
    {
        Text = text;
        Status = status;
        IssueCount = issueCount;
        Category = category;
        this.onFilter = onFilter;
        this.canFilter = canFilter;
        // The command can run only when canFilter returns true, the row has at least one issue and
        // a category is set; the lambda uses the constructor arguments, which hold the same values
        // as the read-only properties.
        NavigateCommand = new RelayCommand(ExecuteFilter, () => canFilter() && issueCount > 0 && category != null);
    }

    public string Text { get; }
    public ChecklistStatus Status { get; }
    public int IssueCount { get; }
    public FinalReviewCategory? Category { get; }

    public bool CanNavigate => IssueCount > 0 && Category != null;

    public ICommand NavigateCommand { get; }

    /// <summary>
    /// Pass and Warning each get their own symbol, and any other status value shows the cross.
    /// </summary>
    public string Icon => Status switch
    {
        ChecklistStatus.Pass => "✓",
        ChecklistStatus.Warning => "▲",
        _ => "✗"
    };

    private void ExecuteFilter() => onFilter(Category);
}
