/*
 * Immutable set of three boolean options, each true unless given otherwise.
 */
namespace MileTo;

public sealed record CubicacionCloneOptions(
    bool ReplaceTarget = true,
    bool CopyQtyHeaders = true,
    bool CopyCellComments = true);
