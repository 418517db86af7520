/*
 * Holds the schema history of a SQLite project database as numbered static steps, each taking an
 * open SqliteConnection and the SqliteTransaction it must run under. Most steps pass DDL to
 * SqliteMigratorHelpers.Execute or add columns through SqliteMigratorHelpers.AddColumnIfMissing.
 * The DDL uses IF NOT EXISTS or IF EXISTS, so a statement that meets an object already in place
 * does nothing. Later steps depend on objects created by earlier ones, for example Migration005
 * indexes tables from Migration002 through Migration004, so running them out of numeric order can
 * fail. Two steps also rewrite data: Migration022 fills a row id into stored comment JSON, and
 * Migration025 copies prices out of JSON into new columns.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Migraciones versionadas. Cada migración vive en su propio método
/// <c>MigrationNNN_Descripcion</c>.
/// </summary>
internal static class SqliteMigrationSteps
{
    /// <summary>
    /// Creates the base tables. Most pair a NOT NULL json text column with plain typed columns, an
    /// integer sort_order and an updated_at text column. The CHECK (id = 1) on project_info lets it
    /// hold at most one row, so inserting a row with id 2 is rejected.
    /// </summary>
    internal static void Migration001_BaseInicial(SqliteConnection connection, SqliteTransaction transaction)
    {
        // calculadora is keyed by (row_idx, col_idx), so each cell position holds at most one
        // value. The indexes at the end cover lookups of cubicacion by item_id or codigo, and of
        // materiales by description and category.
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS project_info (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    nombre TEXT NOT NULL,
    cliente TEXT NOT NULL,
    moneda TEXT NOT NULL,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS itemizado (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    item TEXT,
    descripcion TEXT,
    unidad TEXT,
    cantidad REAL,
    es_titulo INTEGER,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS materiales (
    codigo TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    descripcion TEXT,
    unidad TEXT,
    categoria TEXT,
    subcategoria TEXT,
    subcategoria2 TEXT,
    tipo_instalacion TEXT,
    especificacion_tecnica TEXT,
    mat_uf REAL,
    mo_uf REAL,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS cubicacion (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    item_id TEXT,
    codigo TEXT,
    descripcion TEXT,
    unidad TEXT,
    cantidad REAL,
    mat_uf REAL,
    mo_uf REAL,
    area TEXT,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS plantillas (
    nombre TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    descripcion TEXT,
    unidad_base TEXT,
    area TEXT,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS qty_headers (
    item_id TEXT PRIMARY KEY,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS calculadora (
    row_idx INTEGER NOT NULL,
    col_idx INTEGER NOT NULL,
    value TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (row_idx, col_idx)
);

CREATE INDEX IF NOT EXISTS idx_cubicacion_item ON cubicacion(item_id);
CREATE INDEX IF NOT EXISTS idx_cubicacion_codigo ON cubicacion(codigo);
CREATE INDEX IF NOT EXISTS idx_materiales_search ON materiales(descripcion, categoria);
CREATE INDEX IF NOT EXISTS idx_materiales_categoria_pro ON materiales(categoria, subcategoria, subcategoria2);
""");
    }

    /// <summary>
    /// Adds versiones with the same id, sort_order, json and updated_at layout as the base tables.
    /// Its estado column is indexed only later, by Migration005.
    /// </summary>
    internal static void Migration002_Versiones(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS versiones (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    codigo TEXT,
    nombre TEXT,
    estado TEXT,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// apu rows must carry an item_id because the column is NOT NULL, and idx_apu_item serves
    /// lookups of all apu rows for one item_id.
    /// </summary>
    internal static void Migration003_Apu(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS apu (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    item_id TEXT NOT NULL,
    descripcion TEXT,
    unidad TEXT,
    precio_unit_uf REAL,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_apu_item ON apu(item_id);
""");
    }

    /// <summary>
    /// The delta_costo_uf and delta_venta_uf columns are nullable REAL. numero is indexed but not
    /// UNIQUE, so two change orders may share a number.
    /// </summary>
    internal static void Migration004_OrdenesCambio(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS ordenes_cambio (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL,
    numero TEXT,
    titulo TEXT,
    estado TEXT,
    delta_costo_uf REAL,
    delta_venta_uf REAL,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_oc_numero ON ordenes_cambio(numero);
""");
    }

    /// <summary>
    /// Adds estado, ubicacion and fecha_modificacion to the single project_info row, then creates
    /// the indexes that span the tables from the earlier steps.
    /// </summary>
    internal static void Migration005_CompatibilidadVersionada(SqliteConnection connection, SqliteTransaction transaction)
    {
        // Each NOT NULL column here carries a default, which SQLite requires when a NOT NULL
        // column is added to a table that may already hold rows. An existing project row therefore
        // reads estado 'Borrador' and empty strings for the other two.
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "estado", "TEXT NOT NULL DEFAULT 'Borrador'");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "ubicacion", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "fecha_modificacion", "TEXT NOT NULL DEFAULT ''");
        // Several of these indexes already exist from Migration001 to Migration004 and are skipped
        // by IF NOT EXISTS. The versiones, apu and ordenes_cambio indexes need those tables to
        // exist, otherwise CREATE INDEX fails.
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE INDEX IF NOT EXISTS idx_project_info_estado ON project_info(estado);
CREATE INDEX IF NOT EXISTS idx_project_info_cliente ON project_info(cliente);
CREATE INDEX IF NOT EXISTS idx_cubicacion_item ON cubicacion(item_id);
CREATE INDEX IF NOT EXISTS idx_cubicacion_codigo ON cubicacion(codigo);
CREATE INDEX IF NOT EXISTS idx_materiales_search ON materiales(descripcion, categoria);
CREATE INDEX IF NOT EXISTS idx_versiones_estado ON versiones(estado);
CREATE INDEX IF NOT EXISTS idx_apu_item ON apu(item_id);
CREATE INDEX IF NOT EXISTS idx_oc_numero ON ordenes_cambio(numero);
CREATE INDEX IF NOT EXISTS idx_oc_estado ON ordenes_cambio(estado);
""");
    }

    /// <summary>
    /// An existing project gets an empty carta_presentacion_titulo and carta_presentacion_incluida
    /// set to 1, so the letter counts as included until it is changed.
    /// </summary>
    internal static void Migration006_CartaPresentacion(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "carta_presentacion_titulo", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "carta_presentacion_incluida", "INTEGER NOT NULL DEFAULT 1");
    }

    /// <summary>
    /// Adds the cost percentage settings to project_info. An existing project row ends up with 0
    /// for herramientas, mermas, riesgo and descuento, 19 for iva_pct, and incluir_iva_en_total set
    /// to 0.
    /// </summary>
    internal static void Migration007_MotorCostos(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "herramientas_pct", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "mermas_pct", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "riesgo_pct", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "descuento_pct", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "iva_pct", "REAL NOT NULL DEFAULT 19");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "incluir_iva_en_total", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Existing projects take 'CubicacionMasApuComplementarios' as their apu_costing_mode, because
    /// the column is NOT NULL and needs a value for rows already present.
    /// </summary>
    internal static void Migration008_ApuCostingMode(SqliteConnection connection, SqliteTransaction transaction)
        => SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "project_info", "apu_costing_mode", "TEXT NOT NULL DEFAULT 'CubicacionMasApuComplementarios'");

    /// <summary>
    /// Adds price-source fields to apu. Existing rows read estado 'OK' and empty strings for
    /// fuente_precio, proveedor and fecha_precio.
    /// </summary>
    internal static void Migration009_ApuProfesional(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "apu", "estado", "TEXT NOT NULL DEFAULT 'OK'");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "apu", "fuente_precio", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "apu", "proveedor", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "apu", "fecha_precio", "TEXT NOT NULL DEFAULT ''");
        // This index must come after the estado column is added just above, since it names that
        // column.
        SqliteMigratorHelpers.Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS idx_apu_estado ON apu(estado);");
    }

    /// <summary>
    /// Adds price-tracking columns to materiales and indexes estado_precio. Existing rows default
    /// to moneda_precio 'CLP', uf_usada_clp 0, origen_precio 'Lista de precios' and estado_precio
    /// 'OK'.
    /// </summary>
    internal static void Migration010_TrazabilidadPrecios(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "moneda_precio", "TEXT NOT NULL DEFAULT 'CLP'");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "uf_usada_clp", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "proveedor", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "origen_precio", "TEXT NOT NULL DEFAULT 'Lista de precios'");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "fecha_precio", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "usuario_precio", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "estado_precio", "TEXT NOT NULL DEFAULT 'OK'");
        SqliteMigratorHelpers.Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS idx_materiales_estado_precio ON materiales(estado_precio);");
    }

    /// <summary>
    /// Migration001 already declares these four materiales columns in its CREATE TABLE, as nullable
    /// columns without defaults.
    /// </summary>
    internal static void Migration011_CatalogoMaterialesPro(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "subcategoria", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "subcategoria2", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "tipo_instalacion", "TEXT NOT NULL DEFAULT ''");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "especificacion_tecnica", "TEXT NOT NULL DEFAULT ''");
        // idx_materiales_categoria_pro has the same name as the index in Migration001, so on a
        // database where that index exists this statement does nothing.
        SqliteMigratorHelpers.Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS idx_materiales_categoria_pro ON materiales(categoria, subcategoria, subcategoria2);");
        SqliteMigratorHelpers.Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS idx_materiales_tipo_instalacion ON materiales(tipo_instalacion);");
    }

    /// <summary>
    /// Composite indexes let SQLite find rows by their leading columns. For example,
    /// idx_cubicacion_item_sort returns one item's cubicacion rows already ordered by sort_order.
    /// </summary>
    internal static void Migration012_PerformanceIndexes(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE INDEX IF NOT EXISTS idx_itemizado_item ON itemizado(item);
CREATE INDEX IF NOT EXISTS idx_itemizado_descripcion ON itemizado(descripcion);
CREATE INDEX IF NOT EXISTS idx_materiales_codigo ON materiales(codigo);
CREATE INDEX IF NOT EXISTS idx_materiales_descripcion ON materiales(descripcion);
CREATE INDEX IF NOT EXISTS idx_materiales_codigo_desc ON materiales(codigo, descripcion);
CREATE INDEX IF NOT EXISTS idx_materiales_categoria_desc ON materiales(categoria, subcategoria, descripcion);
CREATE INDEX IF NOT EXISTS idx_cubicacion_item_sort ON cubicacion(item_id, sort_order);
CREATE INDEX IF NOT EXISTS idx_cubicacion_item_codigo ON cubicacion(item_id, codigo);
CREATE INDEX IF NOT EXISTS idx_cubicacion_descripcion ON cubicacion(descripcion);
CREATE INDEX IF NOT EXISTS idx_apu_item_estado ON apu(item_id, estado);
CREATE INDEX IF NOT EXISTS idx_qty_headers_item ON qty_headers(item_id);
""");
    }

    /// <summary>
    /// These indexes use idx_material_ names. idx_material_fecha_precio needs the fecha_precio
    /// column that Migration010 adds, so it cannot run on a materiales table without it.
    /// </summary>
    internal static void Migration013_ProfessionalSearchIndexes(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE INDEX IF NOT EXISTS idx_cubicacion_itemid ON cubicacion(item_id);
CREATE INDEX IF NOT EXISTS idx_material_codigo ON materiales(codigo);
CREATE INDEX IF NOT EXISTS idx_material_search ON materiales(descripcion, categoria);
CREATE INDEX IF NOT EXISTS idx_material_codigo_categoria ON materiales(codigo, categoria, subcategoria);
CREATE INDEX IF NOT EXISTS idx_material_fecha_precio ON materiales(fecha_precio);
CREATE INDEX IF NOT EXISTS idx_partida_proyecto ON itemizado(id, item);
""");
    }

    /// <summary>
    /// Creates eleven tables that hold only a key, json and updated_at. partida_schedules and
    /// partida_workflow are keyed by item_id, so each holds at most one row per item_id. Four of
    /// these tables are removed again in Migration015.
    /// </summary>
    internal static void Migration014_SeparateCollections(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS cubicacion_cell_comments (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS partida_schedules (
    item_id    TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS technical_validation_rules (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS real_costs (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS workspace_layouts (
    nombre     TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS partida_workflow (
    item_id    TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS partida_timeline (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS proactive_alert_rules (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS cubicacion_attachments (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS offer_digital_signatures (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS estados_pago (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// All four tables come from Migration014. IF EXISTS lets the step succeed where a table is
    /// absent, and any rows the tables held are discarded with them.
    /// </summary>
    internal static void Migration015_DropUnusedCollections(SqliteConnection connection, SqliteTransaction transaction)
    {
        // Drops the four collections that are no longer used.
        SqliteMigratorHelpers.Execute(connection, transaction, """
DROP TABLE IF EXISTS workspace_layouts;
DROP TABLE IF EXISTS partida_schedules;
DROP TABLE IF EXISTS cubicacion_attachments;
DROP TABLE IF EXISTS offer_digital_signatures;
""");
    }

    /// <summary>
    /// Rows inserted into mediciones without links default to an empty item_id and
    /// cubicacion_row_id and a zona_offset of -1. Both link columns are indexed for per-item and
    /// per-row lookups.
    /// </summary>
    internal static void Migration016_ZonasYMediciones(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS zonas (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mediciones (
    id              TEXT NOT NULL PRIMARY KEY,
    item_id         TEXT NOT NULL DEFAULT '',
    cubicacion_row_id TEXT NOT NULL DEFAULT '',
    zona_offset     INTEGER NOT NULL DEFAULT -1,
    sort_order      INTEGER NOT NULL DEFAULT 0,
    json            TEXT NOT NULL,
    updated_at      TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_mediciones_item_id ON mediciones(item_id);
CREATE INDEX IF NOT EXISTS idx_mediciones_cubicacion_row_id ON mediciones(cubicacion_row_id);
""");
    }

    /// <summary>
    /// cubicacion_sc holds many named rows, indexed by nombre. cubicacion_sc_config is limited by
    /// CHECK (id = 1) to a single configuration row.
    /// </summary>
    internal static void Migration017_CubicacionSC(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS cubicacion_sc (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    nombre      TEXT NOT NULL DEFAULT '',
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS cubicacion_sc_config (
    id          INTEGER PRIMARY KEY CHECK (id = 1),
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_cubicacion_sc_nombre ON cubicacion_sc(nombre);
""");
    }

    /// <summary>
    /// Adds antecedentes_tecnicos as a plain id, json and updated_at table with no index beyond its
    /// key.
    /// </summary>
    internal static void Migration018_AntecedentesTecnicos(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS antecedentes_tecnicos (
    id         TEXT NOT NULL PRIMARY KEY,
    json       TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// codigo and tipo both default to '' and are indexed for lookups, but neither is unique.
    /// </summary>
    internal static void Migration019_ConjuntosElectricos(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS conjuntos_electricos (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    codigo      TEXT NOT NULL DEFAULT '',
    nombre      TEXT NOT NULL DEFAULT '',
    tipo        TEXT NOT NULL DEFAULT '',
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_conjuntos_codigo ON conjuntos_electricos(codigo);
CREATE INDEX IF NOT EXISTS idx_conjuntos_tipo ON conjuntos_electricos(tipo);
""");
    }

    /// <summary>
    /// cubicacion_recursos and cubicacion_zona_cantidades carry item_id and sort_order for per-item
    /// ordered reads, and the zone and valuation tables point back through recurso_id.
    /// partida_apu_vinculos is keyed by item_id, so each item links to at most one apu_id; the
    /// apu_id index serves the reverse lookup.
    /// </summary>
    internal static void Migration020_CubicacionComposicion(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS cubicacion_recursos (
    id          TEXT NOT NULL PRIMARY KEY,
    item_id     TEXT NOT NULL DEFAULT '',
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_cubicacion_recursos_item ON cubicacion_recursos(item_id);

CREATE TABLE IF NOT EXISTS cubicacion_zona_cantidades (
    id          TEXT NOT NULL PRIMARY KEY,
    recurso_id  TEXT NOT NULL DEFAULT '',
    item_id     TEXT NOT NULL DEFAULT '',
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_cubicacion_zona_recurso ON cubicacion_zona_cantidades(recurso_id);
CREATE INDEX IF NOT EXISTS idx_cubicacion_zona_item ON cubicacion_zona_cantidades(item_id);

CREATE TABLE IF NOT EXISTS cubicacion_valorizaciones (
    id          TEXT NOT NULL PRIMARY KEY,
    recurso_id  TEXT NOT NULL DEFAULT '',
    item_id     TEXT NOT NULL DEFAULT '',
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_cubicacion_valorizacion_recurso ON cubicacion_valorizaciones(recurso_id);

CREATE TABLE IF NOT EXISTS partida_apu_vinculos (
    item_id     TEXT NOT NULL PRIMARY KEY,
    apu_id      TEXT NOT NULL DEFAULT '',
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_partida_apu_apu ON partida_apu_vinculos(apu_id);
""");
    }

    /// <summary>
    /// occurred_at is a text column with an index, so ordering or range queries on it compare
    /// strings.
    /// </summary>
    internal static void Migration021_ProjectAuditLog(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS project_audit_log (
    id          TEXT NOT NULL PRIMARY KEY,
    occurred_at TEXT NOT NULL DEFAULT '',
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_project_audit_occurred ON project_audit_log(occurred_at);
""");
    }

    /// <summary>
    /// Fills CubicacionRowId into stored cell comments that lack one. It maps each comment's
    /// VisualRow, a position within its item's cubicacion rows, to the id of the row at that
    /// position.
    /// </summary>
    internal static void Migration022_CubicacionCellCommentsRowId(SqliteConnection connection, SqliteTransaction transaction)
    {
        // The step does nothing if either table is missing, so it can run on databases that never
        // had cell comments.
        if (!SqliteStoreHelpers.TableExists(connection, "cubicacion_cell_comments") ||
            !SqliteStoreHelpers.TableExists(connection, "cubicacion"))
        {
            return;
        }

        // Maps each item_id to its cubicacion row ids in display order. Keys compare without
        // regard to case, so a comment with ItemId "p1" finds the rows stored under "P1".
        var rowIdsPerPartida = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Ordering by sort_order, then id, fixes each row's position. For example, rows a
            // (sort_order 1) and b (sort_order 2) give the list [a, b], so position 0 is a and
            // position 1 is b.
            command.CommandText = "SELECT id, item_id FROM cubicacion ORDER BY sort_order, id;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var rowId = reader.GetString(0);
                // Rows with a NULL item_id are grouped under the empty string, which is also the
                // key used for comments whose ItemId is null.
                var itemId = reader.IsDBNull(1) ? "" : reader.GetString(1);
                if (!rowIdsPerPartida.TryGetValue(itemId, out var rows))
                {
                    rows = [];
                    rowIdsPerPartida[itemId] = rows;
                }

                rows.Add(rowId);
            }
        }

        // Rewrites are collected first, so the UPDATE runs only after the reader over
        // cubicacion_cell_comments has been disposed.
        var rewrites = new List<(string Id, string Json)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT id, json FROM cubicacion_cell_comments;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var commentId = reader.GetString(0);
                var json = reader.GetString(1);
                // Malformed JSON makes Deserialize throw, and the exception propagates out of this
                // step.
                var comment = System.Text.Json.JsonSerializer.Deserialize<CubicacionCellCommentRow>(json, SqliteStoreHelpers.JsonOptions);
                // Comments that already have a row id are left as stored, so running the step
                // again changes nothing for them.
                if (comment is null || !string.IsNullOrWhiteSpace(comment.CubicacionRowId))
                {
                    continue;
                }

                // Only positions inside the item's list are mapped. With the list [a, b],
                // VisualRow 1 becomes b, while VisualRow 2 or -1, or an ItemId with no cubicacion
                // rows, leaves the comment unchanged.
                if (rowIdsPerPartida.TryGetValue(comment.ItemId ?? "", out var rowsForPartida) &&
                    comment.VisualRow >= 0 &&
                    comment.VisualRow < rowsForPartida.Count)
                {
                    comment.CubicacionRowId = rowsForPartida[comment.VisualRow];
                    // Only the json column is rewritten. The re-serialized comment carries the new
                    // CubicacionRowId together with the fields it was read with.
                    rewrites.Add((commentId, System.Text.Json.JsonSerializer.Serialize(comment, SqliteStoreHelpers.JsonOptions)));
                }
            }
        }

        // With nothing to rewrite, no update command is created.
        if (rewrites.Count == 0)
        {
            return;
        }

        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        // Prepare compiles the statement once. The loop below then reuses it, setting new
        // parameter values for each comment.
        updateCommand.CommandText = "UPDATE cubicacion_cell_comments SET json = $json WHERE id = $id;";
        updateCommand.Parameters.Add("$json", SqliteType.Text);
        updateCommand.Parameters.Add("$id", SqliteType.Text);
        updateCommand.Prepare();
        foreach (var (id, json) in rewrites)
        {
            updateCommand.Parameters["$json"].Value = json;
            updateCommand.Parameters["$id"].Value = id;
            updateCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds hoja_cubicacion as an id, sort_order, json and updated_at table.
    /// </summary>
    internal static void Migration023_HojaCubicacion(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS hoja_cubicacion (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// Adds solicitudes with the same id, sort_order, json and updated_at layout.
    /// </summary>
    internal static void Migration024_Solicitudes(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS solicitudes (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// The four columns must exist before the two UPDATE statements below reference them.
    /// </summary>
    internal static void Migration025_MatClpMoClpColumns(SqliteConnection connection, SqliteTransaction transaction)
    {
        // mat_clp / mo_clp: precio unitario en pesos CLP (paralelo a mat_uf /
        // mo_uf). Sin valor se deja 0.
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "mat_clp", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "materiales", "mo_clp", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "cubicacion", "mat_clp", "REAL NOT NULL DEFAULT 0");
        SqliteMigratorHelpers.AddColumnIfMissing(connection, transaction, "cubicacion", "mo_clp", "REAL NOT NULL DEFAULT 0");

        // Backfill: si algún JSON ya tenia MatClp/MoClp, reescribe las
        // columnas planas desde el JSON.
        SqliteMigratorHelpers.Execute(connection, transaction, """
UPDATE materiales
SET mat_clp = COALESCE(CAST(json_extract(json, '$.MatClp') AS REAL), 0),
    mo_clp  = COALESCE(CAST(json_extract(json, '$.MoClp') AS REAL), 0)
WHERE mat_clp = 0 AND mo_clp = 0;
""");
        // Only rows whose mat_clp and mo_clp are both 0 are touched, and a key missing from the
        // JSON makes json_extract return NULL, which COALESCE turns into 0. For example, json
        // {"MatClp": 1500} yields mat_clp 1500 and mo_clp 0, while a row already holding mo_clp
        // 300 is not changed.
        SqliteMigratorHelpers.Execute(connection, transaction, """
UPDATE cubicacion
SET mat_clp = COALESCE(CAST(json_extract(json, '$.MatClp') AS REAL), 0),
    mo_clp  = COALESCE(CAST(json_extract(json, '$.MoClp') AS REAL), 0)
WHERE mat_clp = 0 AND mo_clp = 0;
""");
    }

    /// <summary>
    /// Creates three id, sort_order, json and updated_at tables for direct labour, indirect labour
    /// and operating expenses.
    /// </summary>
    internal static void Migration026_MoDotacionGastosOperacionales(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS mo_directa (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS mo_indirecta (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS gastos_operacionales (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// CHECK (id = 1) keeps epp_config to a single configuration row.
    /// </summary>
    internal static void Migration027_EppBudget(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS epp_config (
    id          INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// Adds mo_projection_tasks with the shared id, sort_order, json and updated_at layout.
    /// </summary>
    internal static void Migration028_MoProjectionTasks(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS mo_projection_tasks (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// Adds negotiated_discounts with the same layout.
    /// </summary>
    internal static void Migration029_NegotiatedDiscounts(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS negotiated_discounts (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// closing_policy is another single-row table, enforced by CHECK (id = 1).
    /// </summary>
    internal static void Migration030_ClosingPolicy(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS closing_policy (
    id          INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// Adds staffing_plan with the shared id, sort_order, json and updated_at layout.
    /// </summary>
    internal static void Migration031_StaffingPlan(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS staffing_plan (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }

    /// <summary>
    /// These contract tables store their record in json_data, and contracts keeps its timestamp in
    /// updated_utc, unlike the json and updated_at pair used elsewhere. Every child table carries a
    /// contract_id with an index for per-contract lookups.
    /// </summary>
    internal static void Migration032_Contracts(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS contracts (
    id              TEXT NOT NULL PRIMARY KEY,
    project_path    TEXT NOT NULL,
    visible_number  TEXT NOT NULL,
    status          INTEGER NOT NULL DEFAULT 0,
    updated_utc     TEXT NOT NULL,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contracts_project_path ON contracts(project_path);
CREATE INDEX IF NOT EXISTS ix_contracts_visible_number ON contracts(visible_number);

CREATE TABLE IF NOT EXISTS contract_parties (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    role            INTEGER NOT NULL DEFAULT 0,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_parties_contract_id ON contract_parties(contract_id);

CREATE TABLE IF NOT EXISTS contract_milestones (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    code            TEXT NOT NULL,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_milestones_contract_id ON contract_milestones(contract_id);

CREATE TABLE IF NOT EXISTS contract_scope_links (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    scope_type      TEXT NOT NULL,
    ref_id          TEXT NOT NULL,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_scope_links_contract_id ON contract_scope_links(contract_id);

CREATE TABLE IF NOT EXISTS contract_documents (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    doc_type        TEXT NOT NULL,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_documents_contract_id ON contract_documents(contract_id);

CREATE TABLE IF NOT EXISTS contract_versions (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    version_number  INTEGER NOT NULL DEFAULT 0,
    is_approved     INTEGER NOT NULL DEFAULT 0,
    hash            TEXT NOT NULL DEFAULT '',
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_versions_contract_id ON contract_versions(contract_id);

CREATE TABLE IF NOT EXISTS contract_audit (
    id              TEXT NOT NULL PRIMARY KEY,
    contract_id     TEXT NOT NULL,
    action          TEXT NOT NULL,
    actor           TEXT NOT NULL,
    utc_ts          TEXT NOT NULL,
    json_data       TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_contract_audit_contract_id ON contract_audit(contract_id);
""");
    }

    /// <summary>
    /// estados_pago_mes is a separate table from estados_pago in Migration014. It adds anio, mes
    /// and estado columns, defaulting to 0, 0 and '' for rows inserted without them.
    /// </summary>
    internal static void Migration033_EstadosPago(SqliteConnection connection, SqliteTransaction transaction)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS estados_pago_mes (
    id          TEXT NOT NULL PRIMARY KEY,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    anio        INTEGER NOT NULL DEFAULT 0,
    mes         INTEGER NOT NULL DEFAULT 0,
    estado      TEXT NOT NULL DEFAULT '',
    json        TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);
""");
    }
}
