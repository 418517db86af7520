/*
 * Upserts itemizado rows within the caller's transaction, keyed by id. Each row is stored as JSON,
 * and item, descripcion, unidad, cantidad and es_titulo are also written as separate columns. Rows
 * without an id get a new GUID written back onto the object, and nothing is deleted, so rows
 * absent from the list remain.
 */
namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;

internal static class SqliteItemizadoStore
{
    internal static void Save(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<ItemizadoRow> rows,
        string now)
    {
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO itemizado (id, sort_order, item, descripcion, unidad, cantidad, es_titulo, json, updated_at)
VALUES ($id, $sort_order, $item, $descripcion, $unidad, $cantidad, $es_titulo, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    sort_order = excluded.sort_order,
    item = excluded.item,
    descripcion = excluded.descripcion,
    unidad = excluded.unidad,
    cantidad = excluded.cantidad,
    es_titulo = excluded.es_titulo,
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        // The shared helper adds the id, sort_order, json and updated_at parameters, and the
        // table-specific ones are added after it, all before Prepare.
        SqliteStoreHelpers.AddCommonParameters(insert, "$id", "$sort_order", "$json", "$updated_at");
        insert.Parameters.Add("$item", SqliteType.Text);
        insert.Parameters.Add("$descripcion", SqliteType.Text);
        insert.Parameters.Add("$unidad", SqliteType.Text);
        insert.Parameters.Add("$cantidad", SqliteType.Real);
        insert.Parameters.Add("$es_titulo", SqliteType.Integer);
        insert.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                row.Id = Guid.NewGuid().ToString("N");
            }

            SqliteStoreHelpers.SetCommonParameters(insert, row.Id, i, row, now);
            // Null text fields are written as empty strings, so this method never stores NULL in
            // these columns.
            insert.Parameters["$item"].Value = row.Item ?? "";
            insert.Parameters["$descripcion"].Value = row.Descripcion ?? "";
            insert.Parameters["$unidad"].Value = row.Unidad ?? "";
            // Cantidad is cast to double for the REAL column, and the es_titulo flag is stored as
            // 1 or 0.
            insert.Parameters["$cantidad"].Value = (double)row.Cantidad;
            insert.Parameters["$es_titulo"].Value = row.EsTitulo ? 1 : 0;
            insert.ExecuteNonQuery();
        }
    }
}
