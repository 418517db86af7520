/*
 * Upserts operating-expense rows into gastos_operacionales within the caller's transaction, keyed
 * by id, with the list position stored as sort_order. Nothing is deleted, so rows absent from the
 * list stay in the table.
 */
namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;

internal static class SqliteGastoOperacionalStore
{
    internal static void Save(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<GastoOperacionalRow> rows,
        string now)
    {
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO gastos_operacionales (id, sort_order, json, updated_at)
VALUES ($id, $sort_order, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    sort_order = excluded.sort_order,
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        SqliteStoreHelpers.AddCommonParameters(insert, "$id", "$sort_order", "$json", "$updated_at");
        insert.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                // A blank id is replaced by a new 32-digit GUID and written back onto the caller's
                // object, so saving the same list again updates that row instead of inserting
                // another.
                row.Id = Guid.NewGuid().ToString("N");
            }

            SqliteStoreHelpers.SetCommonParameters(insert, row.Id, i, row, now);
            insert.ExecuteNonQuery();
        }
    }
}
