using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Una página renderizada y el total de páginas del documento (Image null si falló).</summary>
public sealed record PdfPageRenderResult(ImageSource? Image, int PageCount);

/// <summary>
/// Renderiza páginas de PDF a imágenes WPF con PDFium (Docnet.Core). Las imágenes salen
/// congeladas (Freeze), así que pueden usarse desde cualquier hilo. Nunca lanza por un PDF
/// ilegible: el conteo es 0 y la imagen null.
/// </summary>
public static class PdfPageRenderer
{
    /// <summary>PDFium no admite llamadas concurrentes: todos los accesos pasan de a uno.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static int GetPageCount(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return 0;

        Gate.Wait();
        try
        {
            using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1d));
            return reader.GetPageCount();
        }
        catch (Exception ex)
        {
            WpfAppHost.Logger?.Warning("PdfPreview", $"No se pudo leer el PDF '{path}'.", ex);
            return 0;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Renderiza la página <paramref name="pageIndex"/> (base 0) a <paramref name="dpi"/> puntos por pulgada.</summary>
    public static async Task<PdfPageRenderResult> RenderPageAsync(string path, int pageIndex, int dpi, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new PdfPageRenderResult(null, 0);

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => Render(path, pageIndex, dpi), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new PdfPageRenderResult(null, 0);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static PdfPageRenderResult Render(string path, int pageIndex, int dpi)
    {
        try
        {
            // PDF pages are laid out in points (1/72 in), so the scale for a dpi is dpi / 72.
            using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(Math.Max(dpi, 1) / 72d));
            var count = reader.GetPageCount();
            if (pageIndex < 0 || pageIndex >= count)
                return new PdfPageRenderResult(null, count);

            using var page = reader.GetPageReader(pageIndex);
            var width = page.GetPageWidth();
            var height = page.GetPageHeight();
            // PDFium leaves the paper transparent; it is painted white like a printed page.
            var bgra = page.GetImage(new NaiveTransparencyRemover(255, 255, 255), RenderFlags.RenderAnnotations);
            var bitmap = BitmapSource.Create(width, height, dpi, dpi, PixelFormats.Bgra32, null, bgra, width * 4);
            bitmap.Freeze();
            return new PdfPageRenderResult(bitmap, count);
        }
        catch (Exception ex)
        {
            WpfAppHost.Logger?.Warning("PdfPreview", $"No se pudo renderizar la página {pageIndex + 1} de '{path}'.", ex);
            return new PdfPageRenderResult(null, 0);
        }
    }
}
