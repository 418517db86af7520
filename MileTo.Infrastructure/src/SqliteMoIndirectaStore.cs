/*
 * Upserts mo_indirecta rows by id inside the caller's transaction, preparing the statement once
 * and rebinding it for each row. The list index becomes sort_order, so the first row stores 0;
 * rows not passed in stay in the table untouched.
 */
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteMoIndirectaStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, List<MoIndirectaRow> rows, string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO mo_indirecta (id, sort_order, json, updated_at)
VALUES ($id, $sort_order, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    sort_order = excluded.sort_order,
    json = excluded.json,
    updated_at = excluded.updated_at;";
        SqliteStoreHelpers.AddCommonParameters(command, "$id", "$sort_order", "$json", "$updated_at");
        command.Prepare();

        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Rows without an Id get a fresh GUID in "N" format, which is stored back on the row
            // object before the write.
            if (string.IsNullOrWhiteSpace(row.Id)) row.Id = Guid.NewGuid().ToString("N");
            SqliteStoreHelpers.SetCommonParameters(command, row.Id, index, row, now);
            command.ExecuteNonQuery();
        }
    }
}
