/*
 * Builds and maintains APUs from the quantity-takeoff rows linked to each budget item, and prices
 * them in a sale-price calculation. BuildFromCubicacion turns an item's rows into material and
 * labour resources and then sets the status with GetProfessionalStatus. GenerateBulk runs that
 * build for every item with takeoff rows. It replaces APUs whose price source starts with
 * "Cubicacion" and leaves the others alone. RefreshPricesFromCatalog later overwrites resource
 * prices from the materials catalog by code and re-derives status for APUs it changed.
 */
namespace MileTo;

/// <summary>
/// Genera/actualiza APUs desde los materiales de cada ítem de cubicación.
/// Preserva APUs manuales y permite recalcular precios desde el catálogo.
/// </summary>
public static class ApuFromCubicacionService
{
    /// <summary>True si el APU fue generado por la cubicación (seguro para regenerar).</summary>
    public static bool IsAutoManagedApu(ApuRow apu)
        => apu.FuentePrecio.StartsWith("Cubicacion", StringComparison.OrdinalIgnoreCase)
        || apu.FuentePrecio.StartsWith("Cubicación", StringComparison.OrdinalIgnoreCase);

    /// <summary>Calcula OK / Falta precio / Revisar rendimiento según recursos.</summary>
    public static string GetProfessionalStatus(ApuRow apu)
    {
        // A missing or empty resource list counts as unpriced. The price checks run before the
        // yield checks, so an APU with both problems reports "Falta precio".
        if (apu is null || apu.Recursos is null || apu.Recursos.Count == 0)
        {
            return "Falta precio";
        }

        // This checks PrecioBaseUf, not PrecioUf, together with any resource already flagged.
        if (apu.Recursos.Any(r => r.PrecioBaseUf <= 0 || string.Equals(r.Estado, "Falta precio", StringComparison.OrdinalIgnoreCase)))
        {
            return "Falta precio";
        }

        // Condición laboral con rendimiento fuera de la tabla profesional → alerta inmediata.
        if (ApuLaborEngine.RequiereRevisionRendimiento(apu.CondicionesLaborales, 25m))
        {
            return "Revisar rendimiento";
        }

        if (apu.Recursos.Any(r => r.Rendimiento <= 0 || string.Equals(r.Estado, "Revisar rendimiento", StringComparison.OrdinalIgnoreCase)))
        {
            return "Revisar rendimiento";
        }

        return "OK";
    }

    /// <summary>Precio unitario de venta desde costo directo y overheads del mismo scope.</summary>
    public static decimal CalculateSaleUnitUf(ApuRow apu, decimal gastosGeneralesPct, decimal utilidadPct, MarkupMethod method = MarkupMethod.GrossMarginWhenPossible)
    {
        // Direct cost gets overheads first, then profit on top of that. For example, direct 100
        // with 10% overheads gives 110. At 20% profit, gross margin gives 110 / 0.8 = 137.5, while
        // markup gives 110 × 1.2 = 132.
        ArgumentNullException.ThrowIfNull(apu);
        var directo = apu.CostoDirectoUf;
        var conGg = directo + (directo * gastosGeneralesPct / 100m);
        // Gross margin is only possible below 100%: at 100 the divisor would be zero, and above it
        // the price would turn negative. In those cases the code falls back to plain markup.
        if (method == MarkupMethod.GrossMarginWhenPossible && utilidadPct < 100m)
        {
            return conGg / (1m - utilidadPct / 100m);
        }

        return conGg + (conGg * utilidadPct / 100m);
    }

    /// <summary>Construye un APU con los recursos reales de un ítem de cubicación.</summary>
    public static ApuRow BuildFromCubicacion(
        ItemizadoRow item,
        IReadOnlyList<CubicacionRow> cubicacion,
        IApuService apuService,
        ProjectInfoRow? project = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(cubicacion);
        ArgumentNullException.ThrowIfNull(apuService);

        var apu = apuService.CrearDesdeItem(item);
        // A negative item quantity is clamped to 0. That sends the yield calculation below into
        // its raw-quantity branch.
        apu.CantidadPartida = item.Cantidad < 0 ? 0 : item.Cantidad;
        apu.FuentePrecio = "Cubicacion valorizada";
        apu.FechaPrecio = DateTime.Today;
        // CrearDesdeItem may return pre-filled resources; they are cleared so only takeoff rows
        // remain.
        apu.Recursos.Clear();

        // This rate is only used when a project is given, to turn UF prices into whole CLP.
        var valorUf = project is not null && project.ValorUfClp > 0 ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // Item ids are matched case-insensitively. An item with no matching rows ends up with no
        // resources, which GetProfessionalStatus then reports as "Falta precio".
        foreach (var cub in cubicacion.Where(x => string.Equals(x.ItemId, item.Id, StringComparison.OrdinalIgnoreCase)))
        {
            // A row is skipped only when quantity and both material prices are non-positive;
            // labour prices are not considered here.
            if (cub.Cantidad <= 0 && cub.MatClpConFallback <= 0 && cub.MatUf <= 0)
            {
                continue;
            }

            // Rendimiento por unidad del ítem: qty renglón / qty ítem
            var rendimientoUnidad = apu.CantidadPartida > 0
                ? cub.Cantidad / apu.CantidadPartida
                : cub.Cantidad;

            // The CLP price with fallback wins when positive. Without a project, MatUf is taken
            // as-is. With a project, MatUf is multiplied by the rate and rounded to whole units:
            // 0.5 UF at a rate of 38000 gives 19000. Otherwise the price is 0, which marks the
            // material "Falta precio".
            var precioMat = project is null
                ? (cub.MatClpConFallback > 0 ? cub.MatClpConFallback : cub.MatUf)
                : cub.MatClpConFallback > 0
                    ? cub.MatClpConFallback
                    : cub.MatUf > 0 ? Math.Round(cub.MatUf * valorUf, 0) : 0m;

            apu.Recursos.Add(new ApuRecursoRow
            {
                Tipo = ApuTipoRecurso.Material,
                CodigoMaterial = CodeHelper.Normalize(cub.Codigo),
                Descripcion = cub.Descripcion,
                Unidad = cub.Unidad,
                Rendimiento = rendimientoUnidad,
                PrecioUf = precioMat,
                FuentePrecio = "Cubicacion",
                FechaPrecio = DateTime.Today,
                Estado = precioMat > 0 ? "OK" : "Falta precio"
            });

            var precioMo = project is null
                ? (cub.MoClpConFallback > 0 ? cub.MoClpConFallback : cub.MoUf)
                : cub.MoClpConFallback > 0
                    ? cub.MoClpConFallback
                    : cub.MoUf > 0 ? Math.Round(cub.MoUf * valorUf, 0) : 0m;

            // A labour resource is added only when a positive price was found. So the loop adds
            // one material resource per kept row, plus at most one labour resource.
            if (precioMo > 0)
            {
                apu.Recursos.Add(new ApuRecursoRow
                {
                    Tipo = ApuTipoRecurso.ManoObra,
                    CodigoMaterial = CodeHelper.Normalize(cub.Codigo),
                    Descripcion = $"Instalacion {cub.Descripcion}",
                    Unidad = "HH",
                    Rendimiento = rendimientoUnidad,
                    PrecioUf = precioMo,
                    ValorHHUf = precioMo,
                    FuentePrecio = "Cubicacion",
                    FechaPrecio = DateTime.Today,
                    Estado = "OK"
                });
            }
        }

        // Status is computed only after every resource is in place, because it inspects the whole
        // list.
        apu.Estado = GetProfessionalStatus(apu);
        return apu;
    }

    /// <summary>Crea APU para cada ítem con cubicación sin APU. Retorna (creados, regenerados, omitidos manuales).</summary>
    public static (int Creados, int Regenerados, int OmitidosManuales) GenerateBulk(
        IReadOnlyList<ItemizadoRow> itemizado,
        List<ApuRow> apus,
        IReadOnlyList<CubicacionRow> cubicacion,
        IApuService apuService)
    {
        ArgumentNullException.ThrowIfNull(itemizado);
        ArgumentNullException.ThrowIfNull(apus);
        ArgumentNullException.ThrowIfNull(cubicacion);
        ArgumentNullException.ThrowIfNull(apuService);

        // These are the ids of items that have at least one takeoff row, compared
        // case-insensitively; blank ids are dropped.
        var conCubicacion = cubicacion
            .Where(c => !string.IsNullOrWhiteSpace(c.ItemId))
            .Select(c => c.ItemId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var creados = 0;
        var reg = 0;
        var omit = 0;

        // Title rows and items without an id are never given an APU.
        foreach (var item in itemizado.Where(i => !i.EsTitulo && !string.IsNullOrWhiteSpace(i.Id)))
        {
            if (!conCubicacion.Contains(item.Id))
            {
                continue;
            }

            // Only the first APU for the item is considered, so any further duplicates are left
            // untouched.
            var apu = apus.FirstOrDefault(a => string.Equals(a.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
            if (apu is null)
            {
                // No project is passed here, so takeoff prices are copied without UF-to-CLP
                // conversion.
                apus.Add(BuildFromCubicacion(item, cubicacion, apuService));
                creados++;
                continue;
            }

            if (IsAutoManagedApu(apu))
            {
                // The regenerated APU is appended at the end, so the list order changes on each
                // regeneration.
                apus.Remove(apu);
                apus.Add(BuildFromCubicacion(item, cubicacion, apuService));
                reg++;
                continue;
            }

            // APU manual: no tocar.
            omit++;
        }

        return (creados, reg, omit);
    }

    /// <summary>
    /// Recalcula precios de los recursos desde MaterialRow (catálogo) por CodigoMaterial.
    /// Retorna el número de recursos actualizados.
    /// </summary>
    public static int RefreshPricesFromCatalog(
        List<ApuRow> apus,
        IReadOnlyList<MaterialRow> materiales,
        bool preciosCongelados,
        ProjectInfoRow? project = null)
    {
        ArgumentNullException.ThrowIfNull(apus);
        ArgumentNullException.ThrowIfNull(materiales);

        // With frozen prices nothing is read or changed and the count is zero.
        if (preciosCongelados)
        {
            return 0;
        }

        // Catalog entries are keyed by normalized code; when several share a code, the first one
        // wins.
        var dict = materiales
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
            .GroupBy(m => m.CodigoNormalizado, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // An empty catalog returns early, which also skips the status re-evaluation.
        if (dict.Count == 0)
        {
            return 0;
        }

        var valorUf = project is not null && project.ValorUfClp > 0 ? project.ValorUfClp : PriceConversion.DefaultValorUfClp;

        var actualizados = 0;
        foreach (var apu in apus)
        {
            var apuModificado = false;
            foreach (var rec in apu.Recursos)
            {
                // Resources without a code, or whose code is not in the catalog, keep their
                // current price.
                if (string.IsNullOrWhiteSpace(rec.CodigoMaterial)
                    || !dict.TryGetValue(rec.CodigoMaterial, out var mat))
                {
                    continue;
                }

                // Labour and HH resources read labour prices; all others read material
                // prices.
                var esMano = rec.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.HH;

                decimal precio;
                if (project is null)
                {
                    // Sin proyecto: usa los precios del catálogo directamente.
                    precio = esMano
                        ? (mat.MoClpConFallback > 0 ? mat.MoClpConFallback : mat.MoUf)
                        : (mat.MatClpConFallback > 0 ? mat.MatClpConFallback : mat.MatUf);
                }
                else
                {
                    // The same preference order as BuildFromCubicacion applies: a positive CLP
                    // price with fallback, otherwise UF × rate rounded to a whole number,
                    // otherwise 0.
                    precio = esMano
                        ? (mat.MoClpConFallback > 0
                            ? mat.MoClpConFallback
                            : mat.MoUf > 0 && valorUf > 0 ? Math.Round(mat.MoUf * valorUf, 0) : 0m)
                        : (mat.MatClpConFallback > 0
                            ? mat.MatClpConFallback
                            : mat.MatUf > 0 && valorUf > 0 ? Math.Round(mat.MatUf * valorUf, 0) : 0m);
                }

                // A catalog price of zero never overwrites an existing price.
                if (precio <= 0)
                {
                    continue;
                }

                // For labour the hourly value is compared when it is set, since
                // BuildFromCubicacion stores the same price in both fields.
                var precioActual = esMano && rec.ValorHHUf > 0 ? rec.ValorHHUf : rec.PrecioUf;
                // Only real changes are counted and stamped. Running this twice in a row therefore
                // reports 0 the second time.
                if (precioActual != precio)
                {
                    rec.PrecioUf = precio;
                    if (esMano)
                    {
                        rec.ValorHHUf = precio;
                    }

                    rec.FuentePrecio = "Catalogo de materiales";
                    // A catalog entry without a date gets today's date.
                    rec.FechaPrecio = mat.FechaPrecio == default ? DateTime.Today : mat.FechaPrecio;
                    // Si estaba en "Falta precio" lo cerramos.
                    if (string.Equals(rec.Estado, "Falta precio", StringComparison.OrdinalIgnoreCase))
                    {
                        rec.Estado = "OK";
                    }

                    actualizados++;
                    apuModificado = true;
                }
            }

            // The APU date and status are touched only when at least one of its resources changed.
            if (apuModificado)
            {
                apu.FechaPrecio = DateTime.Today;
                apu.Estado = GetProfessionalStatus(apu);
            }
        }

        // The count is of resources changed, not of APUs.
        return actualizados;
    }

    private static decimal ResolveMoUfEfectiva(MaterialRow mat, ProjectInfoRow? project)
    {
        var usaResolver = MaterialMoResolver.DebeUsarRendimiento(mat, project)
            || MaterialMoResolver.DebeUsarPorcentaje(mat);
        if (!usaResolver || project is null || project.ValorUfClp <= 0)
        {
            return mat.MoUf;
        }

        return PriceConversion.ClpToUf(MaterialMoResolver.MoClpEfectiva(mat, project), project.ValorUfClp);
    }
}
