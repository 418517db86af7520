/*
 * Implements IApuService by delegating APU creation and validation to a private ApuEngine.
 */
namespace MileTo;

public sealed class ApuService : IApuService
{
    private readonly ApuEngine engine = new();

    public ApuRow CrearDesdeItem(ItemizadoRow item) => engine.CreateFromItem(item);

    public List<string> Validar(ApuRow apu) => [.. engine.Validate(apu)];
}
