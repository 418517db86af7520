/*
 * Freezes a project's prices. It stamps the project with one time and user, copies the current UF
 * and USD exchange values into their frozen fields, stores each item's summed sale total from an
 * optional cost breakdown, and snapshots every coded material's prices. SnapshotMaterial builds
 * each material snapshot, with ResolveMaterialClp choosing between a stored CLP price and a UF
 * price converted at the material's or the project's UF value.
 */
namespace MileTo;

public sealed class ProjectPriceFreezeService
{
    public bool IsFrozen(ProjectInfoRow? proyecto)
        => proyecto?.PreciosCongelados == true;

    public void Freeze(ProjectFileData data, string? usuario, CostBreakdown? currentCost = null)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        // A missing project record is created and attached to the data so the freeze fields always
        // have a place to be written.
        var proyecto = data.Proyecto ?? (data.Proyecto = new ProjectInfoRow());
        // One timestamp is shared by the project, the frozen items and every material snapshot, so
        // they all carry the same freeze time.
        var congeladoEn = AppClock.Now;
        proyecto.PreciosCongelados = true;
        proyecto.FechaCongelamientoPrecios = congeladoEn;
        proyecto.UsuarioCongelamientoPrecios = usuario ?? "";
        proyecto.ValorUfClpCongelado = proyecto.ValorUfClp;
        proyecto.TipoCambioUsdClpCongelado = proyecto.TipoCambioUsdClp;
        proyecto.FechaTipoCambioCongelado = proyecto.FechaTipoCambio;

        // Sale totals are summed per item id without regard to case. For example, origins "A" with
        // 100 and "a" with 50 give A = 150. A null breakdown yields an empty map, so no item price
        // is frozen.
        var totalVentaPorItem = (currentCost?.Origenes ?? Enumerable.Empty<CostOriginBreakdown>())
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
            .GroupBy(x => x.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.VentaClp), StringComparer.OrdinalIgnoreCase);

        foreach (var itemizado in data.Itemizado)
        {
            if (string.IsNullOrWhiteSpace(itemizado.Id))
                continue;
            // Items with no matching total, or a total of zero or less, keep whatever frozen price
            // they already had.
            if (!totalVentaPorItem.TryGetValue(itemizado.Id, out var venta) || venta <= 0)
                continue;

            itemizado.PrecioVentaCongeladoClp = venta;
            itemizado.FechaPrecioVentaCongelado = congeladoEn;
        }

        // Materials without a code are skipped; any earlier snapshot on a coded material is
        // replaced.
        foreach (var material in data.Materiales.Where(m => !string.IsNullOrWhiteSpace(m.Codigo)))
            material.PrecioCongelado = SnapshotMaterial(material, proyecto, congeladoEn);
    }

    public PrecioCongeladoRow SnapshotMaterial(MaterialRow material, ProjectInfoRow proyecto, DateTime? congeladoEn = null)
    {
        if (material == null)
            throw new ArgumentNullException(nameof(material));
        if (proyecto == null)
            throw new ArgumentNullException(nameof(proyecto));

        // The material's own UF value wins when positive; otherwise the project's current UF value
        // is used.
        var ufUsadaClp = material.UfUsadaClp > 0 ? material.UfUsadaClp : proyecto.ValorUfClp;
        var matClp = ResolveMaterialClp(material, ufUsadaClp, isMo: false);
        var moClp = ResolveMaterialClp(material, ufUsadaClp, isMo: true);

        return new PrecioCongeladoRow
        {
            MatClp = matClp,
            MoClp = moClp,
            MatUf = PriceConversion.ClpToUf(matClp, ufUsadaClp),
            MoUf = PriceConversion.ClpToUf(moClp, ufUsadaClp),
            Proveedor = material.Proveedor ?? "",
            FechaPrecio = material.FechaPrecio == default ? DateTime.Today : material.FechaPrecio,
            MonedaPrecio = "CLP",
            UfUsadaClp = ufUsadaClp,
            TipoCambioUsdClp = proyecto.TipoCambioUsdClp,
            CongeladoEn = congeladoEn ?? AppClock.Now
        };
    }

    private static decimal ResolveMaterialClp(MaterialRow material, decimal valorUfClp, bool isMo)
    {
        // Resolution order: a positive CLP price (with fallback) first, then the UF price
        // converted with PriceConversion.UfToClp, and 0 when there is no usable UF price or the UF
        // value is not positive.
        var clp = isMo ? material.MoClpConFallback : material.MatClpConFallback;
        if (clp > 0)
            return clp;

        var uf = isMo ? material.MoUf : material.MatUf;
        if (uf <= 0)
            return 0m;

        return valorUfClp > 0 ? PriceConversion.UfToClp(uf, valorUfClp) : 0m;
    }
}
