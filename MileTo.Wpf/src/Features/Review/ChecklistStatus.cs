/*
 * Three review checklist outcomes: Pass, Warning and Fail.
 */
namespace MileTo.Wpf.Features.Review;

public enum ChecklistStatus
{
    Pass,
    Warning,
    Fail,
}
