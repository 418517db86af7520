/*
 * Keeps a single closing-policy selection as JSON in a one-row table pinned to id 1, and reads it
 * back. Save runs inside the caller's transaction. Load falls back to the default selection
 * whenever no usable value is stored.
 */
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteClosingPolicyStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, ClosingPolicySelection? data, string now)
    {
        // A null selection is saved as the default, so a later Load returns that same default.
        var payload = data ?? ClosingPolicySelection.Default();
        var json = System.Text.Json.JsonSerializer.Serialize(payload, SqliteStoreHelpers.JsonOptions);

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO closing_policy (id, json, updated_at)
            VALUES (1, $json, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        cmd.Parameters.AddWithValue("$json", json);
        cmd.Parameters.AddWithValue("$updated_at", now);
        cmd.ExecuteNonQuery();
    }

    internal static ClosingPolicySelection Load(SqliteConnection connection)
    {
        // A database without the table yields the default instead of a query error.
        if (!SqliteStoreHelpers.TableExists(connection, "closing_policy"))
        {
            return ClosingPolicySelection.Default();
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM closing_policy WHERE id = 1;";
        var raw = cmd.ExecuteScalar();
        // A missing row or a NULL json column both fall back to the default.
        if (raw is null or DBNull)
        {
            return ClosingPolicySelection.Default();
        }

        // The stored JSON text "null" deserializes to null, which the trailing ?? also maps to the
        // default.
        return System.Text.Json.JsonSerializer.Deserialize<ClosingPolicySelection>(Convert.ToString(raw) ?? "{}", SqliteStoreHelpers.JsonOptions)
            ?? ClosingPolicySelection.Default();
    }
}
