/*
 * Keeps two forms of the same quantity-takeoff data in step inside a ProjectFileData: the flat
 * grid rows in Cubicacion, and normalized data split into recursos (identity), valorizaciones
 * (prices and overrides) and zona cantidades (per-zone quantities). EnsureProject reconciles a
 * loaded project in a fixed order, then adds grid rows that are missing, fills zero prices from
 * the material catalog and repairs APU links. SyncNormalizedFromLegacyRow pushes one edited grid
 * row into the normalized lists, and SyncLegacyFromNormalized rebuilds grid rows from them.
 * SyncLegacyFromNormalized commits only if list counts are unchanged when it finishes.
 * ApplyMaterial and ApplyMedicionesToPartida edit one side and then run the matching sync.
 */
using System.Globalization;

namespace MileTo;

/// <summary>Keeps cubicación_recursos + valorizaciones aligned with legacy grid rows.</summary>
public sealed class CubicacionCompositionService
{
    /// <summary>
    /// Upper bound on zone offsets. Quantity expressions at index 400 or higher are not turned into
    /// zona rows, and zona rows at offset 400 or higher are skipped when a grid row is composed.
    /// </summary>
    private const int MaxCubicacionSectors = 400;

    /// <summary>
    /// A null document is ignored. The lists are created before any step reads them, and duplicate
    /// grid Ids are removed first so that every later Id lookup sees one row per Id.
    /// </summary>
    public void EnsureProject(ProjectFileData data)
    {
        if (data is null)
        {
            return;
        }

        EnsureLists(data);
        RemoveDuplicateLegacyRows(data);

        // A full rebuild from the grid happens only when no recursos exist yet and at least one
        // grid row has content. Otherwise the normalized data is kept: grid rows with no recurso
        // are decomposed, and the recurso, valorización or zonas are overwritten only where the
        // grid row differs from them.
        if (data.CubicacionRecursos.Any()
            || !data.Cubicacion.Any(HasLegacyContent))
        {
            DecomposeOrphanLegacyRows(data);
            PushDivergentLegacyRows(data);
        }
        else
        {
            DecomposeAllFromLegacy(data);
        }

        // Runs after either branch, so every recurso with an Id ends up with a grid row, including
        // recursos that had normalized data but no row.
        AddMissingLegacyRows(data);

        FillZeroPricesFromCatalog(data);
        EnsurePartidaApuLinks(data);
    }

    /// <summary>
    /// Builds case-insensitive lookups where the first grid row per Id and the first valorización
    /// per RecursoId win, and all zona rows are grouped by RecursoId. Recursos are visited by
    /// Orden, then by Codigo, so new rows are appended in that order. Recursos that already have a
    /// row are left untouched here. The missing Proyecto case composes with a UF value of 0.
    /// </summary>
    private static void AddMissingLegacyRows(ProjectFileData data)
    {
        var legacyById = new Dictionary<string, CubicacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in data.Cubicacion)
        {
            if (string.IsNullOrWhiteSpace(row.Id) || legacyById.ContainsKey(row.Id))
            {
                continue;
            }

            legacyById[row.Id] = row;
        }

        var valorizacionByRecurso = new Dictionary<string, CubicacionValorizacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in data.CubicacionValorizaciones)
        {
            if (string.IsNullOrWhiteSpace(value.RecursoId) || valorizacionByRecurso.ContainsKey(value.RecursoId))
            {
                continue;
            }

            valorizacionByRecurso[value.RecursoId] = value;
        }

        var zonasByRecurso = new Dictionary<string, List<CubicacionZonaCantidadRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var qty in data.CubicacionZonaCantidades)
        {
            if (string.IsNullOrWhiteSpace(qty.RecursoId))
            {
                continue;
            }

            if (!zonasByRecurso.TryGetValue(qty.RecursoId, out var list))
            {
                zonasByRecurso[qty.RecursoId] = list = [];
            }

            list.Add(qty);
        }

        foreach (var recurso in data.CubicacionRecursos
                     .OrderBy(r => r.Orden)
                     .ThenBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(recurso.Id) || legacyById.ContainsKey(recurso.Id))
            {
                continue;
            }

            var row = new CubicacionRow { Id = recurso.Id };
            data.Cubicacion.Add(row);
            // Recording the new row keeps a later recurso with the same Id, compared without case,
            // from adding a second row.
            legacyById[recurso.Id] = row;

            valorizacionByRecurso.TryGetValue(recurso.Id, out var valorizacion);
            zonasByRecurso.TryGetValue(recurso.Id, out var zonas);
            ComposeLegacyRow(recurso, row, valorizacion, zonas, data.Proyecto?.ValorUfClp ?? 0m);
        }
    }

    /// <summary>
    /// Nothing is done without a catalog or a Proyecto, because the UF conversion and
    /// MaterialMoResolver need Proyecto. Only rows whose two CLP prices are both exactly zero and
    /// that have a code are candidates.
    /// </summary>
    private static void FillZeroPricesFromCatalog(ProjectFileData data)
    {
        if (data.Materiales is null || data.Materiales.Count == 0 || data.Proyecto is null)
        {
            return;
        }

        foreach (var row in data.Cubicacion)
        {
            if (row.MatClp != 0 || row.MoClp != 0 || string.IsNullOrWhiteSpace(row.Codigo))
            {
                continue;
            }

            // The first catalog entry whose Codigo matches, ignoring case, is used. An entry with
            // neither price positive is skipped, so a zero catalog price never overwrites
            // anything.
            var material = data.Materiales.FirstOrDefault(m =>
                string.Equals(m.Codigo, row.Codigo, StringComparison.OrdinalIgnoreCase));
            if (material is null || (material.MatClp <= 0 && material.MoClp <= 0))
            {
                continue;
            }

            row.MatClp = material.MatClp;
            row.MoClp = MaterialMoResolver.MoClpEfectiva(material, data.Proyecto);
            // The UF fields are recomputed from the new CLP prices before they are copied, so the
            // valorización receives the row's fresh UF as its fallback.
            row.RecalcularUf(data.Proyecto.ValorUfClp);

            // Mirrors the catalog price into the valorización with the same Id so that the next
            // sync from the normalized side does not bring the zeros back.
            var valorizacion = data.CubicacionValorizaciones.FirstOrDefault(v =>
                string.Equals(v.RecursoId, row.Id, StringComparison.OrdinalIgnoreCase));
            if (valorizacion is not null)
            {
                WriteValorizacionPrices(
                    valorizacion,
                    row.MatClp,
                    row.MoClp,
                    data.Proyecto.ValorUfClp,
                    row.MatUf,
                    row.MoUf);
            }
        }
    }

    /// <summary>
    /// Matches the grid row to a recurso by Id, ignoring case. If there is none, a recurso is
    /// created with Orden equal to the current recurso count, which places it last, together with a
    /// new valorización and zona rows. An existing recurso gets its identity, its valorización and
    /// all of its zona rows replaced from the grid row.
    /// </summary>
    public void SyncNormalizedFromLegacyRow(ProjectFileData data, CubicacionRow row)
    {
        if (data is null || row is null)
        {
            return;
        }

        EnsureLists(data);
        var recurso = data.CubicacionRecursos.FirstOrDefault(r =>
            string.Equals(r.Id, row.Id, StringComparison.OrdinalIgnoreCase));
        if (recurso is null)
        {
            // CreateRecursoFromLegacy assigns a new Id to the grid row when its Id is blank, so
            // the row and its recurso share an Id from then on.
            recurso = CreateRecursoFromLegacy(row, data.CubicacionRecursos.Count);
            data.CubicacionRecursos.Add(recurso);
            data.CubicacionValorizaciones.Add(CreateValorizacionFromLegacy(row, recurso.Id, data.Proyecto.ValorUfClp));
            data.CubicacionZonaCantidades.AddRange(CreateZonasFromLegacy(row, data.Zonas, recurso.Id));
            return;
        }

        UpdateRecursoFromLegacy(recurso, row);
        UpdateValorizacionFromLegacy(data, row, recurso.Id, data.Proyecto.ValorUfClp);
        ReplaceZonasFromLegacy(data, row, data.Zonas, recurso.Id);
    }

    /// <summary>
    /// Composes a grid row for every recurso with an Id, ordered by Orden then Codigo, from its
    /// first valorización and all of its zonas. Existing rows are edited in place after a backup is
    /// taken, while new rows are held back. After beforeCommit runs, the five list counts are
    /// compared with those taken at the start. If they differ, edited rows are restored and new
    /// rows are dropped, and the method returns false. Otherwise the new rows are appended and it
    /// returns true.
    /// </summary>
    public bool SyncLegacyFromNormalized(ProjectFileData data, Action? beforeCommit = null)
    {
        if (data is null)
        {
            return true;
        }

        EnsureLists(data);
        var stamp = TakeSyncStamp(data);
        // The lists are copied into arrays so that composing, or beforeCommit changing the live
        // lists, cannot change what this pass iterates over.
        var preExisting = data.Cubicacion.ToArray();
        var preValorizaciones = data.CubicacionValorizaciones.ToArray();
        var preZonas = data.CubicacionZonaCantidades.ToArray();
        var recursos = data.CubicacionRecursos.ToArray();
        var materiales = (data.Materiales ?? []).ToArray();
        var legacyById = new Dictionary<string, CubicacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var pre in preExisting)
        {
            if (!string.IsNullOrWhiteSpace(pre.Id) && !legacyById.ContainsKey(pre.Id))
            {
                legacyById[pre.Id] = pre;
            }
        }
        var valorizacionByRecurso = new Dictionary<string, CubicacionValorizacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var valorizacion in preValorizaciones)
        {
            if (!string.IsNullOrWhiteSpace(valorizacion.RecursoId)
                && !valorizacionByRecurso.ContainsKey(valorizacion.RecursoId))
            {
                valorizacionByRecurso[valorizacion.RecursoId] = valorizacion;
            }
        }
        var zonasByRecurso = new Dictionary<string, List<CubicacionZonaCantidadRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var qty in preZonas)
        {
            if (string.IsNullOrWhiteSpace(qty.RecursoId))
            {
                continue;
            }

            if (!zonasByRecurso.TryGetValue(qty.RecursoId, out var bucket))
            {
                zonasByRecurso[qty.RecursoId] = bucket = [];
            }

            bucket.Add(qty);
        }

        var mutated = new List<(CubicacionRow Row, RowComposeBackup Backup)>();
        var fresh = new List<CubicacionRow>();
        var valorUfClp = data.Proyecto?.ValorUfClp ?? 0m;
        foreach (var recurso in recursos
                     .OrderBy(r => r.Orden)
                     .ThenBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(recurso.Id))
            {
                continue;
            }

            if (!legacyById.TryGetValue(recurso.Id, out var row))
            {
                row = new CubicacionRow { Id = recurso.Id };
                fresh.Add(row);
                legacyById[recurso.Id] = row;
            }
            else
            {
                // Only rows that already existed need a backup. New rows are not yet in
                // Cubicacion, so dropping them is enough to undo them.
                mutated.Add((row, RowComposeBackup.Capture(row)));
            }

            valorizacionByRecurso.TryGetValue(recurso.Id, out var valorizacion);
            zonasByRecurso.TryGetValue(recurso.Id, out var zonas);
            ComposeLegacyRow(recurso, row, valorizacion, zonas, valorUfClp);

            // When the composed prices are both zero, the first catalog material with the same
            // code and a positive price fills the grid row. Here only the row gets that price; the
            // valorización is left as it was.
            if (row.MatClp == 0m && row.MoClp == 0m && !string.IsNullOrWhiteSpace(recurso.Codigo))
            {
                var gridMaterial = materiales.FirstOrDefault(m =>
                    string.Equals(m.Codigo, recurso.Codigo, StringComparison.OrdinalIgnoreCase));
                if (gridMaterial is not null && (gridMaterial.MatClp > 0 || gridMaterial.MoClp > 0))
                {
                    row.MatClp = gridMaterial.MatClp;
                    row.MoClp = MaterialMoResolver.MoClpEfectiva(gridMaterial, data.Proyecto);
                    row.RecalcularUf(valorUfClp);
                }
            }
        }

        // The callback runs after composing and before the stamp check, so any change it makes to
        // a list count makes this sync roll back.
        beforeCommit?.Invoke();
        if (!stamp.Matches(data))
        {
            foreach (var (row, backup) in mutated)
            {
                backup.Restore(row);
            }

            return false;
        }

        foreach (var row in fresh)
        {
            data.Cubicacion.Add(row);
        }
        return true;
    }

    /// <summary>
    /// The stamp records only the counts of the five lists. A null list counts as 0.
    /// </summary>
    private static SyncStamp TakeSyncStamp(ProjectFileData data) => SyncStamp.Take(data);

    private readonly record struct SyncStamp(int Legacy, int Recursos, int Zonas, int Valorizaciones, int Materiales)
    {
        public static SyncStamp Take(ProjectFileData data) => new(
            data.Cubicacion?.Count ?? 0,
            data.CubicacionRecursos?.Count ?? 0,
            data.CubicacionZonaCantidades?.Count ?? 0,
            data.CubicacionValorizaciones?.Count ?? 0,
            data.Materiales?.Count ?? 0);

        /// <summary>
        /// Record struct equality compares all five counts. For example, one valorización added
        /// during the sync gives Valorizaciones 3 against 4, and the check fails.
        /// </summary>
        public bool Matches(ProjectFileData data) => this == Take(data);
    }

    // Snapshot of a legacy row's compose-owned fields so the commit-time revert is a faithful
    // rollback if the sync stamp shows the document changed meanwhile.
    private readonly record struct RowComposeBackup(
        string ItemId, string Tipo, string Codigo, string Descripcion, string Unidad, string Area,
        decimal MatClp, decimal MoClp, decimal MatUf, decimal MoUf,
        decimal MermaPctOverride, decimal HerramientasPctOverride, decimal RedondeoMultiplo,
        string RedondeoModo, string TotalExpression, string[] QtyExpressions, decimal Cantidad)
    {
        /// <summary>
        /// QtyExpressions is kept by reference. This is enough because ComposeLegacyRow assigns a
        /// new array to the row and does not write into the old one.
        /// </summary>
        public static RowComposeBackup Capture(CubicacionRow row) => new(
            row.ItemId, row.Tipo, row.Codigo, row.Descripcion, row.Unidad, row.Area,
            row.MatClp, row.MoClp, row.MatUf, row.MoUf,
            row.MermaPctOverride, row.HerramientasPctOverride, row.RedondeoMultiplo,
            row.RedondeoModo, row.TotalExpression, row.QtyExpressions, row.Cantidad);

        /// <summary>
        /// Null strings are restored as empty strings, so a restored row can differ from its
        /// captured state in that way.
        /// </summary>
        public void Restore(CubicacionRow row)
        {
            row.ItemId = ItemId ?? "";
            row.Tipo = Tipo ?? "";
            row.Codigo = Codigo ?? "";
            row.Descripcion = Descripcion ?? "";
            row.Unidad = Unidad ?? "";
            row.Area = Area ?? "";
            row.MatClp = MatClp;
            row.MoClp = MoClp;
            row.MatUf = MatUf;
            row.MoUf = MoUf;
            row.MermaPctOverride = MermaPctOverride;
            row.HerramientasPctOverride = HerramientasPctOverride;
            row.RedondeoMultiplo = RedondeoMultiplo;
            row.RedondeoModo = RedondeoModo ?? "";
            row.TotalExpression = TotalExpression ?? "";
            row.QtyExpressions = QtyExpressions;
            row.Cantidad = Cantidad;
        }
    }

    /// <summary>
    /// Prices are rounded to whole CLP with midpoint away from zero, so 1234.5 becomes 1235. When
    /// the project has frozen prices, the material's stored PrecioCongelado is used, or a new
    /// snapshot is taken at the project's freeze date. The grid row is updated first, then pushed
    /// to the normalized side. Finally the valorización is given the rounded prices together with
    /// their source, date and snapshot.
    /// </summary>
    public void ApplyMaterial(ProjectFileData data, CubicacionRow row, MaterialRow material)
    {
        if (data is null || row is null || material is null)
        {
            return;
        }

        var matClp = Math.Round(material.MatClp, 0, MidpointRounding.AwayFromZero);
        var moClp = Math.Round(MaterialMoResolver.MoClpEfectiva(material, data.Proyecto), 0, MidpointRounding.AwayFromZero);
        PrecioCongeladoRow? snapshot = null;
        var fuentePrecio = "Lista de precios";
        var fechaPrecio = DateTime.Today;
        if (data.Proyecto.PreciosCongelados)
        {
            snapshot = material.PrecioCongelado ?? new ProjectPriceFreezeService().SnapshotMaterial(
                material,
                data.Proyecto,
                data.Proyecto.FechaCongelamientoPrecios);
            matClp = Math.Round(snapshot.ResolveMatClp(), 0, MidpointRounding.AwayFromZero);
            moClp = Math.Round(snapshot.ResolveMoClp(), 0, MidpointRounding.AwayFromZero);
            fuentePrecio = "Precio congelado";
            fechaPrecio = snapshot.FechaPrecio;
        }

        row.Codigo = CodeHelper.Normalize(material.Codigo);
        row.Descripcion = material.Descripcion;
        row.Unidad = material.Unidad;
        row.MatClp = matClp;
        row.MoClp = moClp;
        row.RecalcularUf(data.Proyecto.ValorUfClp);
        // A category of "Equipo", ignoring case, gives type EQ. Any other category gives MAT.
        row.Tipo = string.Equals(material.Categoria, "Equipo", StringComparison.OrdinalIgnoreCase) ? "EQ" : "MAT";
        // A blank category leaves the row's existing Area in place instead of clearing it.
        if (!string.IsNullOrWhiteSpace(material.Categoria))
        {
            row.Area = material.Categoria;
        }

        SyncNormalizedFromLegacyRow(data, row);
        var valorizacion = data.CubicacionValorizaciones.FirstOrDefault(v =>
            string.Equals(v.RecursoId, row.Id, StringComparison.OrdinalIgnoreCase));
        if (valorizacion is not null)
        {
            // Passing 0 for the UF fallback means that when both rounded prices are zero, the
            // valorización's UF prices become zero as well.
            WriteValorizacionPrices(valorizacion, matClp, moClp, data.Proyecto.ValorUfClp, 0m, 0m);
            valorizacion.FuentePrecio = fuentePrecio;
            valorizacion.FechaPrecio = fechaPrecio;
            valorizacion.PrecioSnapshot = snapshot;
        }
    }

    /// <summary>
    /// Chooses a price source in three tiers. Any positive CLP price is used as is, and UF is
    /// derived from it. Otherwise the stored UF prices are converted to CLP through
    /// PriceConversion.LegacyUfFieldToClp. If that also gives nothing positive, the CLP prices are
    /// zeroed and the UF prices are copied unchanged.
    /// </summary>
    private static void ApplyValorizacionPricesToRow(
        CubicacionRow row,
        CubicacionValorizacionRow valorizacion,
        decimal valorUfClp)
    {
        var hasClp = valorizacion.MatClp > 0m || valorizacion.MoClp > 0m;
        if (hasClp)
        {
            row.MatClp = valorizacion.MatClp;
            row.MoClp = valorizacion.MoClp;
            row.RecalcularUf(valorUfClp);
            return;
        }

        var matClp = PriceConversion.LegacyUfFieldToClp(valorizacion.MatUf, valorUfClp, isMo: false);
        var moClp = PriceConversion.LegacyUfFieldToClp(valorizacion.MoUf, valorUfClp, isMo: true);
        if (matClp > 0m || moClp > 0m)
        {
            row.MatClp = matClp;
            row.MoClp = moClp;
            row.RecalcularUf(valorUfClp);
            return;
        }

        row.MatClp = 0m;
        row.MoClp = 0m;
        row.MatUf = valorizacion.MatUf;
        row.MoUf = valorizacion.MoUf;
    }

    /// <summary>
    /// Turns measurement lines for one partida into zona quantities for its recursos and then
    /// rebuilds the grid from them. A null document or blank itemId returns true and does nothing.
    /// If the grid rebuild is rejected by its stamp check, the zona list is restored from a copy
    /// made at entry, and the method returns false.
    /// </summary>
    public bool ApplyMedicionesToPartida(ProjectFileData data, string itemId, IEnumerable<MeasurementLineRow> lines)
    {
        if (data is null || string.IsNullOrWhiteSpace(itemId))
        {
            return true;
        }

        EnsureLists(data);
        var zonasBefore = data.CubicacionZonaCantidades.ToList();
        var incoming = (lines ?? [])
            .Where(m => string.Equals(m.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var recursos = data.CubicacionRecursos.Where(r =>
                string.Equals(r.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // If the partida has no recursos yet, its grid rows with content are decomposed first, so
        // that the measurements have recursos to attach to.
        if (recursos.Count == 0)
        {
            foreach (var legacyRow in data.Cubicacion.Where(c =>
                         string.Equals(c.ItemId, itemId, StringComparison.OrdinalIgnoreCase)
                         && HasLegacyContent(c)))
            {
                SyncNormalizedFromLegacyRow(data, legacyRow);
            }

            recursos = data.CubicacionRecursos.Where(r =>
                    string.Equals(r.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Lines without a RecursoId are added to a recurso only when the partida has exactly one
        // recurso. With two or more recursos they are ignored.
        var orphanLines = incoming.Where(m => string.IsNullOrWhiteSpace(m.RecursoId)).ToList();
        foreach (var recurso in recursos)
        {
            var forRecurso = incoming.Where(m =>
                    string.Equals(m.RecursoId, recurso.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (orphanLines.Count > 0 && recursos.Count == 1)
            {
                forRecurso.AddRange(orphanLines);
            }

            // Sums ComputeParcial for each zone offset, and negative offsets are dropped. For
            // example, parcials of 2 and 3 at offset 0 and of 0 at offset 1 give {0: 5, 1: 0}.
            var totalsByZona = forRecurso
                .Where(m => m.ZonaOffset >= 0)
                .GroupBy(m => m.ZonaOffset)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(l => MeasurementLineService.ComputeParcial(l)));
            // A recurso with no matching lines keeps its existing zona rows rather than being
            // cleared.
            if (totalsByZona.Count == 0)
            {
                continue;
            }

            ReplaceZonasFromTotals(data, recurso, totalsByZona);
        }

        if (SyncLegacyFromNormalized(data))
        {
            return true;
        }

        data.CubicacionZonaCantidades.Clear();
        data.CubicacionZonaCantidades.AddRange(zonasBefore);
        return false;
    }

    /// <summary>
    /// Ensures each APU with an ItemId has a "Principal" link for that item. An existing link
    /// pointing to another APU is moved only when that APU no longer exists. For example, two APUs
    /// on the same item: the first creates the link, and the second finds it pointing to an APU
    /// that still exists and leaves it alone.
    /// </summary>
    public void EnsurePartidaApuLinks(ProjectFileData data)
    {
        if (data is null)
        {
            return;
        }

        EnsureLists(data);
        foreach (var apu in data.Apus.Where(a => !string.IsNullOrWhiteSpace(a.ItemId)))
        {
            var link = data.PartidaApuVinculos.FirstOrDefault(v =>
                string.Equals(v.ItemId, apu.ItemId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(v.Modo, "Principal", StringComparison.OrdinalIgnoreCase));
            if (link is null)
            {
                data.PartidaApuVinculos.Add(new PartidaApuVinculoRow
                {
                    ItemId = apu.ItemId,
                    ApuId = apu.Id,
                    Modo = "Principal",
                    ActualizadoEn = AppClock.Now,
                });
                continue;
            }

            if (string.Equals(link.ApuId, apu.Id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var apuExists = data.Apus.Any(a => string.Equals(a.Id, link.ApuId, StringComparison.OrdinalIgnoreCase));
            if (!apuExists)
            {
                link.ApuId = apu.Id;
                link.ActualizadoEn = AppClock.Now;
            }
        }
    }

    /// <summary>
    /// Keeps the first row for each Id, ignoring case. Null and empty Ids both count as "", so only
    /// the first row without an Id survives.
    /// </summary>
    private static void RemoveDuplicateLegacyRows(ProjectFileData data)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        data.Cubicacion.RemoveAll(row => !seen.Add(row.Id ?? ""));
    }

    /// <summary>
    /// Each of the listed collections is created empty if null, and existing collections are left
    /// as they are.
    /// </summary>
    private static void EnsureLists(ProjectFileData data)
    {
        data.CubicacionRecursos ??= [];
        data.CubicacionZonaCantidades ??= [];
        data.CubicacionValorizaciones ??= [];
        data.PartidaApuVinculos ??= [];
        data.Cubicacion ??= [];
        data.Zonas ??= [];
    }

    /// <summary>
    /// For each grid row whose Id matches a recurso, the identity, the prices and the quantities
    /// are checked separately. Each one is written to the normalized side only when it differs. An
    /// aspect that already matches keeps its normalized values, such as zona Ids and valorización
    /// price source.
    /// </summary>
    private void PushDivergentLegacyRows(ProjectFileData data)
    {
        var recursoById = new Dictionary<string, CubicacionRecursoRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var recurso in data.CubicacionRecursos)
        {
            if (string.IsNullOrWhiteSpace(recurso.Id) || recursoById.ContainsKey(recurso.Id))
            {
                continue;
            }

            recursoById[recurso.Id] = recurso;
        }

        var zonasByRecurso = new Dictionary<string, List<CubicacionZonaCantidadRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var qty in data.CubicacionZonaCantidades)
        {
            if (string.IsNullOrWhiteSpace(qty.RecursoId))
            {
                continue;
            }

            if (!zonasByRecurso.TryGetValue(qty.RecursoId, out var list))
            {
                zonasByRecurso[qty.RecursoId] = list = [];
            }

            list.Add(qty);
        }

        var valorizacionByRecurso = new Dictionary<string, CubicacionValorizacionRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in data.CubicacionValorizaciones)
        {
            if (string.IsNullOrWhiteSpace(v.RecursoId) || valorizacionByRecurso.ContainsKey(v.RecursoId))
            {
                continue;
            }

            valorizacionByRecurso[v.RecursoId] = v;
        }

        foreach (var row in data.Cubicacion)
        {
            if (string.IsNullOrWhiteSpace(row.Id)
                || !recursoById.TryGetValue(row.Id, out var recurso))
            {
                continue;
            }

            // Only promote identity when the grid changed it.
            if (GridIdentityDiffers(recurso, row))
            {
                UpdateRecursoFromLegacy(recurso, row);
            }

            valorizacionByRecurso.TryGetValue(row.Id, out var valorizacion);
            if (GridPriceDiffers(row, valorizacion))
            {
                UpdateValorizacionFromLegacy(data, row, recurso.Id, data.Proyecto?.ValorUfClp ?? 0m);
            }

            zonasByRecurso.TryGetValue(row.Id, out var zonas);
            if (GridQuantityDiffers(row, zonas))
            {
                ReplaceZonasFromLegacy(data, row, data.Zonas, recurso.Id);
            }
        }
    }

    /// <summary>True only when the legacy grid row's identity differs from the recurso.</summary>
    private static bool GridIdentityDiffers(CubicacionRecursoRow recurso, CubicacionRow row)
    {
        // Descripcion is compared with case, while code, unit and ItemId ignore case. Null and
        // empty are treated as equal.
        if (!string.Equals(recurso.Codigo ?? "", row.Codigo ?? "", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(recurso.Descripcion ?? "", row.Descripcion ?? "", StringComparison.Ordinal)
            || !string.Equals(recurso.Unidad ?? "", row.Unidad ?? "", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(recurso.ItemId ?? "", row.ItemId ?? "", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// With no valorización, any nonzero price on the row counts as a difference. Otherwise the
    /// row's fallback CLP prices are compared with the valorización's. UF prices are compared only
    /// when both CLP values are zero, since non-zero CLP drives UF in WriteValorizacionPrices.
    /// </summary>
    private static bool GridPriceDiffers(CubicacionRow row, CubicacionValorizacionRow? valorizacion)
    {
        if (valorizacion is null)
        {
            return row.MatClp != 0m || row.MoClp != 0m || row.MatUf != 0m || row.MoUf != 0m;
        }

        ResolveClpFromLegacyRow(row, out var matClp, out var moClp);
        if (matClp != valorizacion.MatClp || moClp != valorizacion.MoClp)
        {
            return true;
        }

        return matClp == 0m && moClp == 0m
            && (row.MatUf != valorizacion.MatUf || row.MoUf != valorizacion.MoUf);
    }

    /// <summary>
    /// Walks every slot up to the longer of the expression array and the highest zona offset. It
    /// compares the trimmed expression with the zona's text, where an empty Expresion becomes its
    /// Cantidad and a zero Cantidad becomes "". For example, expressions ["2", "", "3"] against
    /// zonas at offsets 0 ("2") and 2 ("3") match.
    /// </summary>
    private static bool GridQuantityDiffers(CubicacionRow row, List<CubicacionZonaCantidadRow>? zonas)
    {
        zonas ??= [];
        var expressions = row.QtyExpressions ?? [];
        var maxOffset = -1;
        foreach (var qty in zonas)
        {
            if (qty.ZonaOffset > maxOffset)
            {
                maxOffset = qty.ZonaOffset;
            }
        }

        var slots = Math.Max(expressions.Length, maxOffset + 1);
        var anyExpression = false;
        for (var i = 0; i < slots; i++)
        {
            var expr = i < expressions.Length ? (expressions[i] ?? "").Trim() : "";
            CubicacionZonaCantidadRow? zona = null;
            foreach (var qty in zonas)
            {
                if (qty.ZonaOffset == i)
                {
                    zona = qty;
                    break;
                }
            }

            var zonaText = zona is null
                ? ""
                : string.IsNullOrWhiteSpace(zona.Expresion)
                    ? zona.Cantidad == 0m ? "" : zona.Cantidad.ToString("G", CultureInfo.InvariantCulture)
                    : zona.Expresion.Trim();
            if (!string.IsNullOrWhiteSpace(expr))
            {
                anyExpression = true;
            }

            if (!string.Equals(expr, zonaText, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // When the row has any expression, matching slots are taken as proof that the quantities
        // agree.
        if (anyExpression)
        {
            return false;
        }

        // With no expressions and no zonas, a row with Cantidad 4 gives a total of 0 and is
        // reported as differing. With more than one zona, the totals are not compared.
        decimal zonasTotal = 0m;
        foreach (var z in zonas)
        {
            zonasTotal += z.Cantidad;
        }

        if (zonas.Count > 1)
        {
            return false;
        }

        return row.Cantidad != zonasTotal;
    }

    /// <summary>
    /// Only grid rows with content whose Id has no recurso are decomposed. Each Id is recorded
    /// after it is decomposed, so a later row with the same Id is not decomposed again.
    /// </summary>
    private void DecomposeOrphanLegacyRows(ProjectFileData data)
    {
        var existingRecursoIds = new HashSet<string>(
            data.CubicacionRecursos.Select(r => r.Id),
            StringComparer.OrdinalIgnoreCase);
        var legacyWithContent = data.Cubicacion.Where(HasLegacyContent).ToList();
        foreach (var row in legacyWithContent)
        {
            if (existingRecursoIds.Contains(row.Id))
            {
                continue;
            }

            SyncNormalizedFromLegacyRow(data, row);
            existingRecursoIds.Add(row.Id);
        }
    }

    /// <summary>
    /// Clears all three normalized lists and rebuilds them from every grid row with content,
    /// numbering Orden from 0 in grid order. Every recurso takes its grid row's Id, possibly newly
    /// generated.
    /// </summary>
    private void DecomposeAllFromLegacy(ProjectFileData data)
    {
        data.CubicacionRecursos.Clear();
        data.CubicacionZonaCantidades.Clear();
        data.CubicacionValorizaciones.Clear();

        var orden = 0;
        foreach (var row in data.Cubicacion.Where(HasLegacyContent))
        {
            var recurso = CreateRecursoFromLegacy(row, orden++);
            data.CubicacionRecursos.Add(recurso);
            data.CubicacionValorizaciones.Add(CreateValorizacionFromLegacy(row, recurso.Id, data.Proyecto.ValorUfClp));
            data.CubicacionZonaCantidades.AddRange(CreateZonasFromLegacy(row, data.Zonas, recurso.Id));
        }

        // Backfill legacy line ids onto canonical ids for any lines that never had one.
        foreach (var line in data.Mediciones)
        {
            // Since a recurso's Id equals its grid row's Id, a line's CubicacionRowId can serve
            // directly as its RecursoId.
            if (string.IsNullOrWhiteSpace(line.RecursoId) && !string.IsNullOrWhiteSpace(line.CubicacionRowId))
            {
                line.RecursoId = line.CubicacionRowId;
            }
        }
    }

    /// <summary>
    /// Blank Tipo defaults to MAT and blank Area defaults to General. Null strings become empty
    /// strings.
    /// </summary>
    private static CubicacionRecursoRow CreateRecursoFromLegacy(CubicacionRow row, int orden)
    {
        return new CubicacionRecursoRow
        {
            Id = string.IsNullOrWhiteSpace(row.Id) ? (row.Id = Guid.NewGuid().ToString("N")) : row.Id,
            ItemId = row.ItemId ?? "",
            Tipo = string.IsNullOrWhiteSpace(row.Tipo) ? "MAT" : row.Tipo,
            Codigo = row.Codigo ?? "",
            Descripcion = row.Descripcion ?? "",
            Unidad = row.Unidad ?? "",
            Area = string.IsNullOrWhiteSpace(row.Area) ? "General" : row.Area,
            Orden = orden,
        };
    }

    private static void UpdateRecursoFromLegacy(CubicacionRecursoRow recurso, CubicacionRow row)
    {
        recurso.ItemId = row.ItemId ?? "";
        recurso.Tipo = string.IsNullOrWhiteSpace(row.Tipo) ? "MAT" : row.Tipo;
        recurso.Codigo = row.Codigo ?? "";
        recurso.Descripcion = row.Descripcion ?? "";
        recurso.Unidad = row.Unidad ?? "";
        recurso.Area = string.IsNullOrWhiteSpace(row.Area) ? "General" : row.Area;
    }

    /// <summary>
    /// Prices come from the row's fallback CLP values, and the row's UF prices are kept only when
    /// both CLP values are zero. A blank RedondeoModo becomes "Ninguno".
    /// </summary>
    private static CubicacionValorizacionRow CreateValorizacionFromLegacy(
        CubicacionRow row,
        string recursoId,
        decimal valorUfClp)
    {
        ResolveClpFromLegacyRow(row, out var matClp, out var moClp);
        var valorizacion = new CubicacionValorizacionRow
        {
            Id = Guid.NewGuid().ToString("N"),
            RecursoId = recursoId,
            ItemId = row.ItemId ?? "",
            MermaPctOverride = row.MermaPctOverride,
            HerramientasPctOverride = row.HerramientasPctOverride,
            RedondeoMultiplo = row.RedondeoMultiplo,
            RedondeoModo = string.IsNullOrWhiteSpace(row.RedondeoModo) ? "Ninguno" : row.RedondeoModo,
            TotalExpression = row.TotalExpression ?? "",
        };
        WriteValorizacionPrices(valorizacion, matClp, moClp, valorUfClp, row.MatUf, row.MoUf);
        return valorizacion;
    }

    /// <summary>
    /// Updates the first valorización for the recurso, or adds one if there is none.
    /// </summary>
    private static void UpdateValorizacionFromLegacy(
        ProjectFileData data,
        CubicacionRow row,
        string recursoId,
        decimal valorUfClp)
    {
        var valorizacion = data.CubicacionValorizaciones.FirstOrDefault(v =>
            string.Equals(v.RecursoId, recursoId, StringComparison.OrdinalIgnoreCase));
        if (valorizacion is null)
        {
            data.CubicacionValorizaciones.Add(CreateValorizacionFromLegacy(row, recursoId, valorUfClp));
            return;
        }

        ResolveClpFromLegacyRow(row, out var matClp, out var moClp);
        valorizacion.ItemId = row.ItemId ?? "";
        WriteValorizacionPrices(valorizacion, matClp, moClp, valorUfClp, row.MatUf, row.MoUf);
        valorizacion.MermaPctOverride = row.MermaPctOverride;
        valorizacion.HerramientasPctOverride = row.HerramientasPctOverride;
        valorizacion.RedondeoMultiplo = row.RedondeoMultiplo;
        valorizacion.RedondeoModo = string.IsNullOrWhiteSpace(row.RedondeoModo) ? "Ninguno" : row.RedondeoModo;
        valorizacion.TotalExpression = row.TotalExpression ?? "";
    }

    /// <summary>
    /// If either CLP price is positive, both UF prices are derived from CLP through
    /// PriceConversion.ClpToUf, even when one of the CLP prices is zero. Otherwise the caller's
    /// legacy UF values are stored.
    /// </summary>
    private static void WriteValorizacionPrices(
        CubicacionValorizacionRow valorizacion,
        decimal matClp,
        decimal moClp,
        decimal valorUfClp,
        decimal legacyMatUf = 0m,
        decimal legacyMoUf = 0m)
    {
        valorizacion.MatClp = matClp;
        valorizacion.MoClp = moClp;
        if (matClp > 0m || moClp > 0m)
        {
            valorizacion.MatUf = PriceConversion.ClpToUf(matClp, valorUfClp);
            valorizacion.MoUf = PriceConversion.ClpToUf(moClp, valorUfClp);
            return;
        }

        valorizacion.MatUf = legacyMatUf;
        valorizacion.MoUf = legacyMoUf;
    }

    private static void ResolveClpFromLegacyRow(CubicacionRow row, out decimal matClp, out decimal moClp)
    {
        matClp = row.MatClpConFallback;
        moClp = row.MoClpConFallback;
    }

    /// <summary>
    /// Creates one zona row for each non-blank expression within the first 400 offsets, with its
    /// quantity evaluated and its zone Id resolved by offset. If none result and the row has a
    /// nonzero Cantidad, a single zona is created at offset 0. For example, Cantidad 12.5 gives
    /// Expresion "12.5".
    /// </summary>
    private static IEnumerable<CubicacionZonaCantidadRow> CreateZonasFromLegacy(
        CubicacionRow row,
        IReadOnlyList<ZonaProyecto> zonas,
        string recursoId)
    {
        var expressions = row.QtyExpressions ?? [];
        var result = new List<CubicacionZonaCantidadRow>();
        for (var offset = 0; offset < expressions.Length && offset < MaxCubicacionSectors; offset++)
        {
            var expr = expressions[offset] ?? "";
            if (string.IsNullOrWhiteSpace(expr))
            {
                continue;
            }

            var qty = ResolveExpressionQty(expr);
            result.Add(new CubicacionZonaCantidadRow
            {
                RecursoId = recursoId,
                ItemId = row.ItemId ?? "",
                ZonaId = ResolveZonaId(zonas, offset),
                ZonaOffset = offset,
                Cantidad = qty,
                Expresion = expr,
            });
        }

        if (result.Count == 0 && row.Cantidad != 0m)
        {
            result.Add(new CubicacionZonaCantidadRow
            {
                RecursoId = recursoId,
                ItemId = row.ItemId ?? "",
                ZonaOffset = 0,
                ZonaId = ResolveZonaId(zonas, 0),
                Cantidad = row.Cantidad,
                Expresion = row.Cantidad.ToString("G", CultureInfo.InvariantCulture),
            });
        }

        return result;
    }

    /// <summary>
    /// Every zona row of the recurso is removed before the new rows are added, so offsets missing
    /// from the grid disappear.
    /// </summary>
    private static void ReplaceZonasFromLegacy(
        ProjectFileData data,
        CubicacionRow row,
        IReadOnlyList<ZonaProyecto> zonas,
        string recursoId)
    {
        data.CubicacionZonaCantidades.RemoveAll(z => string.Equals(z.RecursoId, recursoId, StringComparison.OrdinalIgnoreCase));
        data.CubicacionZonaCantidades.AddRange(CreateZonasFromLegacy(row, zonas, recursoId));
    }

    /// <summary>
    /// Zero totals produce no zona row, so a zone measured to 0 ends up with no quantity at all.
    /// </summary>
    private static void ReplaceZonasFromTotals(
        ProjectFileData data,
        CubicacionRecursoRow recurso,
        IReadOnlyDictionary<int, decimal> totalsByZona)
    {
        data.CubicacionZonaCantidades.RemoveAll(z => string.Equals(z.RecursoId, recurso.Id, StringComparison.OrdinalIgnoreCase));
        foreach (var kvp in totalsByZona.OrderBy(x => x.Key))
        {
            var offset = kvp.Key;
            var total = kvp.Value;
            if (total == 0m)
            {
                continue;
            }

            data.CubicacionZonaCantidades.Add(new CubicacionZonaCantidadRow
            {
                RecursoId = recurso.Id,
                ItemId = recurso.ItemId,
                ZonaOffset = offset,
                ZonaId = ResolveZonaId(data.Zonas, offset),
                Cantidad = total,
                Expresion = total.ToString("G", CultureInfo.InvariantCulture),
            });
        }
    }

    /// <summary>
    /// Copies identity from the recurso, and prices and overrides from the valorización when one
    /// exists. It then rebuilds the expression array from the zonas by offset. For example, offset
    /// 0 "2*3" with Cantidad 6 and offset 2 with an empty Expresion and Cantidad 1.5 give ["2*3",
    /// null, "1.5"] and a Cantidad of 7.5.
    /// </summary>
    private static void ComposeLegacyRow(
        CubicacionRecursoRow recurso,
        CubicacionRow row,
        CubicacionValorizacionRow? valorizacion,
        List<CubicacionZonaCantidadRow>? zonas,
        decimal valorUfClp)
    {
        row.Id = recurso.Id;
        row.ItemId = recurso.ItemId;
        row.Tipo = recurso.Tipo;
        row.Codigo = recurso.Codigo;
        row.Descripcion = recurso.Descripcion;
        row.Unidad = recurso.Unidad;
        row.Area = recurso.Area;

        if (valorizacion is not null)
        {
            ApplyValorizacionPricesToRow(row, valorizacion, valorUfClp);
            row.MermaPctOverride = valorizacion.MermaPctOverride;
            row.HerramientasPctOverride = valorizacion.HerramientasPctOverride;
            row.RedondeoMultiplo = valorizacion.RedondeoMultiplo;
            row.RedondeoModo = valorizacion.RedondeoModo;
            row.TotalExpression = valorizacion.TotalExpression ?? "";
        }

        var ordered = (zonas ?? []).OrderBy(z => z.ZonaOffset).ToList();
        var maxOffset = ordered.Count == 0 ? -1 : ordered.Max(z => z.ZonaOffset);
        var expressions = new string[Math.Max(0, maxOffset + 1)];
        var total = 0m;
        foreach (var zona in ordered)
        {
            if (zona.ZonaOffset < 0 || zona.ZonaOffset >= MaxCubicacionSectors)
            {
                continue;
            }

            if (expressions.Length <= zona.ZonaOffset)
            {
                Array.Resize(ref expressions, zona.ZonaOffset + 1);
            }

            expressions[zona.ZonaOffset] = string.IsNullOrWhiteSpace(zona.Expresion)
                ? zona.Cantidad == 0m ? "" : zona.Cantidad.ToString("G", CultureInfo.InvariantCulture)
                : zona.Expresion;
            // Cantidad is the sum of the stored zona quantities and is not evaluated from the
            // expressions.
            total += zona.Cantidad;
        }

        row.QtyExpressions = expressions;
        row.Cantidad = total;
    }

    /// <summary>
    /// An offset indexes into the active zones sorted by Orden. An offset out of range, or a null
    /// zone list, gives "".
    /// </summary>
    private static string ResolveZonaId(IReadOnlyList<ZonaProyecto> zonas, int offset)
    {
        var activas = (zonas ?? [])
            .Where(z => z.Activa)
            .OrderBy(z => z.Orden)
            .ToList();
        return offset >= 0 && offset < activas.Count ? activas[offset].Id : "";
    }

    /// <summary>
    /// Uses invariant culture with NumberStyles.Any, so "1,234.5" parses as 1234.5. Text that
    /// cannot be parsed counts as 0.
    /// </summary>
    private static decimal ParseQty(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// Text that QuantityFormulaService treats as a formula is evaluated, and a failed evaluation
    /// gives 0. Any other text is parsed as a plain number.
    /// </summary>
    private static decimal ResolveExpressionQty(string expr)
    {
        if (string.IsNullOrWhiteSpace(expr))
        {
            return 0m;
        }

        if (QuantityFormulaService.IsFormulaLike(expr))
        {
            var formula = QuantityFormulaService.Evaluate(expr);
            return formula.Success ? formula.Value : 0m;
        }

        return ParseQty(expr);
    }

    /// <summary>
    /// A row counts as empty only when the code and description are blank, Cantidad, MatUf and MoUf
    /// are all zero, and every quantity expression is blank or the array is null.
    /// </summary>
    private static bool HasLegacyContent(CubicacionRow row)
    {
        if (row is null)
        {
            return false;
        }

        return !(string.IsNullOrWhiteSpace(row.Codigo)
            && string.IsNullOrWhiteSpace(row.Descripcion)
            && row.Cantidad == 0m
            && row.MatUf == 0m
            && row.MoUf == 0m
            && (row.QtyExpressions is null || row.QtyExpressions.All(string.IsNullOrWhiteSpace)));
    }
}
