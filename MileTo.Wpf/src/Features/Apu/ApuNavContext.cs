/*
 * Carries the item id, code and description into APU workspace navigation.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

public sealed record ApuNavContext(string ItemId, string CodigoItem, string DescripcionItem) : WorkspaceNavigationContext;
