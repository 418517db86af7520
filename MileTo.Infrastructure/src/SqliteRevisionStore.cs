/*
 * Saves budget versions and change orders as upserts keyed by id, inside a transaction the caller
 * owns and commits. Each method prepares one parameterized command and reuses it for every row.
 * Each row gets a few searchable columns plus the whole row serialized as JSON. sort_order is the
 * row's position in the list, and missing ids or numbers are written back onto the in-memory rows.
 * Rows already in a table but absent from the list are not touched here.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Persistencia SQLite de versiones de presupuesto y órdenes de cambio de
/// <see cref="ProjectDataStore"/> — vertical slice incremental sobre el
/// patrón establecido con cubicación, plantillas, project_info.
/// </summary>
internal static class SqliteRevisionStore
{
    /// <summary>
    /// The same now value is written to updated_at for every row, so one save shares a single
    /// timestamp. An empty list executes nothing.
    /// </summary>
    internal static void SaveVersiones(SqliteConnection connection, SqliteTransaction transaction, List<BudgetVersionRow> rows, string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // ON CONFLICT(id) updates the existing row instead of failing, so saving the same list
        // twice still leaves one row per id.
        command.CommandText = """
            INSERT INTO versiones (id, sort_order, codigo, nombre, estado, json, updated_at)
            VALUES ($id, $sort_order, $codigo, $nombre, $estado, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                codigo = excluded.codigo,
                nombre = excluded.nombre,
                Estado = excluded.Estado,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$codigo", SqliteType.Text);
        command.Parameters.Add("$nombre", SqliteType.Text);
        command.Parameters.Add("$estado", SqliteType.Text);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        // Prepared once; only the parameter values change per row.
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                // The id is assigned before serialization, so the JSON column carries the same id
                // as the id column. Format "N" gives 32 hex digits without hyphens.
                row.Id = Guid.NewGuid().ToString("N");
            }

            command.Parameters["$id"].Value = row.Id;
            // Taken from the list index, not from the row. Reordering the list and saving again
            // rewrites sort_order for every row.
            command.Parameters["$sort_order"].Value = i;
            // Null text properties are stored as empty strings rather than as null.
            command.Parameters["$codigo"].Value = row.Codigo ?? "";
            command.Parameters["$nombre"].Value = row.Nombre ?? "";
            command.Parameters["$estado"].Value = row.Estado ?? "";
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }

    internal static void SaveOrdenesCambio(SqliteConnection connection, SqliteTransaction transaction, List<ChangeOrderRow> rows, string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO ordenes_cambio (id, sort_order, numero, titulo, estado, delta_costo_uf, delta_venta_uf, json, updated_at)
            VALUES ($id, $sort_order, $numero, $titulo, $estado, $delta_costo_uf, $delta_venta_uf, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                numero = excluded.numero,
                titulo = excluded.titulo,
                Estado = excluded.Estado,
                delta_costo_uf = excluded.delta_costo_uf,
                delta_venta_uf = excluded.delta_venta_uf,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$sort_order", SqliteType.Integer);
        command.Parameters.Add("$numero", SqliteType.Text);
        command.Parameters.Add("$titulo", SqliteType.Text);
        command.Parameters.Add("$estado", SqliteType.Text);
        command.Parameters.Add("$delta_costo_uf", SqliteType.Real);
        command.Parameters.Add("$delta_venta_uf", SqliteType.Real);
        command.Parameters.Add("$json", SqliteType.Text);
        command.Parameters.Add("$updated_at", SqliteType.Text);
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                row.Id = Guid.NewGuid().ToString("N");
            }

            if (string.IsNullOrWhiteSpace(row.Numero))
            {
                // The fallback number is derived from the list position, so the row at index 4
                // becomes "OC-005". It is written back to the row before serialization, so it also
                // appears in the JSON.
                row.Numero = $"OC-{i + 1:000}";
            }

            command.Parameters["$id"].Value = row.Id;
            command.Parameters["$sort_order"].Value = i;
            command.Parameters["$numero"].Value = row.Numero ?? "";
            command.Parameters["$titulo"].Value = row.Titulo ?? "";
            // A null estado is stored as "Borrador" here, whereas in versiones it becomes "".
            command.Parameters["$estado"].Value = row.Estado ?? "Borrador";
            // The cast feeds the REAL column, while the JSON column keeps the property exactly as
            // the serializer writes it.
            command.Parameters["$delta_costo_uf"].Value = (double)row.DeltaCostoUf;
            command.Parameters["$delta_venta_uf"].Value = (double)row.DeltaVentaUf;
            command.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            command.Parameters["$updated_at"].Value = now;
            command.ExecuteNonQuery();
        }
    }
}
