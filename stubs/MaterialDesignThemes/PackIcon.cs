// Stand-in for MaterialDesignThemes' PackIcon (not served), drawing from Material.Icons' geometry:
// a control that fills the SVG path of its Kind with Foreground, scaled from the 24x24 icon box to its size.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

/// <summary>Draws one Material Design icon, chosen by <see cref="Kind"/>, in the <see cref="Control.Foreground"/> brush.</summary>
public class PackIcon : Control
{
    /// <summary>Side of the square box the icon paths are drawn in.</summary>
    private const double IconBox = 24d;

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind),
        typeof(PackIconKind),
        typeof(PackIcon),
        new FrameworkPropertyMetadata(
            default(PackIconKind),
            FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((PackIcon)d)._geometry = null));

    private Geometry? _geometry;

    /// <summary>The icon to draw.</summary>
    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>The icon's outline, parsed from Material.Icons' path data.</summary>
    public Geometry Data => _geometry ??= ParseGeometry(Kind);

    private static Geometry ParseGeometry(PackIconKind kind)
    {
        var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(ToMaterialIconKind(kind)));
        geometry.Freeze();
        return geometry;
    }

    private static MaterialIconKind ToMaterialIconKind(PackIconKind kind) => kind switch
    {
        PackIconKind.ArrowExpandHorizontal => MaterialIconKind.ArrowExpandHorizontal,
        PackIconKind.ChevronDown => MaterialIconKind.ChevronDown,
        PackIconKind.ChevronUp => MaterialIconKind.ChevronUp,
        PackIconKind.Close => MaterialIconKind.Close,
        PackIconKind.FitToPage => MaterialIconKind.FitToPage,
        PackIconKind.Magnify => MaterialIconKind.Magnify,
        PackIconKind.RotateLeft => MaterialIconKind.RotateLeft,
        PackIconKind.RotateRight => MaterialIconKind.RotateRight,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    protected override Size MeasureOverride(Size constraint) =>
        new(Math.Min(IconBox, constraint.Width), Math.Min(IconBox, constraint.Height));

    protected override Size ArrangeOverride(Size arrangeBounds) => arrangeBounds;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty || e.Property == BackgroundProperty)
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        if (Background is not null)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(size));
        }

        var scale = Math.Min(size.Width, size.Height) / IconBox;
        if (scale <= 0 || double.IsNaN(scale))
        {
            return;
        }

        // Uniform scale, centred in the control's box.
        drawingContext.PushTransform(new TranslateTransform(
            (size.Width - IconBox * scale) / 2,
            (size.Height - IconBox * scale) / 2));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(Foreground, null, Data);
        drawingContext.Pop();
        drawingContext.Pop();
    }
}
