/*
 * Display record for one pasted row in the preview: status icon and brush, parsed fields,
 * rejection state and reason, and the CubicacionClipboardRow it came from.
 */
using System.Windows;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class PastePreviewRowVm
{
    public string StatusIcon { get; init; } = "";
    public Brush StatusColor { get; init; } = Brushes.Transparent;
    public string? Codigo { get; init; }
    public string? Descripcion { get; init; }
    public string Unidad { get; init; } = "";
    public string CantidadRaw { get; init; } = "";
    public string? RejectionReason { get; init; }
    public bool IsRejected { get; init; }
    public CubicacionClipboardRow Source { get; init; } = null!;
}
