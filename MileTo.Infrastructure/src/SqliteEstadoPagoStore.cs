/*
 * Stores monthly payment-status rows and one configuration record in the same estados_pago_mes
 * table, telling them apart by the reserved id "config". Save rewrites every month row inside the
 * caller's transaction and then upserts the config row. Load returns the month rows ordered by
 * year and month. LoadConfig reads only the config row and falls back to defaults when the table,
 * the row or valid JSON is missing.
 */
namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;
using System.Text.Json;

internal static class SqliteEstadoPagoStore
{
    /// <summary>
    /// Reserved id of the configuration row; month rows with this id are never written by Save.
    /// </summary>
    internal const string ConfigRowId = "config";

    internal static void Save(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<EstadoPagoMesRow> rows,
        EstadoPagoConfig config,
        string now)
    {
        rows ??= new List<EstadoPagoMesRow>();
        config ??= EstadoPagoConfig.Default();

        // Deleting every month row first makes the table mirror the list exactly, so months
        // dropped from the list disappear; the config row is excluded and is upserted at the end.
        using (var del = connection.CreateCommand())
        {
            del.Transaction = transaction;
            del.CommandText = "DELETE FROM estados_pago_mes WHERE id <> 'config';";
            del.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO estados_pago_mes (id, sort_order, anio, mes, estado, json, updated_at)
VALUES ($id, $sort_order, $anio, $mes, $estado, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    sort_order = excluded.sort_order,
    anio = excluded.anio,
    mes = excluded.mes,
    estado = excluded.estado,
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        // Parameters are created and prepared once, and only their values change for each row and
        // for the final config write.
        insert.Parameters.Add("$id", SqliteType.Text);
        insert.Parameters.Add("$sort_order", SqliteType.Integer);
        insert.Parameters.Add("$anio", SqliteType.Integer);
        insert.Parameters.Add("$mes", SqliteType.Integer);
        insert.Parameters.Add("$estado", SqliteType.Text);
        insert.Parameters.Add("$json", SqliteType.Text);
        insert.Parameters.Add("$updated_at", SqliteType.Text);
        insert.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A row whose id matches "config" in any letter case is skipped, so a month row cannot
            // overwrite the configuration record.
            if (string.Equals(row.Id, ConfigRowId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            insert.Parameters["$id"].Value = row.Id;
            // sort_order is the list index and counts skipped positions, so with a config row at
            // index 1 the next month row is stored with 2.
            insert.Parameters["$sort_order"].Value = i;
            insert.Parameters["$anio"].Value = row.Anio;
            insert.Parameters["$mes"].Value = row.Mes;
            insert.Parameters["$estado"].Value = row.Estado ?? "";
            // The whole row is stored as JSON, and Load rebuilds objects from this column alone;
            // anio, mes and estado are copied out for filtering and ordering.
            insert.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            insert.Parameters["$updated_at"].Value = now;
            insert.ExecuteNonQuery();
        }

        insert.Parameters["$id"].Value = ConfigRowId;
        // The config row reuses the prepared upsert with fixed column values of sort_order -1, mes
        // 0 and an empty estado; only anio and json carry config data.
        insert.Parameters["$sort_order"].Value = -1;
        insert.Parameters["$anio"].Value = config.Anio;
        insert.Parameters["$mes"].Value = 0;
        insert.Parameters["$estado"].Value = "";
        insert.Parameters["$json"].Value = JsonSerializer.Serialize(config, SqliteStoreHelpers.JsonOptions);
        insert.Parameters["$updated_at"].Value = now;
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Reading order comes from anio then mes, not from the saved sort_order, and the config row is
    /// filtered out.
    /// </summary>
    internal static List<EstadoPagoMesRow> Load(SqliteConnection connection)
        => SqliteStoreHelpers.ReadJsonRows<EstadoPagoMesRow>(
            connection,
            "SELECT json FROM estados_pago_mes WHERE id <> 'config' ORDER BY anio, mes;");

    internal static EstadoPagoConfig LoadConfig(SqliteConnection connection)
    {
        if (!SqliteStoreHelpers.TableExists(connection, "estados_pago_mes"))
        {
            return EstadoPagoConfig.Default();
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM estados_pago_mes WHERE id = 'config';";
        var raw = cmd.ExecuteScalar();
        if (raw == null || raw == DBNull.Value)
        {
            return EstadoPagoConfig.Default();
        }

        // Malformed JSON is also turned into defaults here instead of propagating the exception.
        try
        {
            return JsonSerializer.Deserialize<EstadoPagoConfig>(Convert.ToString(raw) ?? "{}", SqliteStoreHelpers.JsonOptions)
                ?? EstadoPagoConfig.Default();
        }
        catch (JsonException)
        {
            return EstadoPagoConfig.Default();
        }
    }
}
