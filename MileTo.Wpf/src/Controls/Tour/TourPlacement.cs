/*
 * Tour placements: one of the four sides, or Center.
 */
using MileTo.Wpf.Controls.Tour;

namespace MileTo.Wpf.Controls.Tour;

public enum TourPlacement
{
    Top,
    Bottom,
    Left,
    Right,
    Center
}
