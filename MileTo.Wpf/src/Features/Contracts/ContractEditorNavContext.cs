/*
 * Navigation payload for the contract editor; a null Contract asks for a new draft.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Contracts;

public sealed record ContractEditorNavContext(Contract? Contract) : WorkspaceNavigationContext;
