/*
 * Normalizes a loaded ProjectFileData in place: each nested collection or settings object left
 * null is replaced by an empty or default instance, then private helpers fill gaps inside rows.
 * Prices are migrated so CLP amounts become the source, and UF fields are rederived from them
 * using the project's UF value, or PriceConversion.DefaultValorUfClp when that value is not
 * positive. Ensure calls the helpers in a fixed order. The helpers assume the null-filling at its
 * start has already run, and later steps read flags and CLP values that earlier steps wrote.
 */
using MileTo;

namespace MileTo;

/// <summary>Fills optional nested collections so workbook import never depends on each caller.</summary>
public static class ProjectSnapshotIntegrity
{
    /// <summary>
    /// Mutates value in place and returns nothing; a null value is not handled and throws at the
    /// first assignment.
    /// </summary>
    public static void Ensure(ProjectFileData value)
    {
        value.Proyecto ??= new();
        value.Itemizado ??= new();
        value.Materiales ??= new();
        value.Cubicacion ??= new();
        value.Plantillas ??= new();
        value.ConjuntosElectricos ??= new();
        value.CubicacionRecursos ??= new();
        value.CubicacionZonaCantidades ??= new();
        value.CubicacionValorizaciones ??= new();
        value.PartidaApuVinculos ??= new();
        value.QtyHeadersByItem ??= new();
        value.Zonas ??= new();
        value.Mediciones ??= new();
        value.Versiones ??= new();
        value.Apus ??= new();
        value.OrdenesCambio ??= new();
        value.CubicacionSC ??= new();
        value.CubicacionScConfig ??= CubicacionScConfig.Default();
        // Runs right after the config is defaulted, so the merge always works on a non-null
        // object.
        EnsureScConfigSistemas(value.CubicacionScConfig);
        value.HojaCubicacion ??= new();
        value.Solicitudes ??= new();
        value.MoDirecta ??= new();
        value.MoIndirecta ??= new();
        value.GastosOperacionales ??= new();
        value.Epp ??= EppBudgetData.Default();
        // The inner lists are checked even after Default(), so an Epp object loaded with only some
        // of its lists present is completed too; Tipologias below follows the same pattern.
        value.Epp.MoDirecta ??= new();
        value.Epp.MoIndirecta ??= new();
        value.Epp.AccesoriosOpcionales ??= new();
        value.EstadoPagoMeses ??= new();
        value.EstadoPagoConfig ??= EstadoPagoConfig.Default();
        value.Tipologias ??= TipologiasEdificioData.Default();
        value.Tipologias.Tipologias ??= new();
        value.Tipologias.Distribucion ??= new();
        value.ActiveVersionId ??= "";
        // These helpers iterate the collections created above, so they must stay after the
        // null-filling.
        EnsureProjectInfo(value.Proyecto);
        EnsureApus(value.Apus);
        EnsureConjuntos(value.ConjuntosElectricos);
        EnsureCubicacionSC(value.CubicacionSC);
        // CLP values are filled here before EnsureMaterialesFormulas reads MatClp and MoClp.
        // EnsureCubicacionClp runs last so it sees any PoliticaCostosExcel flag that
        // EnsureMaterialesFormulas switched on, which stops it from forcing
        // UsarFactoresPresentacionFamilia.
        EnsureMaterialesClp(value.Materiales, value.Proyecto.ValorUfClp);
        EnsureMaterialesFormulas(value);
        EnsureCubicacionClp(value);
    }

    /// <summary>
    /// Si hay MO presupuestada (filas de MO Directa o MO Indirecta, o MO directa / MO total
    /// del proyecto mayor que cero), activa la política Excel y cambia el markup
    /// "sobre la venta" a "sobre el costo". Luego normaliza las fórmulas de MO de cada material.
    /// </summary>
    private static void EnsureMaterialesFormulas(ProjectFileData data)
    {
        // A missing list makes Count null, and null > 0 is false, so a missing list counts as no
        // budgeted MO.
        var hayMoPresupuestada = (data.MoDirecta?.Count > 0)
            || (data.MoIndirecta?.Count > 0)
            || (data.Proyecto?.MoDirectaClp ?? 0m) > 0m
            || (data.Proyecto?.MoTotalClp ?? 0m) > 0m;

        if (data.Proyecto is { } p)
        {
            if (hayMoPresupuestada)
            {
                // The markup switch happens only on the call that first enables the policy; a
                // project already under the Excel policy keeps its MarkupMethod, so a second call
                // to Ensure changes nothing more.
                if (!p.PoliticaCostosExcel)
                {
                    p.PoliticaCostosExcel = true;
                    if (string.Equals(p.MarkupMethod, "SobreVenta", StringComparison.OrdinalIgnoreCase))
                        p.MarkupMethod = "SobreCosto";
                }
            }
        }

        if (data.Materiales is null)
            return;

        foreach (var mat in data.Materiales)
        {
            if (mat is null)
                continue;

            /* Sanity-fix: fila con fórmula 'Factor', porcentaje de MO y base de factor
             * mayor que 100 veces el material es un patrón sospechoso. Normalizamos la
             * fórmula a 'Porcentaje' con base de factor = 0. */
            var toggleGlosa = mat.MoPorcentajeMaterial > 0m
                && string.Equals(mat.MoFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase)
                && mat.MatClp > 0m
                && mat.MoFactorBase > mat.MatClp * 100m;
            // Example: 10% MO, Factor, MatClp 1,000 and MoFactorBase 150,000, which exceeds
            // 100,000, so the row becomes Porcentaje with base 0 and skips the remaining rules.
            if (toggleGlosa)
            {
                mat.MoFormulaTipo = "Porcentaje";
                mat.MoFactorBase = 0m;
                continue;
            }

            /* Migración estándar: mantenemos la variante del operador.
             * Si el operador marcó 'Porcentaje' o 'Directo', no se toca la fila.
             * Solo inferimos la base cuando la fila llega en 'Factor' con base vacía. */
            if (string.Equals(mat.MoFormulaTipo, "Porcentaje", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mat.MoFormulaTipo, "Directo", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only a Factor row with no base and a positive MoClp gets a base inferred by
            // MaterialMoResolver; a Factor row with MoClp 0 keeps base 0.
            if (string.Equals(mat.MoFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase))
            {
                if (mat.MoFactorBase <= 0m && mat.MoClp > 0m)
                    mat.MoFactorBase = MaterialMoResolver.InferirBaseMoFactor(mat, data.Proyecto);
            }
            else if (mat.MoFactorBase > 0m)
            {
                /* Tipo no reconocido pero con base legacy → migrar a Factor */
                mat.MoFormulaTipo = "Factor";
            }
            else if (string.IsNullOrWhiteSpace(mat.MoFormulaTipo) && mat.MoClp > 0m)
            {
                // Reached only when MoFactorBase is not positive, because any other type with a
                // positive base, blank included, was already switched to Factor by the previous
                // branch and kept its base. A blank type with neither a base nor MoClp is left as
                // is.
                mat.MoFormulaTipo = "Factor";
                mat.MoFactorBase = MaterialMoResolver.InferirBaseMoFactor(mat, data.Proyecto);
            }
        }
    }

    private static void EnsureCubicacionClp(ProjectFileData data)
    {
        // A non-positive project UF falls back to the default rate, so legacy UF amounts can still
        // be converted.
        var uf = data.Proyecto.ValorUfClp > 0m ? data.Proyecto.ValorUfClp : PriceConversion.DefaultValorUfClp;
        foreach (var v in data.CubicacionValorizaciones)
        {
            // Legacy UF amounts fill only empty CLP fields. Both UF fields are then rederived from
            // CLP, so a row with MatClp 0 and MatUf 2 ends with the CLP from LegacyUfFieldToClp
            // and a MatUf recomputed from that CLP.
            if (v.MatClp == 0 && v.MatUf > 0) v.MatClp = PriceConversion.LegacyUfFieldToClp(v.MatUf, uf);
            if (v.MoClp == 0 && v.MoUf > 0) v.MoClp = PriceConversion.LegacyUfFieldToClp(v.MoUf, uf, isMo: true);
            if ((v.MatClp > 0 || v.MoClp > 0) && uf > 0)
            {
                v.MatUf = PriceConversion.ClpToUf(v.MatClp, uf);
                v.MoUf = PriceConversion.ClpToUf(v.MoClp, uf);
            }
        }

        foreach (var r in data.Cubicacion)
        {
            // An MoUf above 15 is copied unchanged into MoClp instead of being converted: MoUf
            // 20000 with MoClp 0 gives MoClp 20000, and RecalcularUf then runs with uf. Materials
            // follow the same rule below.
            if (r.MoClp == 0 && r.MoUf > 15m)
            {
                r.MoClp = r.MoUf;
                r.RecalcularUf(uf);
            }
            if (r.MatClp == 0 && r.MatUf > 0) r.MatClp = PriceConversion.LegacyUfFieldToClp(r.MatUf, uf);
            // Because the copy above runs first, this line converts only MO values of 15 or less.
            if (r.MoClp == 0 && r.MoUf > 0) r.MoClp = PriceConversion.LegacyUfFieldToClp(r.MoUf, uf, isMo: true);
            if (r.MatClp > 0 || r.MoClp > 0)
                r.RecalcularUf(uf);
        }

        // Any cubicación row with a GgUtFactor other than 1 turns on family presentation factors,
        // unless the Excel policy is active; this step only turns the flag on, never off.
        if (!data.Proyecto.UsarFactoresPresentacionFamilia
            && !data.Proyecto.PoliticaCostosExcel
            && data.Cubicacion.Any(r => r.GgUtFactor != 1m))
        {
            data.Proyecto.UsarFactoresPresentacionFamilia = true;
        }
    }

    private static void EnsureMaterialesClp(IEnumerable<MaterialRow> materiales, decimal valorUfClp)
    {
        var uf = valorUfClp > 0m ? valorUfClp : PriceConversion.DefaultValorUfClp;
        foreach (var mat in materiales)
        {
            if (mat.MoClp == 0 && mat.MoUf > 15m)
            {
                mat.MoClp = mat.MoUf;
                mat.RecalcularUf(uf);
            }
            if (mat.MatClp == 0 && mat.MatUf > 0) mat.MatClp = PriceConversion.LegacyUfFieldToClp(mat.MatUf, uf);
            if (mat.MoClp == 0 && mat.MoUf > 0) mat.MoClp = PriceConversion.LegacyUfFieldToClp(mat.MoUf, uf, isMo: true);
            if (mat.MatClp > 0 || mat.MoClp > 0) mat.RecalcularUf(uf);

            // Frozen price snapshots receive the resolved uf, not the raw project value.
            if (mat.PrecioCongelado is not null)
                EnsurePrecioCongeladoClp(mat.PrecioCongelado, uf);
        }
    }

    private static void EnsurePrecioCongeladoClp(PrecioCongeladoRow snapshot, decimal valorUfClp)
    {
        // Only a snapshot with no CLP at all and some UF is backfilled. Its Resolve methods are
        // tried first, and direct UfToClp conversion is used only for a side they leave at 0.
        if (snapshot.MatClp == 0 && snapshot.MoClp == 0
            && (snapshot.MatUf > 0 || snapshot.MoUf > 0))
        {
            snapshot.MatClp = snapshot.ResolveMatClp();
            snapshot.MoClp = snapshot.ResolveMoClp();
            if (snapshot.MatClp == 0 && snapshot.MatUf > 0 && valorUfClp > 0m)
                snapshot.MatClp = PriceConversion.UfToClp(snapshot.MatUf, valorUfClp);
            if (snapshot.MoClp == 0 && snapshot.MoUf > 0 && valorUfClp > 0m)
                snapshot.MoClp = PriceConversion.UfToClp(snapshot.MoUf, valorUfClp);
        }

        // Once any CLP is present, the UF fields are rederived from CLP and the currency is marked
        // CLP. A positive UfUsadaClp already stored is kept; only a missing one takes the current
        // rate.
        if ((snapshot.MatClp > 0 || snapshot.MoClp > 0) && valorUfClp > 0m)
        {
            snapshot.MatUf = PriceConversion.ClpToUf(snapshot.MatClp, valorUfClp);
            snapshot.MoUf = PriceConversion.ClpToUf(snapshot.MoClp, valorUfClp);
            snapshot.MonedaPrecio = "CLP";
            if (snapshot.UfUsadaClp <= 0m) snapshot.UfUsadaClp = valorUfClp;
        }
    }

    private static void EnsureScConfigSistemas(CubicacionScConfig config)
    {
        config.Sistemas ??= new();
        // Default systems missing by name (case-insensitive) are appended as new SistemaSC
        // instances copied field by field, so existing systems with the same name keep their saved
        // values.
        foreach (var def in CubicacionScConfig.Default().Sistemas)
        {
            if (!config.Sistemas.Any(s => string.Equals(s.Nombre, def.Nombre, StringComparison.OrdinalIgnoreCase)))
            {
                config.Sistemas.Add(new SistemaSC
                {
                    Nombre = def.Nombre,
                    NumConductores = def.NumConductores,
                    MermaPct = def.MermaPct
                });
            }
        }

        config.SistemasCircuito ??= new();
        // Unlike Sistemas, circuit systems are seeded only when the list is empty; a non-empty
        // list stays as saved even if some defaults are absent from it.
        if (config.SistemasCircuito.Count == 0)
        {
            foreach (var def in CubicacionScConfig.Default().SistemasCircuito)
            {
                config.SistemasCircuito.Add(new SistemaCircuitoSC
                {
                    Codigo = def.Codigo,
                    Nombre = def.Nombre
                });
            }
        }
    }

    private static void EnsureCubicacionSC(IEnumerable<CuadroCargaSCRow> cuadros)
    {
        foreach (var cuadro in cuadros)
        {
            // Circuit lists are created when missing, so the nested loop and later calculations
            // can iterate without null checks.
            cuadro.Circuitos ??= new();
            foreach (var circuito in cuadro.Circuitos)
            {
                circuito.Artefactos ??= new();
                circuito.PisosTramos ??= new();

                /* Migración retro-compatible: circuitos persistidos antes del refactor
                 * por-bandeja/por-tubería traían `LargoCircuito` como único campo. Copiamos
                 * ese valor al campo de metraje correspondiente (por bandeja o por tubería)
                 * para que el cálculo (`LongitudCable = MetrosBandeja | MetrosTuberia`) no
                 * arranque en cero y reproduzca los montos guardados. */
                if (circuito.MetrosBandeja == 0m && circuito.MetrosTuberia == 0m
                    && circuito.LargoCircuito > 0m)
                {
                    if (circuito.EsPorBandeja) circuito.MetrosBandeja = circuito.LargoCircuito;
                    else circuito.MetrosTuberia = circuito.LargoCircuito;
                }
            }
        }
    }

    private static void EnsureProjectInfo(ProjectInfoRow project)
    {
        project.AntecedentesTecnicos ??= new();
        project.CronogramaCapitulos ??= new();
        // Example: MoDuracionMeses 3 gives 12 weeks, while 0 or 1 falls back to the 4-week
        // minimum.
        if (project.CronogramaTotalSemanas <= 0)
            project.CronogramaTotalSemanas = Math.Max(4, project.MoDuracionMeses * 4);
        project.LaborDaySettings ??= new();
        // The case-insensitive comparers apply only to collections created here; a collection
        // already present keeps its own comparer.
        project.Variables ??= new(StringComparer.OrdinalIgnoreCase);
        project.FamiliasPrecioAsignadas ??= new(StringComparer.OrdinalIgnoreCase);
        project.FamiliasPersonalizadas ??= new();
        project.FamiliasOcultas ??= new();
        project.OfertaPdf ??= new();
        project.HistorialEstados ??= new();
        project.CubicacionCellComments ??= new();
        project.TechnicalValidationRules ??= new();
        project.RealCosts ??= new();
        project.PartidaWorkflow ??= new();
        project.PartidaTimeline ??= new();
        project.AuditLog ??= new();
        project.ProactiveAlertRules ??= new();
    }

    private static void EnsureApus(IEnumerable<ApuRow> apus)
    {
        foreach (var apu in apus)
        {
            apu.CondicionesLaborales ??= new();
            apu.Recursos ??= new();
        }
    }

    private static void EnsureConjuntos(IEnumerable<ConjuntoElectricoRow> conjuntos)
    {
        foreach (var conjunto in conjuntos)
        {
            conjunto.Recursos ??= new();
            // Ids are deduplicated within one conjunto only, so the same id in two conjuntos is
            // left alone. The first occurrence keeps its id: for ids "a", "A" and blank, the
            // second and third get fresh 32-character GUID strings.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var recurso in conjunto.Recursos)
            {
                recurso.MaestroId ??= "";
                if (string.IsNullOrWhiteSpace(recurso.Id) || !ids.Add(recurso.Id))
                {
                    recurso.Id = Guid.NewGuid().ToString("N");
                    ids.Add(recurso.Id);
                }
            }
        }
    }
}
