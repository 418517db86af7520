/*
 * Turns load-board circuit rows into material take-off lists. CircuitoMateriales expands one
 * circuit into named quantities, and AddMaterial merges them by trimmed name into case-insensitive
 * dictionaries. The public Aggregate methods group those totals for the whole project, per board,
 * per floor or zone label, or per artefact zone; BuildGrupo then sorts each group and derives its
 * summary figures. The per-floor variants go through CircuitoMaterialesPorPiso, which splits pipe
 * and conductor metres across a circuit's tramos. ApplySistema is separate: it copies conductor
 * count and merma from a configured system onto a circuit before any aggregation reads them.
 */
using MileTo;

namespace MileTo
{
    public static class CubicacionSCEngine
    {
        /// <summary>
        /// One named quantity. The code here uses "ML" for lengths and "UN" for counted items, and
        /// BuildGrupo relies on "UN" to count artefacts.
        /// </summary>
        public readonly record struct MaterialSC(string Nombre, decimal Cantidad, string Unidad);

        /// <summary>
        /// Summary of one group. TuberiaMl, ConductorMl, Cajas and Artefactos are all derived from
        /// Materiales in BuildGrupo.
        /// </summary>
        public sealed record ResumenGrupoSC(
            string Nombre,
            string Detalle,
            decimal TuberiaMl,
            decimal ConductorMl,
            int Cajas,
            int Artefactos,
            IReadOnlyList<MaterialSC> Materiales);

        /// <summary>
        /// Bucket key for circuits that have no Ubicacion. AggregateMaterialesPorPiso sorts this
        /// bucket last and shows it as "Sin piso".
        /// </summary>
        private const string SinPisoKey = "";

        /// <summary>
        /// Lazy iterator over one circuit's materials. An active circuit yields everything, an
        /// equipped reserve yields only artefacts or a default switch, and any other circuit yields
        /// nothing. Names are built by concatenation, so equal type and section strings from
        /// different circuits merge later in AddMaterial.
        /// </summary>
        private static IEnumerable<MaterialSC> CircuitoMateriales(CircuitoSCRow c, CubicacionScConfig config, bool isDepto = false)
        {
            if (c.EsActivo)
            {
                // Each length is emitted only when positive, so zero or negative lengths produce
                // no line.
                if (c.LargoTuberia > 0)
                    yield return new MaterialSC("TUBERIA " + c.TipoTuberia + " " + c.SeccionTuberia, c.LargoTuberia, "ML");
                if (c.LargoTuberia2 > 0)
                    yield return new MaterialSC("TUBERIA " + c.TipoTuberia2 + " " + c.SeccionTuberia2, c.LargoTuberia2, "ML");
                if (c.LargoDerivacion > 0)
                    yield return new MaterialSC("CONDUCTOR " + c.ConductorDerivacion + " " + c.SeccionDerivacion, c.LargoDerivacion, "ML");

                // Department boards get no distribution conductor and no flexible tubing.
                if (!isDepto)
                {
                    if (c.LargoDistribucion > 0)
                        yield return new MaterialSC("CONDUCTOR " + c.ConductorDistribucion + " " + c.SeccionDistribucion, c.LargoDistribucion, "ML");

                    // Uses the first flexible row whose Diametro matches the pipe section,
                    // ignoring case. For example, 4 effective boxes × 1.5 metres per box gives 6
                    // ML. With no matching row nothing is emitted; HasFlexiblesWithoutConfig
                    // reports that case.
                    var flexible = config.Flexibles.FirstOrDefault(f => string.Equals(f.Diametro, c.SeccionTuberia, StringComparison.OrdinalIgnoreCase));
                    if (flexible != null && c.TotalCajasEfectivas > 0 && flexible.MetrosPorCaja > 0)
                        yield return new MaterialSC(flexible.TipoFlexible, c.TotalCajasEfectivas * flexible.MetrosPorCaja, "ML");
                }

                if (c.CajasSalidaBandeja > 0)
                    yield return new MaterialSC("CAJA METÁLICA SALIDA BANDEJA", c.CajasSalidaBandeja, "UN");

                // Artefacts are listed under their own names in "UN", skipping zero counts and
                // blank names.
                foreach (var artefacto in c.Artefactos)
                {
                    if (artefacto.Cantidad > 0 && !string.IsNullOrWhiteSpace(artefacto.Nombre))
                        yield return new MaterialSC(artefacto.Nombre, artefacto.Cantidad, "UN");
                }

                if (c.SensoresMovimiento > 0)
                    yield return new MaterialSC("SENSOR DE MOVIMIENTO", c.SensoresMovimiento, "UN");
                if (c.Senaleticas > 0)
                    yield return new MaterialSC("SEÑALETICA EMERGENCIA", c.Senaleticas, "UN");
                if (c.CintaLedMts > 0)
                    yield return new MaterialSC("CINTA LED", c.CintaLedMts, "ML");
                if (c.MontajesAlumbrado > 0)
                    yield return new MaterialSC("MONTAJE LUMINARIA", c.MontajesAlumbrado, "UN");

                // Explicit box counts take precedence. Only sizes with a positive count are
                // emitted, and department boards use different box names for the same sizes.
                if (c.TotalCajas > 0)
                {
                    var nombreCaja58 = isDepto ? "CAJA 5/8\"" : "CAJA 5/8";
                    var nombreCaja100 = isDepto ? "CAJA A11 (100X100)" : "CAJA 100X100";
                    var nombreCaja65 = isDepto ? "CAJA A01 (100X65)" : "CAJA 100X65";

                    if (c.Cajas58 > 0) yield return new MaterialSC(nombreCaja58, c.Cajas58, "UN");
                    if (c.Cajas100x100 > 0) yield return new MaterialSC(nombreCaja100, c.Cajas100x100, "UN");
                    if (c.Cajas100x65 > 0) yield return new MaterialSC(nombreCaja65, c.Cajas100x65, "UN");
                }
                else if (c.TieneElementosConPunto && c.TotalElementosConPunto > 0)
                {
                    // Without explicit boxes, one box per element with a point is assumed, and its
                    // name is chosen from the first pipe type.
                    yield return new MaterialSC(CajaParaCanalizacion(c.TipoTuberia), c.TotalElementosConPunto, "UN");
                }
            }
            else if (c.EsReservaEquipada)
            {
                // An equipped reserve with no artefacts counts as one "INT 9/12". Otherwise only
                // its artefacts are listed, with no pipe, conductor or boxes.
                if (c.Artefactos.Count == 0)
                    yield return new MaterialSC("INT 9/12", 1, "UN");
                else
                {
                    foreach (var artefacto in c.Artefactos)
                    {
                        if (artefacto.Cantidad > 0 && !string.IsNullOrWhiteSpace(artefacto.Nombre))
                            yield return new MaterialSC(artefacto.Nombre, artefacto.Cantidad, "UN");
                    }
                }
            }
        }

        /// <summary>
        /// Compares the pipe type case-insensitively against three known types. Any other value,
        /// including null, falls back to the generic box name.
        /// </summary>
        private static string CajaParaCanalizacion(string tipoTuberia)
        {
            if (string.Equals(tipoTuberia, "PVCLH", StringComparison.OrdinalIgnoreCase))
                return "CAJA 5/8 LH";
            if (string.Equals(tipoTuberia, "PVC", StringComparison.OrdinalIgnoreCase))
                return "CAJA 5/8";
            if (string.Equals(tipoTuberia, "EMT", StringComparison.OrdinalIgnoreCase))
                return "CAJA METÁLICA A01";
            return "CAJA SEGÚN CANALIZACIÓN";
        }

        /// <summary>
        /// Non-positive quantities and blank names are dropped. Quantities add up under the trimmed
        /// name, and the entry keeps the unit of the first material seen for that key; for example,
        /// 3 then 2 of the same box give 5. Case folding depends on the dictionary's comparer, and
        /// every caller here passes OrdinalIgnoreCase.
        /// </summary>
        private static void AddMaterial(IDictionary<string, MaterialSC> totals, MaterialSC material)
        {
            if (material.Cantidad <= 0 || string.IsNullOrWhiteSpace(material.Nombre))
                return;

            var key = material.Nombre.Trim();
            totals[key] = totals.TryGetValue(key, out var existing) ? existing with { Cantidad = existing.Cantidad + material.Cantidad } : new MaterialSC(key, material.Cantidad, material.Unidad);
        }

        /// <summary>
        /// Names containing FLEXIBLE are excluded, so flexible tubing is not counted in pipe metres
        /// and CircuitoMaterialesPorPiso does not filter it out.
        /// </summary>
        private static bool EsTuberia(string nombre) => nombre.StartsWith("TUBERIA", StringComparison.OrdinalIgnoreCase) && nombre.IndexOf("FLEXIBLE", StringComparison.OrdinalIgnoreCase) < 0;
        private static bool EsConductor(string nombre) => nombre.StartsWith("CONDUCTOR", StringComparison.OrdinalIgnoreCase);
        private static bool EsCaja(string nombre) => nombre.StartsWith("CAJA", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Materials are ordered pipes, conductors, other items, then boxes, and alphabetically
        /// within each rank. The four summary figures are summed from that sorted list.
        /// </summary>
        private static ResumenGrupoSC BuildGrupo(string nombre, string detalle, IReadOnlyDictionary<string, MaterialSC> totals)
        {
            var materiales = totals.Values
                .OrderBy(m => EsTuberia(m.Nombre) ? 0 : EsConductor(m.Nombre) ? 1 : EsCaja(m.Nombre) ? 3 : 2)
                .ThenBy(m => m.Nombre, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var tuberiaMl = materiales.Where(m => EsTuberia(m.Nombre)).Sum(m => m.Cantidad);
            var conductorMl = materiales.Where(m => EsConductor(m.Nombre)).Sum(m => m.Cantidad);
            // Math.Round on decimal rounds halves to even, so 2.5 boxes becomes 2 and 3.5 becomes
            // 4.
            var cajas = (int)Math.Round(materiales.Where(m => EsCaja(m.Nombre)).Sum(m => m.Cantidad));
            // Every "UN" item that is not a box counts here, so sensors, signage, mountings and
            // switches add to the artefact count.
            var artefactos = (int)Math.Round(materiales.Where(m => m.Unidad == "UN" && !EsCaja(m.Nombre)).Sum(m => m.Cantidad));

            return new ResumenGrupoSC(nombre, detalle, tuberiaMl, conductorMl, cajas, artefactos, materiales);
        }

        /// <summary>
        /// Merges every circuit of every board into one dictionary keyed by material name.
        /// </summary>
        public static IReadOnlyDictionary<string, MaterialSC> Aggregate(IEnumerable<CuadroCargaSCRow> cuadros, CubicacionScConfig config)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);
            var result = new Dictionary<string, MaterialSC>(StringComparer.OrdinalIgnoreCase);
            foreach (var cuadro in cuadros)
            {
                var isDepto = cuadro.EsDepto;
                foreach (var circuito in cuadro.Circuitos)
                    foreach (var material in CircuitoMateriales(circuito, config, isDepto))
                        AddMaterial(result, material);
            }
            return result;
        }

        public static ResumenGrupoSC AggregateTotal(IEnumerable<CuadroCargaSCRow> cuadros, CubicacionScConfig config)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);

            // The input is materialised once because it is enumerated twice: once for materials
            // and once for the board and circuit counts.
            var cuadrosList = cuadros.ToList();
            var totals = (Dictionary<string, MaterialSC>)Aggregate(cuadrosList, config);
            // Counts active and equipped-reserve circuits, even those that produced no materials.
            var circuitos = cuadrosList.Sum(t => t.Circuitos.Count(c => c.EsActivo || c.EsReservaEquipada));
            return BuildGrupo("Total proyecto", $"{cuadrosList.Count} tablero(s) · {circuitos} circuitos", totals);
        }

        /// <summary>
        /// Builds one group per board, in input order. Boards whose circuits produce no materials
        /// are left out.
        /// </summary>
        public static IReadOnlyList<ResumenGrupoSC> AggregatePorTablero(IEnumerable<CuadroCargaSCRow> cuadros, CubicacionScConfig config)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);

            var result = new List<ResumenGrupoSC>();
            foreach (var cuadro in cuadros)
            {
                var isDepto = cuadro.EsDepto;
                var totals = new Dictionary<string, MaterialSC>(StringComparer.OrdinalIgnoreCase);
                foreach (var circuito in cuadro.Circuitos)
                    foreach (var material in CircuitoMateriales(circuito, config, isDepto))
                        AddMaterial(totals, material);

                if (totals.Count > 0)
                {
                    var circuitosActivos = cuadro.Circuitos.Count(c => c.EsActivo || c.EsReservaEquipada);
                    result.Add(BuildGrupo(cuadro.Nombre, $"{circuitosActivos} circuitos", totals));
                }
            }
            return result;
        }

        /// <summary>
        /// Acumula materiales con desglose por tramo de zona (Caso B — multi-tramo excluyente).
        /// Las claves del diccionario intermedio son "zona label" (con zonas) o Ubicacion (sin zonas).
        /// Empieza bucket en PisosTramos[0].ZonaNombre (no del circuito).
        /// </summary>
        private static IEnumerable<(string Zona, MaterialSC Mat)> CircuitoMaterialesPorPiso(
            CircuitoSCRow c, CubicacionScConfig config, bool isDepto = false)
        {
            // Only active circuits with tramos are split by tramo. Reserves and circuits without
            // tramos fall to the single-bucket branch; circuits that are neither active nor
            // reserves yield nothing there.
            if (c.EsActivo && c.TienePisos)
            {
                // CASO B — multi-tramo excluyente
                // El primer bucket sale del primer tramo.
                var primerTramo = TramoLabel(c.PisosTramos[0]);

                // Conductor metres are recomputed from each tramo's metres rather than taken from
                // the circuit's stored lengths. For example, with 12.5 m of pipe, 3 conductors and
                // a factor of 1.1, the result is 41.25, rounded away from zero to 41.
                var factor = c.NumConductores * c.FactorMerma;

                foreach (var tramo in c.PisosTramos)
                {
                    var label = TramoLabel(tramo);

                    if (tramo.MetrosTuberia > 0)
                    {
                        yield return (label, new MaterialSC(
                            "TUBERIA " + c.TipoTuberia + " " + c.SeccionTuberia,
                            tramo.MetrosTuberia, "ML"));

                        var condTuberia0 = Math.Round(tramo.MetrosTuberia * factor, 0,
                            MidpointRounding.AwayFromZero);
                        if (condTuberia0 > 0)
                            yield return (label, new MaterialSC(
                                "CONDUCTOR " + c.ConductorDerivacion + " " + c.SeccionDerivacion,
                                condTuberia0, "ML"));
                    }

                    // Tray runs add only distribution conductor, with no pipe, and only on
                    // non-department boards.
                    if (!isDepto && tramo.MetrosBandeja > 0)
                    {
                        var condBandeja = Math.Round(tramo.MetrosBandeja * factor, 0,
                            MidpointRounding.AwayFromZero);
                        if (condBandeja > 0)
                            yield return (label, new MaterialSC(
                                "CONDUCTOR " + c.ConductorDistribucion + " " + c.SeccionDistribucion,
                                condBandeja, "ML"));
                    }
                }

                // The second pipe run has no tramos of its own, so it and its derivation conductor
                // go to the first tramo's label.
                if (c.MetrosTuberia2 > 0)
                {
                    yield return (primerTramo, new MaterialSC(
                        "TUBERIA " + c.TipoTuberia2 + " " + c.SeccionTuberia2,
                        c.MetrosTuberia2, "ML"));

                    var condT2 = Math.Round(c.MetrosTuberia2 * factor, 0,
                        MidpointRounding.AwayFromZero);
                    if (condT2 > 0)
                        yield return (primerTramo, new MaterialSC(
                            "CONDUCTOR " + c.ConductorDerivacion + " " + c.SeccionDerivacion,
                            condT2, "ML"));
                }

                // Elementos no-tubería (flexible, cajas, artefactos, etc.) van al primer tramo
                var elementos = CircuitoMateriales(c, config, isDepto);
                // Pipe and conductor lines from CircuitoMateriales are excluded here because they
                // were already emitted per tramo above; keeping them would double-count them.
                foreach (var m in elementos.Where(m => !EsTuberia(m.Nombre) && !EsConductor(m.Nombre)))
                {
                    if (m.Cantidad > 0)
                        yield return (primerTramo, m);
                }
            }
            else
            {
                // Sin tramos: un solo bucket con el Ubicacion del circuito
                var etiqueta = string.IsNullOrWhiteSpace(c.Ubicacion)
                    ? SinPisoKey
                    : c.Ubicacion.Trim();
                foreach (var m in CircuitoMateriales(c, config, isDepto))
                {
                    if (m.Cantidad > 0)
                        yield return (etiqueta, m);
                }
            }
        }

        /// <summary>
        /// A tramo's label is its trimmed zone name, or "Sin zona" when the name is blank.
        /// </summary>
        private static string TramoLabel(CircuitoPisoTramo t)
        {
            if (!string.IsNullOrWhiteSpace(t.ZonaNombre)) return t.ZonaNombre.Trim();
            return "Sin zona";
        }

        /// <summary>
        /// One material row with its total and its per-zone quantities, ready to be shown as zone
        /// columns.
        /// </summary>
        public sealed record MaterialConZonasSC(
            string Nombre,
            string Unidad,
            string Categoria,
            decimal Total,
            IReadOnlyList<(string Zona, decimal Cantidad)> Zonas);

        /// <summary>
        /// Acumula materiales con desglose por zona para planificación arquitectónica.
        /// </summary>
        public static IReadOnlyList<MaterialConZonasSC> AggregateConZonas(
            IEnumerable<CuadroCargaSCRow> cuadros,
            CubicacionScConfig config,
            IReadOnlyList<ZonaProyecto>? zonas = null,
            Func<CircuitoSCRow, bool>? circuitPredicate = null)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);

            // Keyed by material name, then by zone label. Each label holds the accumulated
            // quantity and the unit of the last material added for it.
            var materialMap =
                new Dictionary<string, Dictionary<string, (decimal Cantidad, string Unidad)>>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (var cuadro in cuadros)
            {
                var isDepto = cuadro.EsDepto;
                foreach (var circuito in cuadro.Circuitos)
                {
                    // Circuits that are neither active nor equipped reserves are skipped, as are
                    // circuits rejected by the optional predicate.
                    if (!circuito.EsActivo && !circuito.EsReservaEquipada) continue;
                    if (circuitPredicate is not null && !circuitPredicate(circuito))
                        continue;

                    foreach (var (zonaLabel, material) in CircuitoMaterialesPorPiso(circuito, config, isDepto))
                    {
                        if (material.Cantidad <= 0 || string.IsNullOrWhiteSpace(material.Nombre)) continue;

                        if (!materialMap.TryGetValue(material.Nombre, out var byZone))
                        {
                            byZone = new Dictionary<string, (decimal, string)>(
                                StringComparer.OrdinalIgnoreCase);
                            materialMap[material.Nombre] = byZone;
                        }

                        var prev = byZone.TryGetValue(zonaLabel, out var existing) ? existing.Cantidad : 0;
                        byZone[zonaLabel] = (prev + material.Cantidad, material.Unidad);
                    }
                }
            }

            // Build ordering index from zonas list
            var ordenZona = (zonas ?? Array.Empty<ZonaProyecto>())
                .Select((z, i) => (z.Nombre, i))
                .GroupBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);

            // Each row gets every configured zone in configuration order, with 0 where the
            // material is absent, so all rows share the same leading columns. Labels not in the
            // configuration, such as "Sin zona" or raw locations, follow after them.
            var porFila = new List<MaterialConZonasSC>();
            foreach (var (nombre, byZone) in materialMap)
            {
                var total = byZone.Values.Sum(z => z.Cantidad);
                if (total <= 0) continue;

                // The unit is taken from one zone entry, on the assumption that a material name
                // always comes with the same unit.
                var unidad = byZone.Values.First().Unidad;
                var categoria = GetCategoriaFromNombre(nombre);

                var zonasList = new List<(string Zona, decimal Cantidad)>();
                // Add zones from config order first
                foreach (var (k, _) in ordenZona.OrderBy(kv => kv.Value))
                {
                    var cant = byZone.TryGetValue(k, out var v) ? v.Cantidad : 0m;
                    zonasList.Add((k, cant));
                }
                // Add remaining zones not in config
                foreach (var (k, v) in byZone)
                {
                    if (!ordenZona.ContainsKey(k))
                        zonasList.Add((k, v.Cantidad));
                }

                porFila.Add(new MaterialConZonasSC(nombre, unidad, categoria, total, zonasList));
            }

            // Categories are ordered with the default string comparison, and names within a
            // category ignore case.
            return porFila.OrderBy(m => m.Categoria).ThenBy(m => m.Nombre, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The first matching prefix wins, which is why "TUBERIA FLEXIBLE" is checked before
        /// "TUBERIA". Any name starting with INT, whatever follows, is treated as a switch.
        /// </summary>
        private static string GetCategoriaFromNombre(string nombre)
        {
            if (nombre.StartsWith("TUBERIA FLEXIBLE", StringComparison.OrdinalIgnoreCase)) return "Flexible";
            if (nombre.StartsWith("TUBERIA", StringComparison.OrdinalIgnoreCase)) return "Tubería";
            if (nombre.StartsWith("CONDUCTOR", StringComparison.OrdinalIgnoreCase)) return "Conductor";
            if (nombre.StartsWith("CAJA", StringComparison.OrdinalIgnoreCase)) return "Cajas";
            if (nombre.StartsWith("SENSOR", StringComparison.OrdinalIgnoreCase)) return "Sensores";
            if (nombre.StartsWith("SEÑALETICA", StringComparison.OrdinalIgnoreCase)) return "Señalética";
            if (nombre.StartsWith("CINTA", StringComparison.OrdinalIgnoreCase)) return "Cinta LED";
            if (nombre.StartsWith("MONTAJE", StringComparison.OrdinalIgnoreCase)) return "Montaje";
            if (nombre.StartsWith("INT", StringComparison.OrdinalIgnoreCase)) return "Interruptores";
            return "Artefactos";
        }

        /// <summary>
        /// Builds one summary group per floor or zone label, merging materials from all boards
        /// under case-insensitive labels.
        /// </summary>
        public static IReadOnlyList<ResumenGrupoSC> AggregateMaterialesPorPiso(IEnumerable<CuadroCargaSCRow> cuadros, CubicacionScConfig config, IReadOnlyList<ZonaProyecto>? zonas = null)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);

            var porPiso = new Dictionary<string, Dictionary<string, MaterialSC>>(StringComparer.OrdinalIgnoreCase);
            var circuitosPorPiso = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Records the first spelling seen for each label, because later labels that differ
            // only in case reuse the same bucket.
            var etiquetaOriginal = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var cuadro in cuadros)
            {
                var isDepto = cuadro.EsDepto;
                foreach (var circuito in cuadro.Circuitos)
                {
                    if (!circuito.EsActivo && !circuito.EsReservaEquipada) continue;
                    foreach (var (etiqueta, material) in CircuitoMaterialesPorPiso(circuito, config, isDepto))
                    {
                        if (!porPiso.TryGetValue(etiqueta, out var totales))
                        {
                            totales = porPiso[etiqueta] = new Dictionary<string, MaterialSC>(StringComparer.OrdinalIgnoreCase);
                            circuitosPorPiso[etiqueta] = new HashSet<string>();
                            etiquetaOriginal[etiqueta] = etiqueta;
                        }
                        // Circuit Ids are counted once per bucket. A circuit split across three
                        // tramos therefore counts in each of the three buckets.
                        circuitosPorPiso[etiqueta].Add(circuito.Id);
                        AddMaterial(totales, material);
                    }
                }
            }

            // Maps each zone name to its first position in the list, ignoring case. A null list
            // gives an empty index.
            var ordenZona = (zonas ?? Array.Empty<ZonaProyecto>())
                .Select((z, i) => (z.Nombre, i))
                .GroupBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);

            // Buckets are ordered configured zones first, by list position, then unconfigured
            // labels alphabetically, then the no-location bucket. For example, with zones [B, A],
            // the labels A, X, B and blank come out as B, A, X, "Sin piso".
            return porPiso.Keys
                .Where(p => porPiso[p].Count > 0)
                .OrderBy(p => p == SinPisoKey ? 2 : !ordenZona.ContainsKey(p) ? 1 : 0)
                .ThenBy(p => ordenZona.TryGetValue(p, out var idx) ? idx : int.MaxValue)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(p => BuildGrupo(p == SinPisoKey ? "Sin piso" : etiquetaOriginal[p], $"{circuitosPorPiso[p].Count} circuitos", porPiso[p]))
                .ToList();
        }

        /// <summary>
        /// One artefact total inside a zone summary.
        /// </summary>
        public sealed record ArtefactoZonaTotal(string Nombre, string Categoria, decimal Cantidad);

        /// <summary>
        /// Artefact totals for one zone. ZonaId is empty for the unassigned group.
        /// </summary>
        public sealed record ZonaResumenSC(
            string? ZonaId,
            string ZonaNombre,
            decimal Total,
            IReadOnlyList<ArtefactoZonaTotal> Artefactos);

        /// <summary>
        /// Groups only artefacts, using each artefact's own ZonaId rather than the tramo zones, so
        /// no configuration is needed. Active zones are taken in Orden; when Ids repeat, the first
        /// zone keeps the Id, and Ids compare ordinally.
        /// </summary>
        public static IReadOnlyList<ZonaResumenSC> AggregateArtefactosPorZona(
            IEnumerable<CuadroCargaSCRow> cuadros,
            IReadOnlyList<ZonaProyecto> zonas)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(zonas);

            // Ordered list of defined zones (ordered by Orden)
            var definidas = new List<(string Id, string Nombre)>();
            var idToNombre = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var z in zonas.Where(z => z.Activa).OrderBy(z => z.Orden))
            {
                if (idToNombre.TryAdd(z.Id, z.Nombre))
                    definidas.Add((z.Id, z.Nombre));
            }

            // Two-level map: zoneKey ("" = sin zona) -> artefactoName -> (categoria, cantidad)
            var porZonaMap = new Dictionary<string, Dictionary<string, (string Categoria, decimal Cantidad)>>(StringComparer.Ordinal);

            foreach (var cuadro in cuadros)
            {
                foreach (var circuito in cuadro.Circuitos)
                {
                    if (!circuito.EsActivo && !circuito.EsReservaEquipada) continue;
                    foreach (var artefacto in circuito.Artefactos)
                    {
                        if (artefacto.Cantidad <= 0 || string.IsNullOrWhiteSpace(artefacto.Nombre)) continue;

                        // A null ZonaId, or one that is not an active defined zone, goes to the
                        // empty-key bucket.
                        var zoneKey = idToNombre.ContainsKey(artefacto.ZonaId ?? "")
                            ? artefacto.ZonaId!
                            : "";

                        if (!porZonaMap.TryGetValue(zoneKey, out var artefactos))
                            porZonaMap[zoneKey] = artefactos = new Dictionary<string, (string, decimal)>(StringComparer.OrdinalIgnoreCase);
                        // Names are trimmed and merged ignoring case. The stored category is that
                        // of the last artefact added under the name.
                        var key = artefacto.Nombre.Trim();
                        var prev = artefactos.TryGetValue(key, out var ex) ? ex.Cantidad : 0;
                        artefactos[key] = (artefacto.Categoria, prev + artefacto.Cantidad);
                    }
                }
            }

            // Append "Sin zona" group only when there are orphan items
            if (porZonaMap.ContainsKey("") && !idToNombre.ContainsKey(""))
                definidas.Add(("", "Sin zona"));

            var result = new List<ZonaResumenSC>();
            foreach (var (key, zonaNombre) in definidas)
            {
                // Zones with no artefacts are left out of the result.
                if (!porZonaMap.TryGetValue(key, out var artefactos) || artefactos.Count == 0)
                    continue;

                var total = artefactos.Values.Sum(a => a.Cantidad);
                // Items are ordered by category, then by name, with the default string comparison.
                var items = artefactos
                    .Select(kv => new ArtefactoZonaTotal(kv.Key, kv.Value.Categoria, kv.Value.Cantidad))
                    .OrderBy(i => i.Categoria)
                    .ThenBy(i => i.Nombre)
                    .ToList();
                result.Add(new ZonaResumenSC(key, zonaNombre, total, items));
            }

            return result;
        }

        /// <summary>
        /// Mirrors the flexible lookup in CircuitoMateriales. It is true when an active circuit on
        /// a non-department board has effective boxes but no flexible row matches its pipe section.
        /// With an empty Flexibles list, any such circuit makes it true.
        /// </summary>
        public static bool HasFlexiblesWithoutConfig(IEnumerable<CuadroCargaSCRow> cuadros, CubicacionScConfig config)
        {
            ArgumentNullException.ThrowIfNull(cuadros);
            ArgumentNullException.ThrowIfNull(config);
            return cuadros
                .Where(t => !t.EsDepto)
                .SelectMany(t => t.Circuitos)
                .Any(c => c.EsActivo && c.TotalCajasEfectivas > 0 && config.Flexibles.All(f => !string.Equals(f.Diametro, c.SeccionTuberia, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Sistema is always overwritten, with "" for null. Conductor count and merma change only
        /// when a system with that name exists, matched ignoring case; otherwise they keep their
        /// previous values.
        /// </summary>
        public static void ApplySistema(CircuitoSCRow circuito, string? nombreSistema, CubicacionScConfig config)
        {
            ArgumentNullException.ThrowIfNull(circuito);
            ArgumentNullException.ThrowIfNull(config);
            circuito.Sistema = nombreSistema ?? "";
            var sistema = config.Sistemas.FirstOrDefault(s => string.Equals(s.Nombre, nombreSistema, StringComparison.OrdinalIgnoreCase));
            if (sistema == null) return;
            circuito.NumConductores = sistema.NumConductores;
            circuito.MermaPct = sistema.MermaPct;
        }
    }
}
