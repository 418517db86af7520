/*
 * Persists a whole project (ProjectFileData) into a single SQLite database file and reads it back.
 * A full save writes every table inside one transaction. For a new file it writes straight to the
 * final path. For an existing file it builds a sibling temporary database, integrity-checks it,
 * checkpoints it and swaps it over the original. An incremental save updates the existing file in
 * place, touching only the tables named by the dirty scopes, while the metadata stamps are
 * refreshed on every call. Every entry point opens its connection through Open, which sets the
 * lock timeout, journal mode, sync level and foreign keys, and then runs the schema migration
 * before any read or write. Per-table SQL and JSON mapping are delegated to the Sqlite*Store
 * classes; the code here chooses which tables are written, in what order and in which transaction.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Stateless: each call opens and disposes its own connections, so nothing is shared between calls
/// except the SQLite connection pool, which the atomic save clears explicitly.
/// </summary>
public static class SQLiteProjectStore
{
    /// <summary>
    /// Full save of every project collection. A null or whitespace path throws ArgumentException
    /// before any file-system work. An existing file goes through the temp-file-and-replace route,
    /// so the existing database is left as it was if writing or validating the new copy fails. A
    /// new file is written straight to its final path, since there is nothing on disk to keep.
    /// </summary>
    public static void SaveSnapshot(string databasePath, ProjectFileData data)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Ruta SQLite vacia.", nameof(databasePath));

        // GetDirectoryName returns null for a root path and an empty string for a bare file name.
        // The fallback covers null, and the emptiness check below skips creation for a bare name,
        // which then resolves against the current working directory.
        var directory = Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory;
        // CreateDirectory does nothing when the folder already exists, so repeated saves to the
        // same folder are fine.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Decided before any write: the atomic path uses File.Replace, which needs the target file
        // to exist already.
        if (File.Exists(databasePath))
        {
            SaveSnapshotAtomic(databasePath, data);
            return;
        }

        // A failure here rolls back the data written by the transaction, but the file created by
        // Open stays on disk with whatever schema the migration gave it.
        SaveSnapshotDirect(databasePath, data);
    }

    /// <summary>
    /// Builds the new database in a sibling temporary file and swaps it over the existing one. The
    /// steps are ordered so that, when File.Replace runs, the temp file is complete, has passed
    /// quick_check, holds no content left in a WAL sidecar, and is not held open by a pooled
    /// handle.
    /// </summary>
    private static void SaveSnapshotAtomic(string databasePath, ProjectFileData data)
    {
        var directory = Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory;
        // Example: for a database named proyecto.db the temp file is proyecto.db.<32 hex
        // digits>.tmp in the same folder. Sharing the folder keeps source and destination on one
        // volume, which File.Replace needs. The GUID keeps concurrent or leftover temp files from
        // colliding.
        var tempPath = Path.Combine(directory, $"{Path.GetFileName(databasePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The temp file starts empty, so SaveSnapshotDirect creates the schema and fills every
            // table from scratch; no rows from the old database are carried into it.
            SaveSnapshotDirect(tempPath, data);
            // Runs before the swap: a failed quick_check throws into the catch below, which
            // discards the temp files while the original database stays in place.
            ValidateDatabaseIntegrity(tempPath);
            // In WAL mode, committed pages may still sit in the -wal sidecar. Checkpointing with
            // TRUNCATE copies them into the main temp file, so that file alone holds the full
            // snapshot before it is moved. On a network path the journal is TRUNCATE rather than
            // WAL, so there is nothing to fold.
            CheckpointAndTruncateWal(tempPath);
            // Connections closed by their using blocks can stay open inside the pool. Clearing it
            // releases those handles so the sidecars can be deleted and the file moved.
            SqliteConnection.ClearAllPools();
            // The sidecars are removed after the checkpoint, so none are left beside a temp name
            // that no longer exists once the file has been moved.
            SafeDeleteFile(tempPath + "-wal");
            SafeDeleteFile(tempPath + "-shm");

            // Moves the temp file over the database, retrying on locking errors; see
            // ReplaceFileWithRetry for the attempt count and delays.
            ReplaceFileWithRetry(tempPath, databasePath);

            // Runs the same checkpoint, pool clearing and sidecar cleanup on the destination path
            // so only the database file itself is meant to remain. The deletes are silent if
            // another process still holds a sidecar.
            CheckpointAndTruncateWal(databasePath);
            SqliteConnection.ClearAllPools();
            SafeDeleteFile(databasePath + "-wal");
            SafeDeleteFile(databasePath + "-shm");
        }
        catch (Exception ex)
        {
            // Cleanup covers the temp file and its sidecars only; the destination is not touched
            // here. If the failure came after File.Replace, the temp name no longer exists and
            // these deletes do nothing. The bare throw rethrows the original exception with its
            // stack.
            SafeDeleteFile(tempPath);
            SafeDeleteFile(tempPath + "-wal");
            SafeDeleteFile(tempPath + "-shm");
            AppLog.Error("SQLite", $"Error durante el guardado atomico en '{databasePath}'", ex);
            throw;
        }
    }

    /// <summary>
    /// Writes the entire snapshot into the database at databasePath using one connection and one
    /// transaction, so either every table reflects data or the rollback leaves the data as it was
    /// before the call. It is used on its own for a new file and for the temp file of the atomic
    /// save.
    /// </summary>
    private static void SaveSnapshotDirect(string databasePath, ProjectFileData data)
    {
        // Using declarations dispose in reverse order, so the transaction is disposed before the
        // connection.
        using var connection = Open(databasePath);
        // Migration runs before the transaction starts, so a brand-new file gets its tables first.
        // The rollback below does not cover what the migration did.
        EnsureSchema(connection);
        // Every store call below receives this transaction; a command on this connection that ran
        // without it would not be part of the commit or the rollback.
        using var transaction = BeginWriteTransaction(connection);

        try
        {
            // One timestamp for the whole save, in round-trip "O" format of UTC time ending in Z.
            // It is passed to every store call and written as the saved_at meta key.
            var savedAt = DateTime.UtcNow.ToString("O");
            // The stored schema_version is never below the database's own user_version. For
            // example, if LatestSchemaVersion were 12 and the file reported 14, then 14 is
            // recorded and the higher number is kept.
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "schema_version", Math.Max(SQLiteSchemaMigrator.LatestSchemaVersion, SqliteMigratorHelpers.GetUserVersion(connection)).ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "product_version", ProductVersionInfo.ProductVersion);
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "project_format_version", ProductVersionInfo.ProjectFormatVersion.ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "calculation_engine_version", ProductVersionInfo.CalculationEngineVersion.ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "saved_at", savedAt);
            // A null active version is stored as an empty string, which LoadSnapshot also returns
            // when the key is missing.
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "active_version_id", data.ActiveVersionId ?? "");

            // Prepare builds the project-info record from data and the timestamp. Save writes the
            // main row and SaveCollections writes its child collections, and both use the same
            // prepared object.
            var projectInfo = SqliteProjectInfoStore.Prepare(data, savedAt);
            SqliteProjectInfoStore.Save(connection, transaction, projectInfo, savedAt);
            SqliteProjectInfoStore.SaveCollections(connection, transaction, projectInfo, savedAt);

            // The pattern below repeats for each list. A null collection becomes an empty list,
            // the store writes its rows, and then DeleteMissingKeys is called on the same table
            // and key column with the keys of that list. With an empty list, Save gets no rows and
            // DeleteMissingKeys gets an empty key set. Keys are read straight from the rows, so
            // duplicate or null keys are passed on as they are.
            var itemizado = data.Itemizado ?? new List<ItemizadoRow>();
            SqliteItemizadoStore.Save(connection, transaction, itemizado, savedAt);
            // The key column must match the property whose values are passed. Most tables use id,
            // but materiales uses codigo, plantillas uses nombre, and qty_headers and
            // partida_apu_vinculos use item_id.
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "itemizado", "id", itemizado.Select(x => x.Id));

            var materiales = data.Materiales ?? new List<MaterialRow>();
            SqliteMaterialesStore.Save(connection, transaction, materiales, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "materiales", "codigo", materiales.Select(x => x.Codigo));

            // SqliteCubicacionStore handles every table from here through cubicacion_sc, each with
            // its own save method and the same write-then-prune pairing.
            var cubicacion = data.Cubicacion ?? new List<CubicacionRow>();
            SqliteCubicacionStore.Save(connection, transaction, cubicacion, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion", "id", cubicacion.Select(x => x.Id));

            var plantillas = data.Plantillas ?? new List<TemplateRow>();
            SqliteCubicacionStore.SavePlantillas(connection, transaction, plantillas, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "plantillas", "nombre", plantillas.Select(x => x.Nombre));

            var conjuntosElectricos = data.ConjuntosElectricos ?? new List<ConjuntoElectricoRow>();
            SqliteCubicacionStore.SaveConjuntos(connection, transaction, conjuntosElectricos, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "conjuntos_electricos", "id", conjuntosElectricos.Select(x => x.Id));

            var cubicacionRecursos = data.CubicacionRecursos ?? new List<CubicacionRecursoRow>();
            SqliteCubicacionStore.SaveRecursos(connection, transaction, cubicacionRecursos, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_recursos", "id", cubicacionRecursos.Select(x => x.Id));

            var cubicacionZonaCantidades = data.CubicacionZonaCantidades ?? new List<CubicacionZonaCantidadRow>();
            SqliteCubicacionStore.SaveZonaCantidades(connection, transaction, cubicacionZonaCantidades, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_zona_cantidades", "id", cubicacionZonaCantidades.Select(x => x.Id));

            var cubicacionValorizaciones = data.CubicacionValorizaciones ?? new List<CubicacionValorizacionRow>();
            SqliteCubicacionStore.SaveValorizaciones(connection, transaction, cubicacionValorizaciones, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_valorizaciones", "id", cubicacionValorizaciones.Select(x => x.Id));

            // The qty headers are a dictionary, not a list: its keys are the item ids passed to
            // DeleteMissingKeys against qty_headers.item_id.
            var qtyHeadersByItem = data.QtyHeadersByItem ?? new Dictionary<string, string[]>();
            SqliteCubicacionStore.SaveQtyHeaders(connection, transaction, qtyHeadersByItem, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "qty_headers", "item_id", qtyHeadersByItem.Keys);

            var zonas = data.Zonas ?? new List<ZonaProyecto>();
            SqliteCubicacionStore.SaveZonas(connection, transaction, zonas, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "zonas", "id", zonas.Select(x => x.Id));

            var mediciones = data.Mediciones ?? new List<MeasurementLineRow>();
            SqliteCubicacionStore.SaveMediciones(connection, transaction, mediciones, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mediciones", "id", mediciones.Select(x => x.Id));

            var hojaCubicacion = data.HojaCubicacion ?? new List<HojaCubicacionItem>();
            SqliteCubicacionStore.SaveHojaCubicacion(connection, transaction, hojaCubicacion, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "hoja_cubicacion", "id", hojaCubicacion.Select(x => x.Id));

            var solicitudes = data.Solicitudes ?? new List<SolicitudItemRow>();
            SqliteCubicacionStore.SaveSolicitudes(connection, transaction, solicitudes, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "solicitudes", "id", solicitudes.Select(x => x.Id));

            var cubicacionSC = data.CubicacionSC ?? new List<CuadroCargaSCRow>();
            SqliteCubicacionStore.SaveSC(connection, transaction, cubicacionSC, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_sc", "id", cubicacionSC.Select(x => x.Id));
            // The SC config is a single object rather than a list, so it has no DeleteMissingKeys
            // step. A null config is replaced by CubicacionScConfig.Default() and is still
            // written.
            SqliteCubicacionStore.SaveScConfig(connection, transaction, data.CubicacionScConfig ?? CubicacionScConfig.Default(), savedAt);

            var apus = data.Apus ?? new List<ApuRow>();
            SqliteApuStore.Save(connection, transaction, apus, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "apu", "id", apus.Select(x => x.Id));

            var partidaApuVinculos = data.PartidaApuVinculos ?? new List<PartidaApuVinculoRow>();
            SqliteApuStore.SaveVinculos(connection, transaction, partidaApuVinculos, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "partida_apu_vinculos", "item_id", partidaApuVinculos.Select(x => x.ItemId));

            var versiones = data.Versiones ?? new List<BudgetVersionRow>();
            SqliteRevisionStore.SaveVersiones(connection, transaction, versiones, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "versiones", "id", versiones.Select(x => x.Id));

            var ordenesCambio = data.OrdenesCambio ?? new List<ChangeOrderRow>();
            SqliteRevisionStore.SaveOrdenesCambio(connection, transaction, ordenesCambio, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "ordenes_cambio", "id", ordenesCambio.Select(x => x.Id));

            var moDirecta = data.MoDirecta ?? new List<MoDirectaRow>();
            SqliteMoDirectaStore.Save(connection, transaction, moDirecta, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_directa", "id", moDirecta.Select(x => x.Id));

            var moIndirecta = data.MoIndirecta ?? new List<MoIndirectaRow>();
            SqliteMoIndirectaStore.Save(connection, transaction, moIndirecta, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_indirecta", "id", moIndirecta.Select(x => x.Id));

            var gastosOperacionales = data.GastosOperacionales ?? new List<GastoOperacionalRow>();
            SqliteGastoOperacionalStore.Save(connection, transaction, gastosOperacionales, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "gastos_operacionales", "id", gastosOperacionales.Select(x => x.Id));

            var moProjectionTasks = data.MoProjectionTasks ?? new List<MoProjectionTaskRow>();
            SqliteMoProjectionTaskStore.Save(connection, transaction, moProjectionTasks, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_projection_tasks", "id", moProjectionTasks.Select(x => x.Id));

            // EPP and tipologias are single objects written with their Default() when null. Like
            // the SC config, they have no pruning step here.
            SqliteEppStore.Save(connection, transaction, data.Epp ?? EppBudgetData.Default(), savedAt);
            SqliteTipologiasStore.Save(connection, transaction, data.Tipologias ?? TipologiasEdificioData.Default(), savedAt);

            var negotiatedDiscounts = data.NegotiatedDiscounts ?? new List<NegotiatedDiscountRow>();
            SqliteNegotiatedDiscountStore.Save(connection, transaction, negotiatedDiscounts, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "negotiated_discounts", "id", negotiatedDiscounts.Select(x => x.Id));

            var staffingPlan = data.StaffingPlan ?? new List<StaffingRoleRow>();
            SqliteStaffingPlanStore.Save(connection, transaction, staffingPlan, savedAt);
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "staffing_plan", "id", staffingPlan.Select(x => x.Id));

            // Closing policy and estados de pago close the sequence. The payment store takes both
            // the month rows and the config in one call, each defaulted when null.
            SqliteClosingPolicyStore.Save(connection, transaction, data.ClosingPolicy ?? ClosingPolicySelection.Default(), savedAt);
            SqliteEstadoPagoStore.Save(connection, transaction, data.EstadoPagoMeses ?? new List<EstadoPagoMesRow>(), data.EstadoPagoConfig ?? EstadoPagoConfig.Default(), savedAt);

            // Commit happens only after every store call has returned; nothing written above is
            // visible to other connections before this point.
            transaction.Commit();
        }
        catch (Exception ex)
        {
            // Any exception from a store rolls back the whole snapshot, is logged with the path
            // and is rethrown. In the atomic path, that rethrow reaches SaveSnapshotAtomic's
            // catch, which discards the temp file.
            AppLog.Error("SQLite", $"Falló el guardado completo del proyecto en '{databasePath}'; se revierte la transacción", ex);
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Writes only the tables named in dirtyScopes, in place on the file, without the temp-file
    /// swap. A missing file is created and migrated by Open and EnsureSchema. Scope names are
    /// matched case-insensitively after trimming. A name with no matching block below has no effect
    /// beyond the metadata stamp.
    /// </summary>
    public static void SaveIncremental(string databasePath, ProjectFileData data, IReadOnlyCollection<string> dirtyScopes)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Ruta SQLite vacía.", nameof(databasePath));
        // An empty or null scope list is a no-op: no directory is created, no file is opened and
        // saved_at is not updated.
        if (dirtyScopes == null || dirtyScopes.Count == 0)
            return;

        var directory = Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The connection is opened before the scope set is built, so even a call whose scopes are
        // all blank opens and migrates the file and stamps the metadata.
        using var connection = Open(databasePath);
        EnsureSchema(connection);
        // Example: [" Apu ", "", "ZONAS"] becomes {"Apu", "ZONAS"}. The blank entry is dropped,
        // and with OrdinalIgnoreCase both Contains("apu") and Contains("zonas") succeed.
        var scopes = new HashSet<string>(dirtyScopes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
        var savedAt = DateTime.UtcNow.ToString("O");
        // Started after the schema check and scope parsing, so only the writes below are covered
        // by the rollback.
        using var transaction = BeginWriteTransaction(connection);

        try
        {
            // These five keys are stamped on every incremental save whatever the scopes, so
            // saved_at moves forward even when only one table changes.
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "schema_version", Math.Max(SQLiteSchemaMigrator.LatestSchemaVersion, SqliteMigratorHelpers.GetUserVersion(connection)).ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "product_version", ProductVersionInfo.ProductVersion);
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "project_format_version", ProductVersionInfo.ProjectFormatVersion.ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "calculation_engine_version", ProductVersionInfo.CalculationEngineVersion.ToString());
            SqliteStoreHelpers.UpsertMeta(connection, transaction, "saved_at", savedAt);
            // active_version_id is rewritten only when one of these five scopes is dirty;
            // otherwise the stored value is left as it was.
            if (scopes.Contains("meta") || scopes.Contains("versiones") || scopes.Contains("apu") || scopes.Contains("ordenes_cambio") || scopes.Contains("project_info"))
                SqliteStoreHelpers.UpsertMeta(connection, transaction, "active_version_id", data.ActiveVersionId ?? "");

            // "meta" refreshes only the main project-info row; the child collections are saved
            // only when "project_info" is dirty.
            if (scopes.Contains("project_info") || scopes.Contains("meta"))
            {
                var projectInfo = SqliteProjectInfoStore.Prepare(data, savedAt);
                SqliteProjectInfoStore.Save(connection, transaction, projectInfo, savedAt);
                if (scopes.Contains("project_info"))
                    SqliteProjectInfoStore.SaveCollections(connection, transaction, projectInfo, savedAt);
            }

            if (scopes.Contains("itemizado"))
            {
                var itemizado = data.Itemizado ?? new List<ItemizadoRow>();
                SqliteItemizadoStore.Save(connection, transaction, itemizado, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "itemizado", "id", itemizado.Select(x => x.Id));
            }

            if (scopes.Contains("materiales"))
            {
                var materiales = data.Materiales ?? new List<MaterialRow>();
                SqliteMaterialesStore.Save(connection, transaction, materiales, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "materiales", "codigo", materiales.Select(x => x.Codigo));
            }

            // "cubicacion" covers the cubicacion rows plus recursos, zona cantidades,
            // valorizaciones, qty headers, zonas and mediciones, each written and pruned as in the
            // full save. The zonas and mediciones blocks further down also test for "cubicacion",
            // so both run again in the same transaction when this scope is dirty.
            if (scopes.Contains("cubicacion"))
            {
                var cubicacion = data.Cubicacion ?? new List<CubicacionRow>();
                SqliteCubicacionStore.Save(connection, transaction, cubicacion, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion", "id", cubicacion.Select(x => x.Id));

                var cubicacionRecursos = data.CubicacionRecursos ?? new List<CubicacionRecursoRow>();
                SqliteCubicacionStore.SaveRecursos(connection, transaction, cubicacionRecursos, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_recursos", "id", cubicacionRecursos.Select(x => x.Id));

                var cubicacionZonaCantidades = data.CubicacionZonaCantidades ?? new List<CubicacionZonaCantidadRow>();
                SqliteCubicacionStore.SaveZonaCantidades(connection, transaction, cubicacionZonaCantidades, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_zona_cantidades", "id", cubicacionZonaCantidades.Select(x => x.Id));

                var cubicacionValorizaciones = data.CubicacionValorizaciones ?? new List<CubicacionValorizacionRow>();
                SqliteCubicacionStore.SaveValorizaciones(connection, transaction, cubicacionValorizaciones, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_valorizaciones", "id", cubicacionValorizaciones.Select(x => x.Id));

                var qtyHeadersByItem = data.QtyHeadersByItem ?? new Dictionary<string, string[]>();
                SqliteCubicacionStore.SaveQtyHeaders(connection, transaction, qtyHeadersByItem, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "qty_headers", "item_id", qtyHeadersByItem.Keys);

                var zonas = data.Zonas ?? new List<ZonaProyecto>();
                SqliteCubicacionStore.SaveZonas(connection, transaction, zonas, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "zonas", "id", zonas.Select(x => x.Id));

                var mediciones = data.Mediciones ?? new List<MeasurementLineRow>();
                SqliteCubicacionStore.SaveMediciones(connection, transaction, mediciones, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mediciones", "id", mediciones.Select(x => x.Id));
            }

            // "apu" writes both the APU rows and the partida links; no separate scope name exists
            // for the links.
            if (scopes.Contains("apu"))
            {
                var apus = data.Apus ?? new List<ApuRow>();
                SqliteApuStore.Save(connection, transaction, apus, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "apu", "id", apus.Select(x => x.Id));

                var partidaApuVinculos = data.PartidaApuVinculos ?? new List<PartidaApuVinculoRow>();
                SqliteApuStore.SaveVinculos(connection, transaction, partidaApuVinculos, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "partida_apu_vinculos", "item_id", partidaApuVinculos.Select(x => x.ItemId));
            }

            // Lets the qty headers be saved on their own without the rest of the cubicacion
            // tables.
            if (scopes.Contains("qty_headers"))
            {
                var qtyHeadersByItem = data.QtyHeadersByItem ?? new Dictionary<string, string[]>();
                SqliteCubicacionStore.SaveQtyHeaders(connection, transaction, qtyHeadersByItem, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "qty_headers", "item_id", qtyHeadersByItem.Keys);
            }

            if (scopes.Contains("plantillas"))
            {
                var plantillas = data.Plantillas ?? new List<TemplateRow>();
                SqliteCubicacionStore.SavePlantillas(connection, transaction, plantillas, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "plantillas", "nombre", plantillas.Select(x => x.Nombre));
            }

            if (scopes.Contains("conjuntos_electricos"))
            {
                var conjuntosElectricos = data.ConjuntosElectricos ?? new List<ConjuntoElectricoRow>();
                SqliteCubicacionStore.SaveConjuntos(connection, transaction, conjuntosElectricos, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "conjuntos_electricos", "id", conjuntosElectricos.Select(x => x.Id));
            }

            if (scopes.Contains("versiones"))
            {
                var versiones = data.Versiones ?? new List<BudgetVersionRow>();
                SqliteRevisionStore.SaveVersiones(connection, transaction, versiones, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "versiones", "id", versiones.Select(x => x.Id));
            }

            if (scopes.Contains("ordenes_cambio"))
            {
                var ordenesCambio = data.OrdenesCambio ?? new List<ChangeOrderRow>();
                SqliteRevisionStore.SaveOrdenesCambio(connection, transaction, ordenesCambio, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "ordenes_cambio", "id", ordenesCambio.Select(x => x.Id));
            }

            // The condition includes "cubicacion" as well as the table's own scope name.
            if (scopes.Contains("zonas") || scopes.Contains("cubicacion"))
            {
                var zonas = data.Zonas ?? new List<ZonaProyecto>();
                SqliteCubicacionStore.SaveZonas(connection, transaction, zonas, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "zonas", "id", zonas.Select(x => x.Id));
            }

            if (scopes.Contains("mediciones") || scopes.Contains("cubicacion"))
            {
                var mediciones = data.Mediciones ?? new List<MeasurementLineRow>();
                SqliteCubicacionStore.SaveMediciones(connection, transaction, mediciones, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mediciones", "id", mediciones.Select(x => x.Id));
            }

            if (scopes.Contains("hoja_cubicacion"))
            {
                var hojaCubicacion = data.HojaCubicacion ?? new List<HojaCubicacionItem>();
                SqliteCubicacionStore.SaveHojaCubicacion(connection, transaction, hojaCubicacion, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "hoja_cubicacion", "id", hojaCubicacion.Select(x => x.Id));
            }

            if (scopes.Contains("solicitudes"))
            {
                var solicitudes = data.Solicitudes ?? new List<SolicitudItemRow>();
                SqliteCubicacionStore.SaveSolicitudes(connection, transaction, solicitudes, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "solicitudes", "id", solicitudes.Select(x => x.Id));
            }

            if (scopes.Contains("mo_directa"))
            {
                var moDirecta = data.MoDirecta ?? new List<MoDirectaRow>();
                SqliteMoDirectaStore.Save(connection, transaction, moDirecta, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_directa", "id", moDirecta.Select(x => x.Id));
            }

            if (scopes.Contains("mo_indirecta"))
            {
                var moIndirecta = data.MoIndirecta ?? new List<MoIndirectaRow>();
                SqliteMoIndirectaStore.Save(connection, transaction, moIndirecta, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_indirecta", "id", moIndirecta.Select(x => x.Id));
            }

            if (scopes.Contains("gastos_operacionales"))
            {
                var gastosOperacionales = data.GastosOperacionales ?? new List<GastoOperacionalRow>();
                SqliteGastoOperacionalStore.Save(connection, transaction, gastosOperacionales, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "gastos_operacionales", "id", gastosOperacionales.Select(x => x.Id));
            }

            if (scopes.Contains("mo_projection_tasks"))
            {
                var moProjectionTasks = data.MoProjectionTasks ?? new List<MoProjectionTaskRow>();
                SqliteMoProjectionTaskStore.Save(connection, transaction, moProjectionTasks, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "mo_projection_tasks", "id", moProjectionTasks.Select(x => x.Id));
            }

            // "epp" also rewrites tipologias; no separate scope name exists for them.
            if (scopes.Contains("epp"))
            {
                SqliteEppStore.Save(connection, transaction, data.Epp ?? EppBudgetData.Default(), savedAt);
                SqliteTipologiasStore.Save(connection, transaction, data.Tipologias ?? TipologiasEdificioData.Default(), savedAt);
            }

            if (scopes.Contains("negotiated_discounts"))
            {
                var negotiatedDiscounts = data.NegotiatedDiscounts ?? new List<NegotiatedDiscountRow>();
                SqliteNegotiatedDiscountStore.Save(connection, transaction, negotiatedDiscounts, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "negotiated_discounts", "id", negotiatedDiscounts.Select(x => x.Id));
            }

            if (scopes.Contains("staffing_plan"))
            {
                var staffingPlan = data.StaffingPlan ?? new List<StaffingRoleRow>();
                SqliteStaffingPlanStore.Save(connection, transaction, staffingPlan, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "staffing_plan", "id", staffingPlan.Select(x => x.Id));
            }

            if (scopes.Contains("closing_policy"))
                SqliteClosingPolicyStore.Save(connection, transaction, data.ClosingPolicy ?? ClosingPolicySelection.Default(), savedAt);

            if (scopes.Contains("estados_pago"))
                SqliteEstadoPagoStore.Save(connection, transaction, data.EstadoPagoMeses ?? new List<EstadoPagoMesRow>(), data.EstadoPagoConfig ?? EstadoPagoConfig.Default(), savedAt);

            // "cubicacion_sc" writes the rows and the config together, as the full save does.
            if (scopes.Contains("cubicacion_sc"))
            {
                var cubicacionSC = data.CubicacionSC ?? new List<CuadroCargaSCRow>();
                SqliteCubicacionStore.SaveSC(connection, transaction, cubicacionSC, savedAt);
                SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, "cubicacion_sc", "id", cubicacionSC.Select(x => x.Id));
                SqliteCubicacionStore.SaveScConfig(connection, transaction, data.CubicacionScConfig ?? CubicacionScConfig.Default(), savedAt);
            }

            // As in the full save, commit runs only after every selected block succeeds. A failure
            // rolls back every table touched in this call, metadata included.
            transaction.Commit();
        }
        catch (Exception ex)
        {
            AppLog.Error("SQLite", $"Falló el guardado incremental del proyecto en '{databasePath}'; se revierte la transacción", ex);
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds a ProjectFileData from the database. Because Open uses ReadWriteCreate and
    /// EnsureSchema migrates, loading an older file can upgrade its schema and change its journal
    /// mode.
    /// </summary>
    public static ProjectFileData LoadSnapshot(string databasePath)
    {
        // Unlike the save methods, a missing file is an error here rather than something to
        // create.
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("No existe la base SQLite del proyecto.", databasePath);

        using var connection = Open(databasePath);
        EnsureSchema(connection);

        // A database without a project-info row yields a fresh ProjectInfoRow, so Proyecto is
        // never null.
        var proyecto = SqliteProjectInfoStore.Load(connection) ?? new ProjectInfoRow();
        // The stored IndiceMoFa value is normalized by MaterialMoResolver before the child
        // collections are loaded into the same object.
        proyecto.IndiceMoFa = MaterialMoResolver.NormalizarFaGuardado(proyecto.IndiceMoFa);
        SqliteProjectInfoStore.LoadCollections(connection, proyecto);

        // Each list is read back from its json column, ordered by sort_order with the table key as
        // tie-breaker. The exceptions are valorizaciones, ordered by recurso_id then id, and
        // partida links, ordered by item_id alone. ordenes_cambio break ties by numero and
        // conjuntos_electricos by codigo, although both are pruned by id when saved. Single-object
        // sections come from their stores' Load methods, and a missing active_version_id reads as
        // an empty string.
        return new ProjectFileData
        {
            Proyecto = proyecto,
            Itemizado = SqliteStoreHelpers.ReadJsonRows<ItemizadoRow>(connection, "SELECT json FROM itemizado ORDER BY sort_order, id;"),
            Materiales = SqliteStoreHelpers.ReadJsonRows<MaterialRow>(connection, "SELECT json FROM materiales ORDER BY sort_order, codigo;"),
            Cubicacion = SqliteStoreHelpers.ReadJsonRows<CubicacionRow>(connection, "SELECT json FROM cubicacion ORDER BY sort_order, id;"),
            Plantillas = SqliteStoreHelpers.ReadJsonRows<TemplateRow>(connection, "SELECT json FROM plantillas ORDER BY sort_order, nombre;"),
            ConjuntosElectricos = SqliteStoreHelpers.ReadJsonRows<ConjuntoElectricoRow>(connection, "SELECT json FROM conjuntos_electricos ORDER BY sort_order, codigo;"),
            CubicacionRecursos = SqliteStoreHelpers.ReadJsonRows<CubicacionRecursoRow>(connection, "SELECT json FROM cubicacion_recursos ORDER BY sort_order, id;"),
            CubicacionZonaCantidades = SqliteStoreHelpers.ReadJsonRows<CubicacionZonaCantidadRow>(connection, "SELECT json FROM cubicacion_zona_cantidades ORDER BY sort_order, id;"),
            CubicacionValorizaciones = SqliteStoreHelpers.ReadJsonRows<CubicacionValorizacionRow>(connection, "SELECT json FROM cubicacion_valorizaciones ORDER BY recurso_id, id;"),
            PartidaApuVinculos = SqliteStoreHelpers.ReadJsonRows<PartidaApuVinculoRow>(connection, "SELECT json FROM partida_apu_vinculos ORDER BY item_id;"),
            Versiones = SqliteStoreHelpers.ReadJsonRows<BudgetVersionRow>(connection, "SELECT json FROM versiones ORDER BY sort_order, id;"),
            Apus = SqliteStoreHelpers.ReadJsonRows<ApuRow>(connection, "SELECT json FROM apu ORDER BY sort_order, id;"),
            OrdenesCambio = SqliteStoreHelpers.ReadJsonRows<ChangeOrderRow>(connection, "SELECT json FROM ordenes_cambio ORDER BY sort_order, numero;"),
            QtyHeadersByItem = SqliteCubicacionStore.LoadQtyHeaders(connection),
            Zonas = SqliteStoreHelpers.ReadJsonRows<ZonaProyecto>(connection, "SELECT json FROM zonas ORDER BY sort_order, id;"),
            Mediciones = SqliteStoreHelpers.ReadJsonRows<MeasurementLineRow>(connection, "SELECT json FROM mediciones ORDER BY sort_order, id;"),
            HojaCubicacion = SqliteStoreHelpers.ReadJsonRows<HojaCubicacionItem>(connection, "SELECT json FROM hoja_cubicacion ORDER BY sort_order, id;"),
            Solicitudes = SqliteStoreHelpers.ReadJsonRows<SolicitudItemRow>(connection, "SELECT json FROM solicitudes ORDER BY sort_order, id;"),
            CubicacionSC = SqliteStoreHelpers.ReadJsonRows<CuadroCargaSCRow>(connection, "SELECT json FROM cubicacion_sc ORDER BY sort_order, id;"),
            CubicacionScConfig = SqliteCubicacionStore.LoadScConfig(connection),
            MoDirecta = SqliteStoreHelpers.ReadJsonRows<MoDirectaRow>(connection, "SELECT json FROM mo_directa ORDER BY sort_order, id;"),
            MoIndirecta = SqliteStoreHelpers.ReadJsonRows<MoIndirectaRow>(connection, "SELECT json FROM mo_indirecta ORDER BY sort_order, id;"),
            GastosOperacionales = SqliteStoreHelpers.ReadJsonRows<GastoOperacionalRow>(connection, "SELECT json FROM gastos_operacionales ORDER BY sort_order, id;"),
            MoProjectionTasks = SqliteStoreHelpers.ReadJsonRows<MoProjectionTaskRow>(connection, "SELECT json FROM mo_projection_tasks ORDER BY sort_order, id;"),
            Epp = SqliteEppStore.Load(connection),
            NegotiatedDiscounts = SqliteStoreHelpers.ReadJsonRows<NegotiatedDiscountRow>(connection, "SELECT json FROM negotiated_discounts ORDER BY sort_order, id;"),
            StaffingPlan = SqliteStoreHelpers.ReadJsonRows<StaffingRoleRow>(connection, "SELECT json FROM staffing_plan ORDER BY sort_order, id;"),
            ClosingPolicy = SqliteClosingPolicyStore.Load(connection),
            EstadoPagoMeses = SqliteEstadoPagoStore.Load(connection),
            EstadoPagoConfig = SqliteEstadoPagoStore.LoadConfig(connection),
            Tipologias = SqliteTipologiasStore.Load(connection),
            ActiveVersionId = SqliteStoreHelpers.ReadMeta(connection, "active_version_id") ?? ""
        };
    }

    /// <summary>
    /// Returns DateTime.MinValue when the file does not exist, without opening anything. Otherwise
    /// it reads saved_at and returns it in local time. If the key is missing or cannot be parsed,
    /// TryParse returns false and the file's last write time is used, which File.GetLastWriteTime
    /// also reports in local time.
    /// </summary>
    public static DateTime GetLastSavedAt(string databasePath)
    {
        if (!File.Exists(databasePath))
            return DateTime.MinValue;

        using var connection = Open(databasePath);
        EnsureSchema(connection);
        var raw = SqliteStoreHelpers.ReadMeta(connection, "saved_at");
        // A value written by the saves above is UTC with a Z suffix, which DateTime.TryParse turns
        // into a local-kind value; ToLocalTime then leaves it unchanged.
        return DateTime.TryParse(raw, out var parsed)
            ? parsed.ToLocalTime()
            : File.GetLastWriteTime(databasePath);
    }

    /// <summary>
    /// Reads only the estado column of project_info row 1, without loading the project. Returns
    /// null when the file does not exist, when there is no such row, or when the value is DBNull or
    /// not text, since the as cast yields null for those. It still opens read-write and runs the
    /// migration.
    /// </summary>
    public static string PeekEstadoPresupuesto(string databasePath)
    {
        if (!File.Exists(databasePath))
            return null;
        using var connection = Open(databasePath);
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT estado FROM project_info WHERE id = 1;";
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Single place that sets the isolation level for both the full and the incremental save
    /// transactions.
    /// </summary>
    private static SqliteTransaction BeginWriteTransaction(SqliteConnection connection)
    {
        return connection.BeginTransaction(IsolationLevel.Serializable);
    }

    /// <summary>
    /// Opens a connection and applies per-connection settings; the caller owns the returned
    /// connection and must dispose it. ReadWriteCreate creates the file when it is missing, which
    /// the save methods rely on for new projects. Pooling is left unset, so the provider default
    /// applies; this is why the atomic save clears the pools before moving files.
    /// </summary>
    private static SqliteConnection Open(string databasePath)
    {
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };

        var connection = new SqliteConnection(connectionStringBuilder.ToString());
        connection.Open();

        using (var timeoutCommand = connection.CreateCommand())
        {
            // Makes SQLite wait up to 5000 ms for a lock held by another connection before failing
            // with a busy error, instead of failing at once.
            timeoutCommand.CommandText = "PRAGMA busy_timeout = 5000;";
            timeoutCommand.ExecuteNonQuery();
        }

        // The journal choice below depends on whether ProductPaths reports the file as living on a
        // network or UNC path.
        var networkPath = ProductPaths.IsNetworkOrUncPath(databasePath);
        using (var journalCommand = connection.CreateCommand())
        {
            // En red/UNC se evita WAL para no dejar archivos -wal/-shm junto a la base;
            // se usa el journal rollback clásico.
            journalCommand.CommandText = networkPath ? "PRAGMA journal_mode=TRUNCATE;" : "PRAGMA journal_mode=WAL;";
            journalCommand.ExecuteNonQuery();
        }

        using (var syncCommand = connection.CreateCommand())
        {
            // NORMAL performs fewer disk syncs than FULL, at the cost of possibly losing the most
            // recent commits on power loss. The setting lasts only for this connection.
            syncCommand.CommandText = "PRAGMA synchronous=NORMAL;";
            syncCommand.ExecuteNonQuery();
        }

        using (var fkCommand = connection.CreateCommand())
        {
            // SQLite starts each new connection with foreign key enforcement off, so it is
            // switched on for every connection opened here. The integrity-check and checkpoint
            // helpers below open their own connections without it.
            fkCommand.CommandText = "PRAGMA foreign_keys=ON;";
            fkCommand.ExecuteNonQuery();
        }

        return connection;
    }

    /// <summary>
    /// Every public entry point calls this right after Open, so reads and writes run against the
    /// schema that SQLiteSchemaMigrator brings the file to.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        SQLiteSchemaMigrator.MigrateToLatest(connection);
    }

    /// <summary>
    /// Opens the file read-only with pooling off, so the check cannot alter the file and its handle
    /// is closed at disposal rather than parked in the pool. quick_check returns a single "ok" row
    /// for a healthy file. Otherwise ExecuteScalar yields only the first reported problem, which
    /// goes into the exception message.
    /// </summary>
    private static void ValidateDatabaseIntegrity(string path)
    {
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        using var connection = new SqliteConnection(connectionStringBuilder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        // Convert.ToString turns a null scalar into an empty string, which is not "ok", so an
        // empty result also counts as a failure.
        var result = Convert.ToString(command.ExecuteScalar());
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"La verificacion de integridad de SQLite fallo: {result}");
    }

    /// <summary>
    /// Folds the WAL sidecar into the main file. A missing file returns early, and ReadWrite mode,
    /// not ReadWriteCreate, keeps the open from creating one. Pooling is off so the handle does not
    /// linger after disposal.
    /// </summary>
    private static void CheckpointAndTruncateWal(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;

            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };

            using var connection = new SqliteConnection(connectionStringBuilder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // With TRUNCATE, a successful checkpoint also resets the -wal file to zero bytes.
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the atomic save continues to the
            // replace step and its caller cannot tell whether the checkpoint ran.
            AppLog.Warning("SQLite", $"No se pudo ejecutar wal_checkpoint en '{path}'", ex);
        }
    }

    /// <summary>
    /// Swaps the temp file into place with File.Replace, which moves sourceTemp onto destination,
    /// keeps no backup (null) and ignores metadata merge errors (true). IOException and
    /// UnauthorizedAccessException, which occur while another handle still holds either file, are
    /// retried.
    /// </summary>
    private static void ReplaceFileWithRetry(string sourceTemp, string destination)
    {
        const int maxAttempts = 5;
        // Makes up to five attempts with a linearly growing pause: 150, 300, 450 and 600 ms after
        // attempts 1 to 4, about 1.5 s of waiting in total. The exception filters stop matching on
        // attempt 5, so a failure there propagates to SaveSnapshotAtomic, as does any other
        // exception type on any attempt.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // The pools are cleared before each attempt because a handle released since the
                // previous try may still be parked in the pool.
                SqliteConnection.ClearAllPools();
                File.Replace(sourceTemp, destination, null, true);
                return;
            }
            catch (IOException ioEx) when (attempt < maxAttempts)
            {
                AppLog.Warning("SQLite", $"Intento {attempt}/{maxAttempts} de reemplazo de archivo bloqueado ('{destination}'). Reintentando...", ioEx);
                Thread.Sleep(attempt * 150);
            }
            catch (UnauthorizedAccessException accEx) when (attempt < maxAttempts)
            {
                AppLog.Warning("SQLite", $"Intento {attempt}/{maxAttempts} de acceso denegado ('{destination}'). Reintentando...", accEx);
                Thread.Sleep(attempt * 150);
            }
        }

        SqliteConnection.ClearAllPools();
        File.Copy(sourceTemp, destination, true);
        SafeDeleteFile(sourceTemp);
    }

    /// <summary>
    /// Best-effort delete for cleanup paths. A missing file is skipped and every exception is
    /// swallowed, so cleanup never replaces an exception that is already propagating. A file that
    /// could not be deleted is left on disk without any log entry.
    /// </summary>
    private static void SafeDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
