/*
 * Base for flat list rows; IsMaterial is always the inverse of IsGroupHeader.
 */
namespace MileTo.Wpf.Features.CubicacionSc;

public abstract class FlatRowVm
{
    public abstract bool IsGroupHeader { get; }

    public bool IsMaterial => !IsGroupHeader;
}
