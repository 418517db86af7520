/*
 * Immutable record describing one workflow step as built by BuildSteps.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

public sealed record ShellWorkflowStepDefinition(
    string Title,
    string Detail,
    ShellRoute NavigateRoute,
    bool IsComplete,
    bool IsActive,
    bool IsAuxiliary,
    int StepNumber);
