/*
 * Turns an electrical template (a "conjunto" holding resources, parameters and master/slave links)
 * into takeoff rows and unit-cost (APU) rows for one itemized line, picks a template for a
 * free-text description by keyword scoring, and applies a template to many lines at once.
 * ExpandToCubicacion and BuildApu both start from ResolveMasterQuantities, which computes every
 * non-slave resource and hands operation resources to OperacionFilaService.Resolver. Slave
 * resources then take their master's quantity as their base. Expansion links slaves to already
 * expanded masters in a second pass and collapses duplicates with MergeRows. ApplyBulk mutates the
 * caller's takeoff and APU lists in place, while the static helpers clone templates and unlink
 * slaves whose master is deleted.
 */
using MileTo;

namespace MileTo;

/// <summary>
/// Has no fields: every method works only on its arguments, plus the clock in TouchVersion.
/// </summary>
public sealed class ConjuntoElectricoService
{
    /// <summary>
    /// Returns an empty result, with no warnings, when the template or the line is null; otherwise
    /// it builds one row per usable resource and then merges the rows that match.
    /// </summary>
    public ConjuntoExpansionResult ExpandToCubicacion(
        ConjuntoElectricoRow? conjunto,
        ItemizadoRow? partida,
        IEnumerable<MaterialRow>? materiales,
        bool cantidadesEnCero = false,
        ProjectInfoRow? proyecto = null)
    {
        var result = new ConjuntoExpansionResult();
        if (conjunto == null || partida == null)
        {
            return result;
        }

        // Negative quantities clamp to 0, and 0 then becomes 1, so a template always expands at
        // least per unit: Cantidad -5 or 0 gives 1, and 12.5 stays 12.5.
        var baseQty = partida.Cantidad < 0m ? 0m : partida.Cantidad;
        var quantity = baseQty > 0m ? baseQty : 1m;
        var materialsList = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        // Quantities are keyed by resource Id, case-insensitively, and warnings raised while
        // resolving operations go straight into this result.
        var masterQuantities = ResolveMasterQuantities(conjunto, quantity, result.Warnings);

        var expanded = new List<(ConjuntoRecursoRow Recurso, CubicacionRow Fila)>();
        var expandidosPorId = new Dictionary<string, CubicacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var recurso in conjunto.Recursos ?? new List<ConjuntoRecursoRow>())
        {
            // Labor and subcontract resources take the line quantity as is; rendimiento, master
            // links and cantidadesEnCero do not affect them.
            var isMo = recurso.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.Subcontrato;
            decimal cantidad;
            if (!isMo)
            {
                var matQty = quantity;
                // A slave is calculated on its master's resolved quantity; if the master is
                // missing from the map, it falls back to the line quantity and a warning is added.
                if (!string.IsNullOrWhiteSpace(recurso.MaestroId))
                {
                    if (masterQuantities.TryGetValue(recurso.MaestroId!, out var mq))
                    {
                        matQty = mq;
                    }
                    else
                    {
                        result.Warnings.Add(
                            $"El material '{RowLabel(recurso)}' es esclavo pero su maestro no existe o no es válido: se calculó sobre la cantidad de la partida.");
                    }
                }

                if (cantidadesEnCero)
                {
                    cantidad = 0m;
                }
                else if (!string.IsNullOrWhiteSpace(recurso.Operacion))
                {
                    // Operation resources use the value resolved for their own Id. Slaves are
                    // never put in that map, so an operation resource that also has a master gets
                    // 0.
                    cantidad = masterQuantities.TryGetValue(recurso.Id, out var opResult)
                        ? opResult
                        : 0m;
                }
                else
                {
                    // ComputeQuantity only gives 0 or less when its base is 0 or less, for example
                    // a master resolved to 0, and no minimum is set.
                    cantidad = ComputeQuantity(matQty, recurso, conjunto.Parametros);
                    if (cantidad <= 0)
                    {
                        // Fallback for a non-positive result: for example, Rendimiento 3 and
                        // Factor 2 give 6, and Rendimiento 0 with Factor 0 gives 1. The template's
                        // "factor" parameter is not applied here.
                        cantidad = recurso.Rendimiento > 0 ? recurso.Rendimiento : 1m;
                        if (recurso.Factor > 0m)
                        {
                            cantidad *= recurso.Factor;
                        }
                    }
                }
            }
            else
            {
                cantidad = quantity;
            }

            // A resource with neither a catalog match nor a description is dropped with a warning.
            // One that has a description but no match is kept with the resource's own data and
            // zero CLP prices.
            var material = FindMaterial(materialsList, recurso.Codigo);
            if (material == null && string.IsNullOrWhiteSpace(recurso.Descripcion))
            {
                var ident = string.IsNullOrWhiteSpace(recurso.Codigo) ? "sin código ni descripción" : $"'{recurso.Codigo}'";
                result.Warnings.Add($"No se encontró el material {ident} en la plantilla '{conjunto!.Nombre}'.");
                continue;
            }

            var matClp = material?.MatClp ?? 0m;
            var moClp = material == null
                ? 0m
                : MaterialMoResolver.MoClpEfectiva(material, proyecto);
            // UF prices are copied directly only when both CLP prices are zero. Otherwise they
            // start at 0 and are derived from CLP just below.
            var row = new CubicacionRow
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = partida.Id ?? "",
                Tipo = MapCubicacionTipo(recurso.Tipo),
                Codigo = material?.Codigo ?? recurso.Codigo,
                Descripcion = material?.Descripcion ?? recurso.Descripcion,
                Unidad = material?.Unidad ?? recurso.Unidad,
                Cantidad = cantidad,
                MatClp = matClp,
                MoClp = moClp,
                MatUf = matClp <= 0 && moClp <= 0
                    ? (material != null && material.MatUf > 0 ? material.MatUf : recurso.PrecioUf)
                    : 0m,
                MoUf = matClp <= 0 && moClp <= 0 ? (material?.MoUf ?? 0m) : 0m,
                Area = conjunto.TipoConjunto,
                Operacion = recurso.Operacion ?? "",
            };
            if (matClp > 0 || moClp > 0)
            {
                // Uses the project's UF value, or 0 when no project is given.
                row.RecalcularUf(proyecto?.ValorUfClp ?? 0m);
            }
            result.Rows.Add(row);
            // The resource is kept alongside its row so the second pass can read its master link
            // and calculation settings.
            expanded.Add((recurso, row));
            if (!string.IsNullOrWhiteSpace(recurso.Id))
            {
                // Resources that share an Id overwrite each other here, so the last one wins as
                // the master that slaves link to.
                expandidosPorId[recurso.Id!] = row;
            }
        }

        // 2ª pasada — vinculaciones esclavas dentro del mismo conjunto:
        // un esclavo cuyo maestro ya quedó expandido se vincula a sus cantidades.
        foreach (var (recurso, row) in expanded)
        {
            // Runs after all rows exist because a master may come after its slave in the template
            // order. Slaves whose master was dropped get no link.
            if (!string.IsNullOrWhiteSpace(recurso.MaestroId)
                && expandidosPorId.TryGetValue(recurso.MaestroId!, out var maestro))
            {
                row.Esclavo = ToVinculo(recurso, maestro.Codigo ?? "", conjunto.Parametros);
            }
        }

        // Merging creates new rows with new Ids, so the Ids assigned above do not survive into the
        // result.
        result.Rows = MergeRows(result.Rows);
        return result;
    }

    /// <summary>
    /// Unlike expansion, this method throws on a null template or line. Each resource's rendimiento
    /// is expressed per unit of the line.
    /// </summary>
    public ApuRow BuildApu(
        ConjuntoElectricoRow? conjunto,
        ItemizadoRow? partida,
        IEnumerable<MaterialRow>? materiales)
    {
        if (conjunto == null)
        {
            throw new ArgumentNullException(nameof(conjunto));
        }

        if (partida == null)
        {
            throw new ArgumentNullException(nameof(partida));
        }

        // CantidadPartida keeps the clamped value (0 for an empty line), while the divisor below
        // uses the quantity of at least 1.
        var baseQty = partida.Cantidad < 0m ? 0m : partida.Cantidad;
        var quantity = baseQty > 0m ? baseQty : 1m;
        var materialsList = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        // No warning list is passed, so problems met while resolving operations are not reported
        // here.
        var masterQuantities = ResolveMasterQuantities(conjunto, quantity);

        var apu = new ApuRow
        {
            ItemId = partida.Id ?? "",
            Descripcion = string.IsNullOrWhiteSpace(conjunto.Nombre) ? partida.Descripcion : conjunto.Nombre,
            Unidad = string.IsNullOrWhiteSpace(conjunto.Unidad) ? partida.Unidad : conjunto.Unidad,
            CantidadPartida = baseQty,
            HerramientasPct = conjunto.HerramientasPct,
            MermaPct = conjunto.MermaPct,
            TransportePct = conjunto.TransportePct,
            ImprevistosAlzaPct = conjunto.ImprevistosAlzaPct,
            FuentePrecio = "Conjunto:" + conjunto.Codigo,
            FechaPrecio = DateTime.Today,
            Estado = "OK",
        };

        foreach (var recurso in conjunto.Recursos ?? new List<ConjuntoRecursoRow>())
        {
            decimal rendimiento;
            if (!string.IsNullOrWhiteSpace(recurso.Operacion))
            {
                // The resolved total is turned into a per-unit value, for example 30 over a
                // quantity of 10 gives 3.
                rendimiento = masterQuantities.TryGetValue(recurso.Id, out var opCantidad)
                    ? opCantidad / quantity
                    : 0m;
            }
            else if (recurso.TipoCalculo == TipoCalculoParametrico.Conteo || !string.IsNullOrWhiteSpace(recurso.MaestroId))
            {
                // Count-based and slave resources are computed as a line total and then divided:
                // spacing 3 on a quantity of 10 gives ceil(10/3) = 4, so 0.4 per unit. A slave
                // whose master is missing uses the line quantity, with no warning.
                var matQty = quantity;
                if (!string.IsNullOrWhiteSpace(recurso.MaestroId)
                    && masterQuantities.TryGetValue(recurso.MaestroId!, out var mq))
                {
                    matQty = mq;
                }
                rendimiento = ComputeQuantity(matQty, recurso, conjunto.Parametros) / quantity;
            }
            else
            {
                // Plain resources: Rendimiento times scale is per unit, with the minimum applied to
                // the line total.
                rendimiento = ComputeRendimiento(baseQty, recurso, conjunto.Parametros);
            }
            // Zero or negative values drop the resource from the APU, including unresolved
            // operations and plain resources with Rendimiento 0 and no minimum.
            if (rendimiento <= 0)
            {
                continue;
            }

            var material = FindMaterial(materialsList, recurso.Codigo);
            apu.Recursos.Add(BuildApuRecurso(recurso, material, rendimiento));
        }

        return apu;
    }

    /// <summary>
    /// Scores every candidate and returns the highest. A candidate gets +3 per keyword found in the
    /// description, +4 if its name is found, +2 if its type is found, and +1 for each token of 4 or
    /// more characters found in its name and again in its code.
    /// </summary>
    public ConjuntoElectricoRow? SuggestConjunto(string descripcion, IEnumerable<ConjuntoElectricoRow> conjuntos)
    {
        var needle = (descripcion ?? "").Trim();
        if (string.IsNullOrWhiteSpace(needle))
        {
            return null;
        }

        var candidates = (conjuntos ?? Enumerable.Empty<ConjuntoElectricoRow>()).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // For "Tablero general de distribución" against a name "Tablero general": the name match
        // gives 4, "Tablero" and "general" add 1 each, "de" is skipped as too short, and the total
        // is 6.
        var tokens = needle.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ConjuntoElectricoRow? best = null;
        var bestScore = 0;
        foreach (var conjunto in candidates)
        {
            var score = 0;
            foreach (var keyword in SplitKeywords(conjunto.Keywords))
            {
                if (needle.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    score += 3;
                }
            }

            if (!string.IsNullOrWhiteSpace(conjunto.Nombre)
                && needle.Contains(conjunto.Nombre!, StringComparison.OrdinalIgnoreCase))
            {
                score += 4;
            }

            if (!string.IsNullOrWhiteSpace(conjunto.TipoConjunto)
                && needle.Contains(conjunto.TipoConjunto!, StringComparison.OrdinalIgnoreCase))
            {
                score += 2;
            }

            foreach (var token in tokens)
            {
                if (token.Length < 4)
                {
                    continue;
                }

                if ((conjunto.Nombre ?? "").Contains(token, StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                }

                if ((conjunto.Codigo ?? "").Contains(token, StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                }
            }

            // Strictly greater, so on a tie the earlier candidate is kept.
            if (score > bestScore)
            {
                bestScore = score;
                best = conjunto;
            }
        }

        // A score of 1, such as a single token hit, is not enough to suggest anything.
        return bestScore >= 2 ? best : null;
    }

    /// <summary>
    /// Title lines are skipped. Expansion is called with its defaults, with no zero quantities and
    /// no project, so CLP-priced rows get their UF from a UF value of 0.
    /// </summary>
    public ConjuntoBulkApplyResult ApplyBulk(
        ConjuntoElectricoRow? conjunto,
        IEnumerable<ItemizadoRow> partidas,
        List<CubicacionRow> cubicacion,
        List<ApuRow> apus,
        IEnumerable<MaterialRow>? materiales,
        ConjuntoApplyMode mode,
        bool replaceCubicacion)
    {
        var result = new ConjuntoBulkApplyResult();
        if (conjunto == null)
        {
            return result;
        }

        foreach (var partida in (partidas ?? Enumerable.Empty<ItemizadoRow>()).Where(p => !p.EsTitulo))
        {
            if (replaceCubicacion)
            {
                // Matching is case-insensitive on the line Id. Without replacement, new rows are
                // appended next to any earlier ones for the same line.
                cubicacion.RemoveAll(c => string.Equals(c.ItemId, partida.Id, StringComparison.OrdinalIgnoreCase));
            }

            var expansion = ExpandToCubicacion(conjunto, partida, materiales);
            result.Warnings.AddRange(expansion.Warnings);
            cubicacion.AddRange(expansion.Rows);
            result.FilasCubicacion += expansion.Rows.Count;

            if (mode == ConjuntoApplyMode.CubicacionYApu)
            {
                var apu = BuildApu(conjunto, partida, materiales);
                // Only the first APU with a matching Id is updated; the counter rises both when an
                // APU is added and when one is overwritten.
                var existing = apus.FirstOrDefault(a => string.Equals(a.ItemId, partida.Id, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    apus.Add(apu);
                    result.ApusActualizados++;
                }
                else
                {
                    // ItemId, FechaPrecio and Estado of the existing APU are left as they were;
                    // the resource list is replaced as a whole.
                    existing.Descripcion = apu.Descripcion;
                    existing.Unidad = apu.Unidad;
                    existing.CantidadPartida = apu.CantidadPartida;
                    existing.HerramientasPct = apu.HerramientasPct;
                    existing.MermaPct = apu.MermaPct;
                    existing.TransportePct = apu.TransportePct;
                    existing.ImprevistosAlzaPct = apu.ImprevistosAlzaPct;
                    existing.FuentePrecio = apu.FuentePrecio;
                    existing.Recursos = apu.Recursos;
                    result.ApusActualizados++;
                }
            }

            result.PartidasProcesadas++;
        }

        return result;
    }

    public void TouchVersion(ConjuntoElectricoRow? conjunto)
    {
        if (conjunto == null)
        {
            return;
        }

        // Increments the version and sets a floor of 1, so 0 or -5 both become 1, while 3 becomes
        // 4.
        conjunto.Version = Math.Max(1, conjunto.Version + 1);
        conjunto.ActualizadoEn = AppClock.Now;
    }

    /// <summary>
    /// Clona un conjunto de la plantilla: nuevos IDs de recurso, con los
    /// vínculos maestroId remapeados contra los IDs nuevos. Devuelve una copia
    /// independiente en memoria.
    /// </summary>
    public static ConjuntoElectricoRow CloneConjunto(ConjuntoElectricoRow source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var recursos = new List<ConjuntoRecursoRow>();
        foreach (var rec in source.Recursos ?? new List<ConjuntoRecursoRow>())
        {
            // Every resource gets a fresh Id, but only resources that had an Id are put in the
            // map, so no slave can be remapped to one that had none.
            var newId = Guid.NewGuid().ToString("N");
            if (!string.IsNullOrWhiteSpace(rec.Id))
            {
                idMap[rec.Id!] = newId;
            }

            recursos.Add(new ConjuntoRecursoRow
            {
                Id = newId,
                MaestroId = rec.MaestroId ?? "",
                Operacion = rec.Operacion ?? "",
                Tipo = rec.Tipo,
                Codigo = rec.Codigo,
                Descripcion = rec.Descripcion,
                Unidad = rec.Unidad,
                Rendimiento = rec.Rendimiento,
                Factor = rec.Factor,
                Minimo = rec.Minimo,
                TipoCalculo = rec.TipoCalculo,
                Espaciamiento = rec.Espaciamiento,
                PrecioUf = rec.PrecioUf,
                ValorHHUf = rec.ValorHHUf,
                MermaPct = rec.MermaPct,
            });
        }

        // Remapear los vínculos esclavo→maestro contra los IDs nuevos.
        foreach (var rec in recursos)
        {
            var maestroOriginal = rec.MaestroId ?? "";
            // Links to Ids that are not in this template are cleared, so the clone never points at
            // the source's resources.
            rec.MaestroId = !string.IsNullOrWhiteSpace(maestroOriginal)
                            && idMap.TryGetValue(maestroOriginal, out var nuevoMaestro)
                ? nuevoMaestro
                : "";
        }

        // Parameters are copied into a new case-insensitive dictionary and the resources are new
        // objects, so edits to the clone leave the source alone. Version and timestamp are copied
        // unchanged.
        return new ConjuntoElectricoRow
        {
            Codigo = source.Codigo,
            Nombre = source.Nombre,
            TipoConjunto = source.TipoConjunto,
            Descripcion = source.Descripcion,
            Unidad = source.Unidad,
            Keywords = source.Keywords,
            HerramientasPct = source.HerramientasPct,
            MermaPct = source.MermaPct,
            TransportePct = source.TransportePct,
            ImprevistosAlzaPct = source.ImprevistosAlzaPct,
            Parametros = new Dictionary<string, decimal>(
                source.Parametros ?? new Dictionary<string, decimal>(),
                StringComparer.OrdinalIgnoreCase),
            Recursos = recursos,
            Version = source.Version,
            ActualizadoEn = source.ActualizadoEn,
        };
    }

    /// <summary>
    /// Integridad maestro↔esclavo de la plantilla: un esclavo cuyo maestro se
    /// elimina queda sin vínculo (MaestroId vacío) para que el esclavo se
    /// calcule de forma independiente.
    /// Devuelve la cantidad de esclavos liberados.
    /// </summary>
    public static int LiberarEsclavos(ConjuntoElectricoRow? conjunto, string? maestroIdEliminado)
    {
        if (conjunto?.Recursos == null || string.IsNullOrWhiteSpace(maestroIdEliminado))
        {
            return 0;
        }

        var liberados = 0;
        foreach (var rec in conjunto.Recursos)
        {
            // Only the stored link is trimmed; the deleted Id is compared as given,
            // case-insensitively.
            if (string.Equals((rec.MaestroId ?? "").Trim(), maestroIdEliminado, StringComparison.OrdinalIgnoreCase))
            {
                rec.MaestroId = "";
                liberados++;
            }
        }

        return liberados;
    }

    /// <summary>
    /// Labor and subcontract put their price in ValorHHUf and their rendimiento in RendHH, with
    /// PrecioUf at 0; every other type does the reverse.
    /// </summary>
    private static ApuRecursoRow BuildApuRecurso(ConjuntoRecursoRow recurso, MaterialRow? material, decimal rendimiento)
    {
        var isMo = recurso.Tipo is ApuTipoRecurso.ManoObra or ApuTipoRecurso.Subcontrato;
        // The resource's own price is used only when no catalog material was found. A catalog
        // MatUf of 0 is kept as 0.
        var precioUf = material?.MatUf ?? recurso.PrecioUf;
        // For labor, a positive resource ValorHHUf wins, then the catalog MoUf, then the
        // resource's PrecioUf when there is no catalog match.
        var valorHhUf = recurso.ValorHHUf > 0m
            ? recurso.ValorHHUf
            : material?.MoUf ?? recurso.PrecioUf;

        // The status flags "Falta precio" whenever the price that applies to the type is 0 or
        // less.
        var apu = new ApuRecursoRow
        {
            Tipo = recurso.Tipo,
            CodigoMaterial = CodeHelper.Normalize(material?.Codigo ?? recurso.Codigo),
            Descripcion = material?.Descripcion ?? recurso.Descripcion,
            Unidad = isMo ? (string.IsNullOrWhiteSpace(recurso.Unidad) ? "HH" : recurso.Unidad) : material?.Unidad ?? recurso.Unidad,
            Rendimiento = rendimiento,
            PrecioUf = isMo ? 0m : precioUf,
            ValorHHUf = isMo ? valorHhUf : 0m,
            RendHH = isMo ? rendimiento : 0m,
            MermaPct = recurso.MermaPct,
            FuentePrecio = "Conjunto eléctrico",
            FechaPrecio = DateTime.Today,
            Estado = (isMo ? valorHhUf : precioUf) <= 0m ? "Falta precio" : "OK",
        };

        return apu;
    }

    /// <summary>
    /// Count mode, with spacing above 0: base 10 and spacing 3 give 4, or 6 if Minimo is 6.
    /// Otherwise the result is base × rendimiento × scale, for example 10 × 2 × 1.5 = 30 when
    /// Factor is 0 and the template "factor" is 1.5.
    /// </summary>
    private static decimal ComputeQuantity(decimal baseQty, ConjuntoRecursoRow recurso, Dictionary<string, decimal> parametros)
    {
        if (recurso.TipoCalculo == TipoCalculoParametrico.Conteo && recurso.Espaciamiento > 0)
        {
            // Conteo: cantidad = ceil(base / espaciamiento), respetando el mínimo.
            return ApplyMin((decimal)Math.Ceiling((double)(baseQty / recurso.Espaciamiento)), recurso.Minimo);
        }

        var rendimiento = recurso.Rendimiento <= 0 ? 1m : recurso.Rendimiento;
        return ApplyMin(baseQty * rendimiento * Scale(recurso, parametros), recurso.Minimo);
    }

    /// <summary>
    /// Valor que el cálculo paramétrico aporta a un esclavo sobre su maestro.
    /// </summary>
    public static decimal ComputeEsclavoValue(decimal baseQty, CubicacionEsclavoVinculo vinculo)
    {
        if (vinculo == null)
        {
            throw new ArgumentNullException(nameof(vinculo));
        }

        if (vinculo.TipoCalculo == TipoCalculoParametrico.Conteo && vinculo.Espaciamiento > 0)
        {
            return ApplyMin((decimal)Math.Ceiling((double)(baseQty / vinculo.Espaciamiento)), vinculo.Minimo);
        }

        var rendimiento = vinculo.Rendimiento <= 0 ? 1m : vinculo.Rendimiento;
        var factor = vinculo.Factor <= 0 ? 1m : vinculo.Factor;
        return ApplyMin(baseQty * rendimiento * factor, vinculo.Minimo);
    }

    /// <summary>
    /// Captures the scale, including the template "factor", at expansion time, so later parameter
    /// edits do not change links already stored on rows.
    /// </summary>
    private static CubicacionEsclavoVinculo ToVinculo(
        ConjuntoRecursoRow recurso,
        string maestroCodigo,
        Dictionary<string, decimal> parametros) => new()
    {
        MaestroCodigo = maestroCodigo ?? "",
        TipoCalculo = recurso.TipoCalculo,
        Rendimiento = recurso.Rendimiento <= 0 ? 1m : recurso.Rendimiento,
        Factor = Scale(recurso, parametros),
        Espaciamiento = recurso.Espaciamiento,
        Minimo = recurso.Minimo,
    };

    /// <summary>
    /// Only non-slave resources that have an Id are resolved. Plain ones are computed on the line
    /// quantity; operation ones are queued for the resolver.
    /// </summary>
    private static Dictionary<string, decimal> ResolveMasterQuantities(
        ConjuntoElectricoRow conjunto, decimal baseQty, List<string>? advertencias = null)
    {
        var masters = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var pendientes = new List<ConjuntoRecursoRow>();
        var paramFilas = new List<CubicacionRow>();
        foreach (var rec in conjunto.Recursos ?? new List<ConjuntoRecursoRow>())
        {
            if (!string.IsNullOrWhiteSpace(rec.MaestroId) || string.IsNullOrWhiteSpace(rec.Id))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(rec.Operacion))
            {
                pendientes.Add(rec);
            }
            else
            {
                var qty = ComputeQuantity(baseQty, rec, conjunto.Parametros);
                masters[rec.Id] = qty;
                paramFilas.Add(new CubicacionRow { Id = rec.Id, Codigo = rec.Codigo, Cantidad = qty });
            }
        }

        // With no operations, the resolver is never called and the warning list is left untouched.
        if (pendientes.Count == 0)
        {
            return masters;
        }

        // Plain rows are placed first, then operation rows in template order, and this one list is
        // given to the resolver.
        var secuencia = new List<CubicacionRow>(paramFilas.Count + pendientes.Count);
        secuencia.AddRange(paramFilas);
        var filasPorId = new Dictionary<string, CubicacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var rec in pendientes)
        {
            // Operation rows start at 0, and their results are read back from Cantidad after the
            // resolver runs; a row the resolver does not set stays 0.
            var fila = new CubicacionRow { Id = rec.Id, Codigo = rec.Codigo, Operacion = rec.Operacion, Cantidad = 0m };
            secuencia.Add(fila);
            filasPorId[rec.Id] = fila;
        }

        OperacionFilaService.Resolver(secuencia, advertencias);
        foreach (var kv in filasPorId)
        {
            masters[kv.Key] = kv.Value.Cantidad;
        }

        return masters;
    }

    /// <summary>
    /// Prefers the description, then the code, then a fixed text, for use in warning messages.
    /// </summary>
    private static string RowLabel(ConjuntoRecursoRow recurso)
    {
        var descripcion = (recurso.Descripcion ?? "").Trim();
        if (descripcion.Length > 0)
        {
            return descripcion;
        }

        var codigo = (recurso.Codigo ?? "").Trim();
        return codigo.Length > 0 ? codigo : "sin código";
    }

    /// <summary>
    /// The minimum applies to the line total before dividing: base 4, Rendimiento 0.5 and scale 1
    /// give 2, raised to a Minimo of 3, so 0.75 per unit. Rendimiento 0 is not defaulted to 1 here.
    /// </summary>
    private static decimal ComputeRendimiento(decimal baseQty, ConjuntoRecursoRow recurso, Dictionary<string, decimal> parametros)
    {
        var lineQty = baseQty > 0m ? baseQty : 1m;
        return ApplyMin(lineQty * recurso.Rendimiento * Scale(recurso, parametros), recurso.Minimo) / lineQty;
    }

    /// <summary>
    /// The resource factor, with 0 or less treated as 1, is multiplied by a positive "factor"
    /// template parameter; whether that key matches case-insensitively depends on the dictionary's
    /// comparer.
    /// </summary>
    private static decimal Scale(ConjuntoRecursoRow recurso, Dictionary<string, decimal> parametros)
    {
        var factor = recurso.Factor <= 0 ? 1m : recurso.Factor;
        if (parametros == null || parametros.Count == 0)
        {
            return factor;
        }

        if (parametros.TryGetValue("factor", out var custom) && custom > 0)
        {
            factor *= custom;
        }

        return factor;
    }

    /// <summary>
    /// A minimum of 0 or less turns the rule off.
    /// </summary>
    private static decimal ApplyMin(decimal value, decimal minimo) =>
        minimo > 0 && value < minimo ? minimo : value;

    /// <summary>
    /// Linear scan that returns the first catalog entry whose trimmed code matches,
    /// case-insensitively.
    /// </summary>
    private static MaterialRow? FindMaterial(IReadOnlyList<MaterialRow> materiales, string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        return materiales.FirstOrDefault(m => string.Equals(m.Codigo.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only labor and equipment get their own codes; subcontract and every other type are typed
    /// "MAT".
    /// </summary>
    private static string MapCubicacionTipo(ApuTipoRecurso tipo) => tipo switch
    {
        ApuTipoRecurso.ManoObra => "MO",
        ApuTipoRecurso.Equipo => "EQ",
        _ => "MAT",
    };

    private static IEnumerable<string> SplitKeywords(string? keywords)
    {
        if (string.IsNullOrWhiteSpace(keywords))
        {
            yield break;
        }

        // Keywords may be separated by ';', ',' or '|', and empty pieces are dropped.
        foreach (var value in keywords.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// Rows with neither code nor description are dropped. The rest are grouped by code, type and
    /// unit (trimmed and uppercased), UF prices and operation, so "c-1 " with 2 and "C-1" with 3
    /// become one row of 5.
    /// </summary>
    private static List<CubicacionRow> MergeRows(IEnumerable<CubicacionRow> rows)
    {
        return (rows ?? Enumerable.Empty<CubicacionRow>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo) || !string.IsNullOrWhiteSpace(x.Descripcion))
            .GroupBy(x => (
                (x.Codigo ?? "").Trim().ToUpperInvariant(),
                (x.Tipo ?? "").Trim().ToUpperInvariant(),
                (x.Unidad ?? "").Trim().ToUpperInvariant(),
                x.MatUf,
                x.MoUf,
                x.Operacion ?? ""))
            .Select(g =>
            {
                // Description is not part of the key: every non-quantity field, including the
                // slave link, comes from the first row of the group.
                var first = g.First();
                return new CubicacionRow
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ItemId = first.ItemId,
                    Tipo = first.Tipo,
                    Codigo = first.Codigo,
                    Descripcion = first.Descripcion,
                    Unidad = first.Unidad,
                    Cantidad = g.Sum(x => x.Cantidad),
                    MatClp = first.MatClp,
                    MoClp = first.MoClp,
                    MatUf = first.MatUf,
                    MoUf = first.MoUf,
                    Area = first.Area,
                    Operacion = first.Operacion ?? "",
                    Esclavo = first.Esclavo?.Clone(),
                };
            })
            .ToList();
    }
}
