/*
 * Upserts APU rows and item-to-APU link rows into SQLite within a transaction that the caller
 * opens and commits. Each method builds one parameterized command, prepares it once and rebinds
 * its parameters for each row. Each stored row gets a few plain columns plus a JSON copy of the
 * whole row object. Every row written in one call shares the same `now` timestamp string.
 */
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteApuStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, List<ApuRow> rows, string now)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // ON CONFLICT(id) turns a re-save of an existing id into an update of every column except
        // id, so saving the same list twice leaves one record per id.
        cmd.CommandText = """
            INSERT INTO apu (id, sort_order, item_id, descripcion, unidad, precio_unit_uf, estado, fuente_precio, proveedor, fecha_precio, json, updated_at)
            VALUES ($id, $sort_order, $item_id, $descripcion, $unidad, $precio_unit_uf, $estado, $fuente_precio, $proveedor, $fecha_precio, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                item_id = excluded.item_id,
                descripcion = excluded.descripcion,
                unidad = excluded.unidad,
                precio_unit_uf = excluded.precio_unit_uf,
                Estado = excluded.Estado,
                fuente_precio = excluded.fuente_precio,
                proveedor = excluded.proveedor,
                fecha_precio = excluded.fecha_precio,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.Add("$id", SqliteType.Text);
        cmd.Parameters.Add("$sort_order", SqliteType.Integer);
        cmd.Parameters.Add("$item_id", SqliteType.Text);
        cmd.Parameters.Add("$descripcion", SqliteType.Text);
        cmd.Parameters.Add("$unidad", SqliteType.Text);
        cmd.Parameters.Add("$precio_unit_uf", SqliteType.Real);
        cmd.Parameters.Add("$estado", SqliteType.Text);
        cmd.Parameters.Add("$fuente_precio", SqliteType.Text);
        cmd.Parameters.Add("$proveedor", SqliteType.Text);
        cmd.Parameters.Add("$fecha_precio", SqliteType.Text);
        cmd.Parameters.Add("$json", SqliteType.Text);
        cmd.Parameters.Add("$updated_at", SqliteType.Text);
        // The parameters are declared with their types before Prepare, so the single compiled
        // statement is reused for every row and only the values change.
        cmd.Prepare();

        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // A blank id is replaced by a new 32-character hex GUID that is written back onto the
            // row object, so the caller keeps the stored id and the JSON below contains it.
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                row.Id = Guid.NewGuid().ToString("N");
            }

            cmd.Parameters["$id"].Value = row.Id;
            // The sort order is the row's position in the list, so reading by sort_order restores
            // the caller's order; for example, the third row gets 2.
            cmd.Parameters["$sort_order"].Value = index;
            cmd.Parameters["$item_id"].Value = row.ItemId ?? "";
            cmd.Parameters["$descripcion"].Value = row.Descripcion ?? "";
            cmd.Parameters["$unidad"].Value = row.Unidad ?? "";
            // SQLite REAL holds a double, so the price is converted and may not keep every digit
            // the original value carries.
            cmd.Parameters["$precio_unit_uf"].Value = (double)row.PrecioUnitUf;
            cmd.Parameters["$estado"].Value = row.Estado ?? "OK";
            cmd.Parameters["$fuente_precio"].Value = row.FuentePrecio ?? "";
            cmd.Parameters["$proveedor"].Value = row.Proveedor ?? "";
            // An unset date (DateTime.MinValue) is stored as today's date in yyyy-MM-dd form; the
            // row object and its JSON keep the original value.
            cmd.Parameters["$fecha_precio"].Value = (row.FechaPrecio == DateTime.MinValue ? DateTime.Today : row.FechaPrecio).ToString("yyyy-MM-dd");
            // The row is serialized after its id was filled in, so the JSON and the id column
            // agree.
            cmd.Parameters["$json"].Value = System.Text.Json.JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            cmd.Parameters["$updated_at"].Value = now;
            cmd.ExecuteNonQuery();
        }
    }

    internal static void SaveVinculos(SqliteConnection connection, SqliteTransaction transaction, List<PartidaApuVinculoRow> rows, string now)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // item_id is the conflict key, so each item has at most one link, and a later row for the
        // same item overwrites an earlier one, even within one call.
        cmd.CommandText = """
            INSERT INTO partida_apu_vinculos (item_id, apu_id, json, updated_at)
            VALUES ($item_id, $apu_id, $json, $updated_at)
            ON CONFLICT(item_id) DO UPDATE SET
                apu_id = excluded.apu_id,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.Add("$item_id", SqliteType.Text);
        cmd.Parameters.Add("$apu_id", SqliteType.Text);
        cmd.Parameters.Add("$json", SqliteType.Text);
        cmd.Parameters.Add("$updated_at", SqliteType.Text);
        cmd.Prepare();

        foreach (var row in rows)
        {
            // Rows without an item id have no key to store under, so they are skipped silently
            // rather than failing.
            if (string.IsNullOrWhiteSpace(row.ItemId))
            {
                continue;
            }

            cmd.Parameters["$item_id"].Value = row.ItemId;
            cmd.Parameters["$apu_id"].Value = row.ApuId ?? "";
            cmd.Parameters["$json"].Value = System.Text.Json.JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            cmd.Parameters["$updated_at"].Value = now;
            cmd.ExecuteNonQuery();
        }
    }
}
