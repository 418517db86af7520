/*
 * Persists a single EppBudgetData object as JSON in one fixed row (id 1) of epp_config. Save
 * upserts that row inside the caller's transaction, and Load reads it back without a transaction,
 * returning the default budget when the table, the row or its value is missing.
 */
namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;
using System.Text.Json;

internal static class SqliteEppStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, EppBudgetData data, string now)
    {
        // A null argument is saved as the default budget, so the row holds an object rather than a
        // JSON null.
        data ??= EppBudgetData.Default();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Upserting on id 1 keeps at most one row, and each later save overwrites json and
        // updated_at instead of failing on the primary key.
        cmd.CommandText = """
INSERT INTO epp_config (id, json, updated_at)
VALUES (1, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(data, SqliteStoreHelpers.JsonOptions));
        cmd.Parameters.AddWithValue("$updated_at", now);
        cmd.ExecuteNonQuery();
    }

    internal static EppBudgetData Load(SqliteConnection connection)
    {
        if (!SqliteStoreHelpers.TableExists(connection, "epp_config"))
        {
            return EppBudgetData.Default();
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM epp_config WHERE id = 1;";
        var raw = cmd.ExecuteScalar();
        if (raw == null || raw == DBNull.Value)
        {
            return EppBudgetData.Default();
        }

        // If the stored text deserializes to null, for example the literal null, the default
        // budget is returned instead.
        return JsonSerializer.Deserialize<EppBudgetData>(Convert.ToString(raw) ?? "{}", SqliteStoreHelpers.JsonOptions)
            ?? EppBudgetData.Default();
    }
}
