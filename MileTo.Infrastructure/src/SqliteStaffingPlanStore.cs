/*
 * Upserts staffing roles into staffing_plan inside the caller's transaction, keyed by id, with the
 * list position as sort_order and the whole row stored as JSON.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Persistencia SQLite de dotación en <see cref="ProjectDataStore"/> — vertical
/// slice incremental sobre el patrón establecido con cubicación, plantillas,
/// project_info.
/// </summary>
internal static class SqliteStaffingPlanStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, List<StaffingRoleRow> rows, string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO staffing_plan (id, sort_order, json, updated_at)
            VALUES ($id, $sort_order, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                sort_order = excluded.sort_order,
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        // These parameter names must match the placeholders in the SQL above, because
        // SetCommonParameters fills them by the same helper convention.
        SqliteStoreHelpers.AddCommonParameters(command, "$id", "$sort_order", "$json", "$updated_at");
        command.Prepare();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (string.IsNullOrWhiteSpace(row.Id))
            {
                // A blank id gets a new GUID on the row itself before serialization, so the
                // caller's object keeps it.
                row.Id = Guid.NewGuid().ToString("N");
            }

            // Passing i as the sort position makes the stored order follow the list order.
            SqliteStoreHelpers.SetCommonParameters(command, row.Id, i, row, now);
            command.ExecuteNonQuery();
        }
    }
}
