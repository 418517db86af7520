/*
 * Navigation payload naming the contract whose version history is shown.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Contracts;

public sealed record ContractVersionsNavContext(ContractId ContractId) : WorkspaceNavigationContext;
