using System.Windows.Media;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Una página de la vista previa PDF: nace como marcador (Image null) y recibe su imagen cuando
/// termina de renderizarse.
/// </summary>
public sealed class PdfPreviewPageItem : ViewModelBase
{
    private ImageSource? image;

    public PdfPreviewPageItem(int pageIndex, ImageSource? image)
    {
        PageIndex = pageIndex;
        this.image = image;
    }

    public int PageIndex { get; }

    public ImageSource? Image
    {
        get => image;
        set => SetProperty(ref image, value);
    }
}
