/*
 * Saves and loads the SQLite tables that hold cubicacion rows, templates, electrical sets,
 * resources, zone quantities, valuations, zones, sheet items, requests, measurements, SC load
 * tables and their settings. Every Save method takes an open connection and a transaction from the
 * caller and builds one prepared INSERT … ON CONFLICT command. Each method except SaveScConfig
 * then rebinds that command's parameters and runs it once per entry, so all writes commit or roll
 * back together with the caller's transaction. Each stored entry gets a few searchable columns, a
 * JSON copy of its data made with the shared SqliteStoreHelpers.JsonOptions, and the same `now`
 * string. SaveZonas, SaveHojaCubicacion and SaveSolicitudes empty their tables first; the other
 * savers only upsert, so rows missing from the list stay stored. LoadQtyHeaders and LoadScConfig
 * read data back without a transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Stateless helpers: the caller owns the connection and the transaction and must open and begin
/// them before calling any Save method, and must commit afterwards for the writes to last.
/// </summary>
internal static class SqliteCubicacionStore
{
    /// <summary>
    /// Upserts every cubicacion row by id, storing list position as sort_order and the full row as
    /// JSON. Rows with a blank id get a new one written back into the caller's object, so after the
    /// call every row in the list carries the id it is stored under. Stored rows whose id is not in
    /// the list are left untouched.
    /// </summary>
    internal static void Save(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<CubicacionRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless that transaction is assigned, and assigning it also makes this write
        // part of the caller's all-or-nothing save.
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE FILAS DE CUBICACION
            """
            INSERT INTO cubicacion (id, sort_order, item_id, codigo, descripcion, unidad, cantidad, mat_uf, mo_uf, mat_clp, mo_clp, area, json, updated_at)
            VALUES ($id, $sort_order, $item_id, $codigo, $descripcion, $unidad, $cantidad, $mat_uf, $mo_uf, $mat_clp, $mo_clp, $area, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                item_id = excluded.item_id,
                codigo = excluded.codigo,
                descripcion = excluded.descripcion,
                unidad = excluded.unidad,
                cantidad = excluded.cantidad,
                mat_uf = excluded.mat_uf,
                mo_uf = excluded.mo_uf,
                mat_clp = excluded.mat_clp,
                mo_clp = excluded.mo_clp,
                area = excluded.area,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        // Parameters are declared once with their SQLite types so the prepared statement can be
        // reused; the loop below only changes their values.
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$codigo", SqliteType.Text);
        command.Parameters.Add("$descripcion", SqliteType.Text);
        command.Parameters.Add("$unidad", SqliteType.Text);
        command.Parameters.Add("$cantidad", SqliteType.Real);
        command.Parameters.Add("$mat_uf", SqliteType.Real);
        command.Parameters.Add("$mo_uf", SqliteType.Real);
        command.Parameters.Add("$mat_clp", SqliteType.Real);
        command.Parameters.Add("$mo_clp", SqliteType.Real);
        command.Parameters.Add("$area", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        // Preparing once before the loop avoids compiling the same SQL for every row.
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // "N" formatting gives 32 hex digits with no hyphens. The id is set on the row before
            // it is serialized below, so the JSON is built from the row holding its new id, and a
            // later save of the same object updates this record instead of inserting another.
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            // sort_order is the zero-based index in the list, e.g. the third row gets 2, so
            // reading back by sort_order restores the list order of the last save.
            command.Parameters["$sort_order"].Value = i;
            // Null text fields are stored as empty strings rather than SQL NULL.
            command.Parameters["$item_id"].Value = row.ItemId ?? "";
            command.Parameters["$codigo"].Value = row.Codigo ?? "";
            command.Parameters["$descripcion"].Value = row.Descripcion ?? "";
            command.Parameters["$unidad"].Value = row.Unidad ?? "";
            // The amounts are cast to double to fit the Real parameters; the JSON column holds
            // them as the serializer writes them from the row.
            command.Parameters["$cantidad"].Value = (double)row.Cantidad;
            command.Parameters["$mat_uf"].Value = (double)row.MatUf;
            command.Parameters["$mo_uf"].Value = (double)row.MoUf;
            command.Parameters["$mat_clp"].Value = (double)row.MatClp;
            command.Parameters["$mo_clp"].Value = (double)row.MoClp;
            // A null area is stored as "General" in the column; the JSON copy below still carries
            // the row's own value.
            command.Parameters["$area"].Value = row.Area ?? "General";
            // The whole row is serialized, so the JSON repeats the values also written to the
            // separate columns above.
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            // Every row written in one call shares the same timestamp string supplied by the
            // caller.
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts templates keyed by name, not by id. Names are normalized before saving: blank names
    /// become "Plantilla n" (n = position + 1), others are trimmed, and repeats get a numbered
    /// suffix, with the final name written back into the row.
    /// </summary>
    internal static void SavePlantillas(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<TemplateRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE PLANTILLAS
            """
            INSERT INTO plantillas (nombre, sort_order, descripcion, unidad_base, area, json, updated_at)
            VALUES ($nombre, $sort_order, $descripcion, $unidad_base, $area, $json, $updated_at)
            ON CONFLICT(nombre) DO UPDATE SET
                sort_order = excluded.sort_order,
                descripcion = excluded.descripcion,
                unidad_base = excluded.unidad_base,
                area = excluded.area,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$nombre", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$descripcion", SqliteType.Text);
        command.Parameters.Add("$unidad_base", SqliteType.Text);
        command.Parameters.Add("$area", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        // Names already used in this call, compared ignoring case, so "Base" and "base" count as
        // the same name.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Example: a blank name in the first slot (i = 0) becomes "Plantilla 1"; "  Muro  "
            // becomes "Muro".
            var nombre = string.IsNullOrWhiteSpace(row.Nombre) ? $"Plantilla {i + 1}" : row.Nombre.Trim();
            while (!used.Add(nombre)) nombre = $"{nombre}_{used.Count:000}";
            // Writing the final name back keeps the caller's object and its JSON in line with the
            // key stored in the table.
            row.Nombre = nombre;
            command.Parameters["$nombre"].Value = row.Nombre;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$descripcion"].Value = row.Descripcion ?? "";
            command.Parameters["$unidad_base"].Value = row.UnidadBase ?? "";
            // Unlike Save, a null area here is stored as an empty string, not "General".
            command.Parameters["$area"].Value = row.Area ?? "";
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts electrical sets by id, generating missing ids as Save does; the tipo column comes
    /// from TipoConjunto, and stored sets absent from the list remain.
    /// </summary>
    internal static void SaveConjuntos(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<ConjuntoElectricoRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE CONJUNTOS ELECTRICOS
            """
            INSERT INTO conjuntos_electricos (id, sort_order, codigo, nombre, tipo, json, updated_at)
            VALUES ($id, $sort_order, $codigo, $nombre, $tipo, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                codigo = excluded.codigo,
                nombre = excluded.nombre,
                tipo = excluded.tipo,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$codigo", SqliteType.Text);
        command.Parameters.Add("$nombre", SqliteType.Text);
        command.Parameters.Add("$tipo", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The new id is set before serialization so the JSON and the id column agree.
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$codigo"].Value = row.Codigo ?? "";
            command.Parameters["$nombre"].Value = row.Nombre ?? "";
            command.Parameters["$tipo"].Value = row.TipoConjunto ?? "";
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts cubicacion resources by id, recording the owning item id for lookups.
    /// </summary>
    internal static void SaveRecursos(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<CubicacionRecursoRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE RECURSOS DE CUBICACION
            """
            INSERT INTO cubicacion_recursos (id, item_id, sort_order, json, updated_at)
            VALUES ($id, $item_id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                item_id = excluded.item_id,
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$item_id"].Value = row.ItemId ?? "";
            // sort_order is the position in the whole list passed in, not the position within one
            // item's resources.
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts per-zone quantities by id, storing both the resource id and the item id they belong
    /// to.
    /// </summary>
    internal static void SaveZonaCantidades(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<CubicacionZonaCantidadRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE CANTIDADES POR ZONA
            """
            INSERT INTO cubicacion_zona_cantidades (id, recurso_id, item_id, sort_order, json, updated_at)
            VALUES ($id, $recurso_id, $item_id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                recurso_id = excluded.recurso_id,
                item_id = excluded.item_id,
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$recurso_id", SqliteType.Text);
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Missing ids are generated and written back before serialization, as in the other
            // savers.
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$recurso_id"].Value = row.RecursoId ?? "";
            command.Parameters["$item_id"].Value = row.ItemId ?? "";
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts valuations by id. No sort_order is stored, so the table keeps no record of list
    /// order for these rows.
    /// </summary>
    internal static void SaveValorizaciones(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<CubicacionValorizacionRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE VALORIZACIONES
            """
            INSERT INTO cubicacion_valorizaciones (id, recurso_id, item_id, json, updated_at)
            VALUES ($id, $recurso_id, $item_id, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                recurso_id = excluded.recurso_id,
                item_id = excluded.item_id,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$recurso_id", SqliteType.Text);
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$recurso_id"].Value = row.RecursoId ?? "";
            command.Parameters["$item_id"].Value = row.ItemId ?? "";
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts one JSON string array per item id. Entries with a blank key are skipped, and keys
    /// not in the dictionary keep their stored headers.
    /// </summary>
    internal static void SaveQtyHeaders(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Dictionary<string, string[]> headers,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE HEADERS DE CUANTIFICACION
            """
            INSERT INTO qty_headers (item_id, json, updated_at)
            VALUES ($item_id, $json, $updated_at)
            ON CONFLICT(item_id) DO UPDATE SET
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        foreach (var kv in headers)
        {
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            command.Parameters["$item_id"].Value = kv.Key;
            // A null array is saved as an empty JSON array, so LoadQtyHeaders never meets a stored
            // null for a written key.
            command.Parameters["$json"].Value = JsonSerializer.Serialize(kv.Value ?? [], SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Replaces every zone: the table is emptied and then refilled from the list inside the
    /// caller's transaction. Ids are used as given, with no generation for blank ones.
    /// </summary>
    internal static void SaveZonas(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<ZonaProyecto> rows,
        string now)
    {
        // The delete runs in the same transaction, so a rollback brings back the old zones
        // together with undoing the inserts.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM zonas;";
            delete.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // After the delete, ON CONFLICT only acts when the list holds the same id twice; the later
        // entry then overwrites the earlier one, taking its sort_order and JSON.
        command.CommandText = // COMANDO SQL PARA UPSERT DE ZONAS
            """
            INSERT INTO zonas (id, sort_order, json, updated_at)
            VALUES ($id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Replaces the whole cubicacion sheet the same way SaveZonas replaces zones: delete
    /// everything, then insert each item with its list index as sort_order.
    /// </summary>
    internal static void SaveHojaCubicacion(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<HojaCubicacionItem> rows,
        string now)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            // Clearing first means items removed from the list disappear from the table, which
            // plain upserting would not achieve.
            delete.CommandText = "DELETE FROM hoja_cubicacion;";
            delete.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE HOJA DE CUBICACION
            """
            INSERT INTO hoja_cubicacion (id, sort_order, json, updated_at)
            VALUES ($id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Replaces all requests with the list contents, deleting first and then inserting in list
    /// order; ids are written as given.
    /// </summary>
    internal static void SaveSolicitudes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<SolicitudItemRow> rows,
        string now)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM solicitudes;";
            delete.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE SOLICITUDES
            """
            INSERT INTO solicitudes (id, sort_order, json, updated_at)
            VALUES ($id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts measurement lines by id, storing their item id, cubicacion row id and zone offset as
    /// columns. There is no delete step and no id generation, so each row must already carry its
    /// id.
    /// </summary>
    internal static void SaveMediciones(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<MeasurementLineRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE MEDICIONES
            """
            INSERT INTO mediciones (id, item_id, cubicacion_row_id, zona_offset, sort_order, json, updated_at)
            VALUES ($id, $item_id, $cubicacion_row_id, $zona_offset, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                item_id = excluded.item_id,
                cubicacion_row_id = excluded.cubicacion_row_id,
                zona_offset = excluded.zona_offset,
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$item_id", SqliteType.Text);
        command.Parameters.Add("$cubicacion_row_id", SqliteType.Text);
        command.Parameters.Add("$zona_offset", SqliteType.Integer);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$item_id"].Value = row.ItemId ?? "";
            command.Parameters["$cubicacion_row_id"].Value = row.CubicacionRowId ?? "";
            // The zone offset is bound as an integer column value alongside the JSON copy.
            command.Parameters["$zona_offset"].Value = row.ZonaOffset;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts SC load tables by id, generating missing ids and storing the name as a column.
    /// </summary>
    internal static void SaveSC(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<CuadroCargaSCRow> rows,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA UPSERT DE CUADROS DE CARGA SC
            """
            INSERT INTO cubicacion_sc (id, sort_order, nombre, json, updated_at)
            VALUES ($id, $sort_order, $nombre, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                nombre = excluded.nombre,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$nombre", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The new id is set on the row before serializing so that later saves of this object
            // update the same record.
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$nombre"].Value = row.Nombre ?? "";
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stores the SC settings as a single JSON row with the fixed id 1, replacing the previous
    /// settings on each save.
    /// </summary>
    internal static void SaveScConfig(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CubicacionScConfig config,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = // COMANDO SQL PARA CONFIGURACION DE CUADROS DE CARGA SC
            """
            INSERT INTO cubicacion_sc_config (id, json, updated_at)
            VALUES (1, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        // AddWithValue suffices here because the command runs once, so there is nothing to gain
        // from declaring and preparing parameters.
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(config, SqliteStoreHelpers.JsonOptions));
        command.Parameters.AddWithValue("$updated_at", now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every stored header array into a dictionary keyed by item id with the default
    /// case-sensitive comparison. It runs outside any transaction, on whatever the connection has
    /// committed.
    /// </summary>
    internal static Dictionary<string, string[]> LoadQtyHeaders(SqliteConnection connection)
    {
        var headers = new Dictionary<string, string[]>();
        using var command = connection.CreateCommand();
        command.CommandText = // COMANDO SQL PARA LEER HEADERS DE CUANTIFICACION
            """
            SELECT item_id, json FROM qty_headers ORDER BY item_id;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var itemId = reader.GetString(0);
            // A stored JSON null deserializes to null and is replaced by an empty array, so
            // callers always receive a non-null array per key.
            headers[itemId] = JsonSerializer.Deserialize<string[]>(reader.GetString(1), SqliteStoreHelpers.JsonOptions) ?? [];
        }

        return headers;
    }

    /// <summary>
    /// Returns the stored SC settings, or CubicacionScConfig.Default() when the table does not
    /// exist, has no row with id 1, holds a NULL json, or its JSON is the literal null.
    /// </summary>
    internal static CubicacionScConfig LoadScConfig(SqliteConnection connection)
    {
        // Checking for the table first lets databases without this table load default settings
        // instead of failing on the SELECT.
        if (!SqliteStoreHelpers.TableExists(connection, "cubicacion_sc_config"))
            return CubicacionScConfig.Default();

        using var command = connection.CreateCommand();
        command.CommandText = // COMANDO SQL PARA LEER CONFIGURACION DE CUADROS DE CARGA SC
            """
            SELECT json FROM cubicacion_sc_config WHERE id = 1;
            """;
        // ExecuteScalar yields null when no row matches and DBNull when the row exists with a NULL
        // json; both cases fall back to the defaults.
        var raw = command.ExecuteScalar();
        if (raw is null || raw == DBNull.Value) return CubicacionScConfig.Default();

        // If the value converts to null, "{}" is parsed instead, giving a config built from an
        // empty JSON object.
        return JsonSerializer.Deserialize<CubicacionScConfig>(Convert.ToString(raw) ?? "{}", SqliteStoreHelpers.JsonOptions)
               ?? CubicacionScConfig.Default();
    }

}
