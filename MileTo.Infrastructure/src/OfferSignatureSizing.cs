
/*
 * Converts the offer's signature size from millimetres to PDF points, defaulting missing or
 * non-positive values and clamping the others.
 */
namespace MileTo.Infrastructure;

public static class OfferSignatureSizing
{
    public static float WidthPt(OfferPdfSettings offer)
    {
        var value = offer?.SignatureWidthMm ?? 0;
        return MmToPt(value, 46, 15, 130);
    }

    public static float HeightPt(OfferPdfSettings offer)
    {
        var value = offer?.SignatureHeightMm ?? 0;
        return MmToPt(value, 16, 8, 60);
    }

    private static float MmToPt(int value, int fallback, int min, int max)
    {
        // A null offer or zero width gives 46 mm, about 130.4 pt; a width of 200 clamps to 130 mm.
        var clamped = value <= 0 ? fallback : Math.Clamp(value, min, max);
        return clamped * 72f / 25.4f;
    }
}
