
/*
 * Export asks for confirmation whenever the project's prices are not frozen, as judged by the
 * supplied freeze service or a default one.
 */
namespace MileTo;

public sealed class ExportPriceFreezePolicy
{
    private readonly ProjectPriceFreezeService freezeService;

    public ExportPriceFreezePolicy(ProjectPriceFreezeService? freezeService = null)
    {
        this.freezeService = freezeService ?? new ProjectPriceFreezeService();
    }

    public bool IsFrozen(ProjectInfoRow? proyecto) => freezeService.IsFrozen(proyecto);

    public bool RequiresConfirmation(ProjectInfoRow? proyecto) => !IsFrozen(proyecto);
}
