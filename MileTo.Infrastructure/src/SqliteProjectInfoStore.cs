/*
 * Persists a project's header record and its side collections in SQLite and reads them back. The
 * header goes to a single `project_info` row with id 1, holding scalar columns plus the whole row
 * as JSON. Each collection gets its own table of key, JSON and timestamp. `Prepare` stamps the
 * record before saving. `Save` and `SaveCollections` run on the caller's connection and
 * transaction. `Load` returns the header, and `LoadCollections` then refills its lists from their
 * tables.
 */
using System.Data.Common;
using System.Text.Json;

using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteProjectInfoStore
{
    /// <summary>
    /// Creates `data.Proyecto` if it is missing and returns that same instance, so changes made by
    /// later calls appear in `data`.
    /// </summary>
    internal static ProjectInfoRow Prepare(ProjectFileData data, string savedAtUtc)
    {
        data.Proyecto ??= new ProjectInfoRow();
        // A parseable `savedAtUtc` is converted to local time; an unparseable or null string falls
        // back to `AppClock.Now`.
        data.Proyecto.LastSQLiteSavedAt = DateTime.TryParse(savedAtUtc, out var saved) ? saved.ToLocalTime() : AppClock.Now;
        return data.Proyecto;
    }

    /// <summary>
    /// Upserts the one header row. The fixed id 1 in VALUES makes ON CONFLICT overwrite that row
    /// instead of adding another.
    /// </summary>
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, ProjectInfoRow row, string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO project_info (id, nombre, cliente, moneda, estado, ubicacion, fecha_modificacion, carta_presentacion_titulo, carta_presentacion_incluida, herramientas_pct, mermas_pct, apu_costing_mode, riesgo_pct, descuento_pct, iva_pct, incluir_iva_en_total, json, updated_at)
VALUES (1, $nombre, $cliente, $moneda, $estado, $ubicacion, $fecha_modificacion, $carta_presentacion_titulo, $carta_presentacion_incluida, $herramientas_pct, $mermas_pct, $apu_costing_mode, $riesgo_pct, $descuento_pct, $iva_pct, $incluir_iva_en_total, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    nombre = excluded.nombre,
    cliente = excluded.cliente,
    moneda = excluded.moneda,
    Estado = excluded.Estado,
    ubicacion = excluded.ubicacion,
    fecha_modificacion = excluded.fecha_modificacion,
    carta_presentacion_titulo = excluded.carta_presentacion_titulo,
    carta_presentacion_incluida = excluded.carta_presentacion_incluida,
    herramientas_pct = excluded.herramientas_pct,
    mermas_pct = excluded.mermas_pct,
    apu_costing_mode = excluded.apu_costing_mode,
    riesgo_pct = excluded.riesgo_pct,
    descuento_pct = excluded.descuento_pct,
    iva_pct = excluded.iva_pct,
    incluir_iva_en_total = excluded.incluir_iva_en_total,
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        // `DateTime.MinValue` counts as never set and takes the save timestamp `now`. Other values
        // are written as round-trip ISO text in UTC; a value of unspecified kind is treated as
        // local by `ToUniversalTime`.
        var modifiedUtc = row.FechaModificacion == DateTime.MinValue
            ? now
            : row.FechaModificacion.ToUniversalTime().ToString("O");
        // Null text fields get fixed defaults so the columns always hold a value. The JSON column
        // still serializes the row exactly as it is, nulls included.
        command.Parameters.AddWithValue("$nombre", row.Nombre ?? "Proyecto sin nombre");
        command.Parameters.AddWithValue("$cliente", row.Cliente ?? "Cliente sin nombre");
        command.Parameters.AddWithValue("$moneda", row.MonedaPresupuesto ?? "CLP");
        command.Parameters.AddWithValue("$estado", row.EstadoPresupuesto ?? "Borrador");
        command.Parameters.AddWithValue("$ubicacion", row.Ubicacion ?? "");
        command.Parameters.AddWithValue("$fecha_modificacion", modifiedUtc);
        command.Parameters.AddWithValue("$carta_presentacion_titulo", row.OfertaPdf?.PresentationLetterTitle ?? "");
        // When `OfertaPdf` is null the letter counts as included (1); booleans are stored as 1 or
        // 0.
        command.Parameters.AddWithValue("$carta_presentacion_incluida", (row.OfertaPdf?.IncludePresentationLetter ?? true) ? 1 : 0);
        // Percentages are cast to double before binding.
        command.Parameters.AddWithValue("$herramientas_pct", (double)row.HerramientasPct);
        command.Parameters.AddWithValue("$mermas_pct", (double)row.MermasPct);
        command.Parameters.AddWithValue("$apu_costing_mode", string.IsNullOrWhiteSpace(row.ApuCostingMode) ? "CubicacionMasApuComplementarios" : row.ApuCostingMode);
        command.Parameters.AddWithValue("$riesgo_pct", (double)row.RiesgoPct);
        command.Parameters.AddWithValue("$descuento_pct", (double)row.DescuentoPct);
        command.Parameters.AddWithValue("$iva_pct", (double)row.IvaPct);
        command.Parameters.AddWithValue("$incluir_iva_en_total", row.IncluirIvaEnTotal ? 1 : 0);
        // The full row is stored as JSON, and `Load` rebuilds the record from this column only;
        // the scalar columns are not read back in this class.
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions));
        command.Parameters.AddWithValue("$updated_at", now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves eight collections, each to its own table. `partida_workflow` is keyed by `item_id`;
    /// the other seven use `id`.
    /// </summary>
    internal static void SaveCollections(SqliteConnection connection, SqliteTransaction transaction, ProjectInfoRow row, string now)
    {
        UpsertCollection(connection, transaction, "cubicacion_cell_comments", "id", row.CubicacionCellComments, x => x.Id, now);
        UpsertCollection(connection, transaction, "technical_validation_rules", "id", row.TechnicalValidationRules, x => x.Id, now);
        UpsertCollection(connection, transaction, "real_costs", "id", row.RealCosts, x => x.Id, now);
        UpsertCollection(connection, transaction, "partida_workflow", "item_id", row.PartidaWorkflow, x => x.ItemId, now);
        UpsertCollection(connection, transaction, "partida_timeline", "id", row.PartidaTimeline, x => x.Id, now);
        UpsertCollection(connection, transaction, "project_audit_log", "id", row.AuditLog, x => x.Id, now);
        UpsertCollection(connection, transaction, "proactive_alert_rules", "id", row.ProactiveAlertRules, x => x.Id, now);
        UpsertCollection(connection, transaction, "antecedentes_tecnicos", "id", row.AntecedentesTecnicos, x => x.Id, now);
    }

    /// <summary>
    /// Writes each item as key plus JSON, then calls `DeleteMissingKeys` with the keys just
    /// written.
    /// </summary>
    private static void UpsertCollection<T>(SqliteConnection connection, SqliteTransaction transaction, string table, string pkColumn, List<T> rows, Func<T, string> getKey, string now)
    {
        // An empty list skips the insert and hands `DeleteMissingKeys` an empty key set.
        if (rows.Count == 0)
        {
            SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, table, pkColumn, Enumerable.Empty<string>());
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
INSERT INTO {table} ({pkColumn}, json, updated_at)
VALUES ($pk, $json, $updated_at)
ON CONFLICT({pkColumn}) DO UPDATE SET
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        command.Parameters.Add("$pk", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        // The command is prepared once, and only the parameter values change for each item.
        command.Prepare();

        var valid = new List<string>(rows.Count);
        foreach (var row in rows)
        {
            // Items with a null or blank key are neither written nor counted as present. For keys
            // "a", " ", "b", rows a and b are upserted and `valid` is [a, b].
            var pk = getKey(row) ?? "";
            if (string.IsNullOrWhiteSpace(pk))
                continue;
            valid.Add(pk);
            // A key that appears twice is upserted twice, so the later item's JSON wins.
            command.Parameters["$pk"].Value = pk;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }

        SqliteStoreHelpers.DeleteMissingKeys(connection, transaction, table, pkColumn, valid);
    }

    /// <summary>
    /// Runs outside any transaction. Returns null when no row exists or its json is NULL.
    /// </summary>
    internal static ProjectInfoRow? Load(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM project_info WHERE id = 1;";
        var value = command.ExecuteScalar();
        if (value is null || value == DBNull.Value)
            return null;
        // If the value converts to null, "{}" is parsed instead.
        return JsonSerializer.Deserialize<ProjectInfoRow>(Convert.ToString(value) ?? "{}", SqliteStoreHelpers.JsonOptions);
    }

    /// <summary>
    /// Replaces each list wholesale with its table's contents, discarding whatever the deserialized
    /// JSON held. Rows come back in the order SQLite returns them, since the queries have no ORDER
    /// BY.
    /// </summary>
    internal static void LoadCollections(SqliteConnection connection, ProjectInfoRow row)
    {
        row.CubicacionCellComments = SqliteStoreHelpers.ReadJsonRows<CubicacionCellCommentRow>(connection, "SELECT json FROM cubicacion_cell_comments;");
        row.TechnicalValidationRules = SqliteStoreHelpers.ReadJsonRows<TechnicalValidationRuleRow>(connection, "SELECT json FROM technical_validation_rules;");
        row.RealCosts = SqliteStoreHelpers.ReadJsonRows<RealCostRow>(connection, "SELECT json FROM real_costs;");
        row.PartidaWorkflow = SqliteStoreHelpers.ReadJsonRows<PartidaWorkflowRow>(connection, "SELECT json FROM partida_workflow;");
        row.PartidaTimeline = SqliteStoreHelpers.ReadJsonRows<PartidaChangeTimelineRow>(connection, "SELECT json FROM partida_timeline;");
        row.AuditLog = SqliteStoreHelpers.ReadJsonRows<ProjectAuditEntryRow>(connection, "SELECT json FROM project_audit_log;");
        // Only the audit log is reordered, by `OccurredAt`. `OrderBy` is stable, so entries with
        // equal times keep their read order.
        if (row.AuditLog.Count > 1)
            row.AuditLog = row.AuditLog.OrderBy(x => x.OccurredAt).ToList();
        row.ProactiveAlertRules = SqliteStoreHelpers.ReadJsonRows<ProactiveAlertRuleRow>(connection, "SELECT json FROM proactive_alert_rules;");
        row.AntecedentesTecnicos = SqliteStoreHelpers.ReadJsonRows<AntecedenteTecnicoRow>(connection, "SELECT json FROM antecedentes_tecnicos;");
    }
}
