/*
 * View-model for one stepper entry, holding step data plus its navigation command.
 */
using System.Windows.Input;

namespace MileTo.Wpf.Shell;

public sealed class ShellWorkflowStepVm
{
    public int StepNumber { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsComplete { get; init; }
    public bool IsActive { get; init; }
    public bool IsAuxiliary { get; init; }
    /// <summary>
    /// Defaults to null, so whoever creates the view-model must set it.
    /// </summary>
    public ICommand NavigateCommand { get; init; } = null!;
}
