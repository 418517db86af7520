/*
 * Bundles the six services the itemizado page needs; From reads each from AppServices once, so the
 * record keeps whatever instances the container returned at that moment.
 */
namespace MileTo;

public sealed record ItemizadoPageServices(
    IItemizadoService Itemizado,
    IPartidaCompletionService PartidaCompletion,
    IItemizadoSpreadsheetReader ItemizadoSpreadsheet,
    IMaterialSearchService MaterialSearch,
    ImportarItemizadoUseCase ImportItemizado,
    PegarItemizadoUseCase PasteItemizado)
{
    public static ItemizadoPageServices From(AppServices services) => new(
        services.Itemizado,
        services.PartidaCompletion,
        services.ItemizadoSpreadsheet,
        services.MaterialSearch,
        services.ImportItemizado,
        services.PasteItemizado);
}
