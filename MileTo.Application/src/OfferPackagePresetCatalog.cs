namespace MileTo;

/// <summary>
/// Presets de paquete de oferta: conjuntos sugeridos de documentos a exportar.
/// </summary>
public static class OfferPackagePresetCatalog
{
    public const string Dossier = "Dossier";  // PDF + Carta
    public const string Mandante = "Mandante"; // Carta + Resumen
    public const string Interno = "Interno";
    public const string Banco = "Banco";       // Carta + Resumen + Control

    /// <summary>
    /// Resuelve DocumentId[] de plantillas a partir de un preset nombrado.
    /// </summary>
    public static IReadOnlyList<string> ResolveDocumentIds(string? preset)
    {
        // A blank preset resolves to no documents.
        if (string.IsNullOrWhiteSpace(preset))
        {
            return Array.Empty<string>();
        }

        // The preset name is trimmed and compared with case-sensitive constant patterns. Any
        // unrecognized name resolves to an empty list.
        return preset.Trim() switch
        {
            Dossier => new[] { "OfferPdf", "OfferLetter" },
            Mandante => new[] { "OfferLetter", "ResumenExcel" },
            Interno => null!,
            Banco => new[] { "OfferLetter", "ResumenExcel", "ControlExcel" },
            _ => Array.Empty<string>()
        };
    }
}
