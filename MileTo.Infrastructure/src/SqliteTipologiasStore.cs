/*
 * Stores the building-typology settings as one JSON document in row id 1 of tipologias_edificio.
 * Save creates the table if needed and upserts that row inside the caller's transaction. Load
 * returns the defaults when the table, the row or the parsed object is missing.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteTipologiasStore
{
    internal static void Save(SqliteConnection connection, SqliteTransaction transaction, TipologiasEdificioData data, string now)
    {
        // A null argument stores the defaults rather than failing.
        data ??= TipologiasEdificioData.Default();

        using (var createCmd = connection.CreateCommand())
        {
            createCmd.Transaction = transaction;
            createCmd.CommandText = @"CREATE TABLE IF NOT EXISTS tipologias_edificio (
    id INTEGER PRIMARY KEY,
    json TEXT NOT NULL,
    updated_at TEXT NOT NULL
);";
            createCmd.ExecuteNonQuery();
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // The fixed id 1 makes this a single-row table, and each Save overwrites its json and
        // updated_at.
        cmd.CommandText = @"INSERT INTO tipologias_edificio (id, json, updated_at)
VALUES (1, $json, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    json = excluded.json,
    updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(data, SqliteStoreHelpers.JsonOptions));
        cmd.Parameters.AddWithValue("$updated_at", now);
        cmd.ExecuteNonQuery();
    }

    internal static TipologiasEdificioData Load(SqliteConnection connection)
    {
        // This check runs first because selecting from a table that doesn't exist would throw, for
        // example on a database where Save has never run.
        if (!SqliteStoreHelpers.TableExists(connection, "tipologias_edificio"))
            return TipologiasEdificioData.Default();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM tipologias_edificio WHERE id = 1;";
        var raw = cmd.ExecuteScalar();
        if (raw is null || raw is DBNull)
            return TipologiasEdificioData.Default();

        // The stored text null deserializes to null, which also falls back to the defaults.
        return JsonSerializer.Deserialize<TipologiasEdificioData>(Convert.ToString(raw) ?? "{}", SqliteStoreHelpers.JsonOptions)
            ?? TipologiasEdificioData.Default();
    }
}
