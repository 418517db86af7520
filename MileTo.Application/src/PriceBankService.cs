/*
 * Imports project materials into a price bank, previews the bank-driven price changes for a
 * project, and writes those changes onto the project's material rows. Import consolidates rows
 * through the domain service and calls the store only when there is something to save. Applying
 * first checks the freeze state, then builds or accepts a set of updates keyed by code ignoring
 * case, edits each matching material in place and counts them. Search, count and delete are passed
 * straight to the store.
 */
using MileTo;

namespace MileTo;

public sealed record PriceBankApplyResult(PriceBankApplyStatus Status, int AppliedCount);

public sealed class PriceBankApplicationService
{
    private readonly IPriceBankStore _repository;
    private readonly PriceBankService _domain;
    private readonly ProjectPriceFreezeService _freeze;

    /// <summary>
    /// The store is required; a null domain or freeze service is replaced by a new default
    /// instance.
    /// </summary>
    public PriceBankApplicationService(IPriceBankStore repository, PriceBankService domain = null, ProjectPriceFreezeService freeze = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _domain = domain ?? new PriceBankService();
        _freeze = freeze ?? new ProjectPriceFreezeService();
    }

    public PriceBankImportResult ImportFromProject(IEnumerable<MaterialRow> materiales, string proyectoOrigen = "")
    {
        var materials = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        var entries = _domain.Consolidate(materials, proyectoOrigen);
        // When consolidation yields no entries, the store is not called and zero is reported as
        // upserted; the result pairs rows read with entries saved.
        var upserted = entries.Count == 0 ? 0 : _repository.UpsertMany(entries);
        return new PriceBankImportResult(materials.Count, upserted);
    }

    public IReadOnlyList<PriceBankPriceUpdate> PreviewProjectUpdates(IEnumerable<MaterialRow> projectMaterials, decimal valorUfProyecto = 0m)
    {
        // Bank entries whose codes differ only in case collapse to the first one, so the lookup
        // holds one entry per code.
        var registry = _repository.GetAll()
            .GroupBy(e => e.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return _domain.BuildProjectUpdates(projectMaterials, registry, valorUfProyecto);
    }

    public PriceBankApplyResult ApplyBankPricesToProject(IList<MaterialRow> projectMaterials, ProjectInfoRow proyecto, IReadOnlyList<PriceBankPriceUpdate> selectedUpdates = null, decimal valorUfProyecto = 0m, bool allowWhenFrozen = false)
    {
        if (projectMaterials == null || projectMaterials.Count == 0)
        {
            return new PriceBankApplyResult(PriceBankApplyStatus.NothingToApply, 0);
        }
        if (_freeze.IsFrozen(proyecto) && !allowWhenFrozen)
        {
            return new PriceBankApplyResult(PriceBankApplyStatus.BlockedByFrozenPrices, 0);
        }

        // Without a caller selection, every update from the full bank preview is applied; a
        // selection holding two codes equal ignoring case makes ToDictionary throw.
        var updates = (selectedUpdates ?? PreviewProjectUpdates(projectMaterials, valorUfProyecto))
            .ToDictionary(u => u.Codigo, StringComparer.OrdinalIgnoreCase);
        if (updates.Count == 0)
        {
            return new PriceBankApplyResult(PriceBankApplyStatus.NothingToApply, 0);
        }

        var applied = 0;
        foreach (var material in projectMaterials)
        {
            // The normalized code drives both the update lookup and the bank fetch; materials with
            // no matching update keep all their values.
            var code = _domain.NormalizeCode(material.Codigo);
            if (!updates.TryGetValue(code, out var update))
            {
                continue;
            }

            material.MatClp = update.MatClpNuevo;
            material.MoClp = update.MoClpNuevo;
            var banco = _repository.GetByCodigo(code);
            // When the bank's factor base differs, the row switches to a factor formula with the
            // bank's base, and MO is recomputed for the project, replacing the MoClpNuevo set just
            // above.
            if (banco != null && PriceBankService.BaseFactorDifiere(banco, material))
            {
                material.MoFormulaTipo = "Factor";
                material.MoFactorBase = banco.MoFactorBase;
                material.MoClp = MaterialMoResolver.MoClpEfectiva(material, proyecto);
            }
            // The project UF wins over the UF stored with the update: with valorUfProyecto 0 and
            // UfUsadaClpNuevo 37000, prices are recalculated at 37000; if both are zero, the UF
            // prices are copied as given.
            var ufParaRecalculo = valorUfProyecto > 0 ? valorUfProyecto : update.UfUsadaClpNuevo;
            if (ufParaRecalculo > 0)
            {
                material.RecalcularUf(ufParaRecalculo);
            }
            else
            {
                material.MatUf = update.MatUfNuevo;
                material.MoUf = update.MoUfNuevo;
            }
            material.FechaPrecio = update.FechaPrecioNuevo;
            material.Proveedor = update.ProveedorNuevo;
            material.MonedaPrecio = update.MonedaNueva;
            material.OrigenPrecio = "Banco de precios";
            material.UltimaActualizacionPrecio = AppClock.Now;
            // When a frozen project is updated through allowWhenFrozen, the new price is
            // snapshotted so the frozen record follows it.
            if (_freeze.IsFrozen(proyecto))
            {
                material.PrecioCongelado = _freeze.SnapshotMaterial(material, proyecto);
            }
            applied++;
        }
        return new PriceBankApplyResult(PriceBankApplyStatus.Applied, applied);
    }

    public IReadOnlyList<PriceBankEntry> Search(string text) => _repository.Search(text);
    public int Count() => _repository.Count();
    public int DeleteAll() => _repository.DeleteAll();
}
