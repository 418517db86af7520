/*
 * Shared SQLite helpers for the store classes. They cover JSON options for rows kept as serialized
 * text, pruning rows whose keys are no longer current, key/value access to app_meta, and parameter
 * setup for prepared row upserts. Write helpers take the caller's transaction, so their changes
 * commit or roll back together with it. ReadJsonRows, ReadMeta and TableExists run without a
 * transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteStoreHelpers
{
    /// <summary>
    /// Case-insensitive property matching lets stored JSON load even when its casing differs from
    /// the C# properties. Compact output keeps the stored text small.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// After the caller has upserted its current items, this removes every row whose key is not
    /// among currentKeys, so the table ends up holding only those items.
    /// </summary>
    internal static void DeleteMissingKeys(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string keyColumn,
        IEnumerable<string> currentKeys)
    {
        // Blank keys are dropped and the rest are trimmed and compared case-insensitively. For
        // example, currentKeys {" A ", ""} keeps a row keyed "a" and deletes one keyed "B". An
        // empty set deletes every row with a non-null key.
        var keep = new HashSet<string>(
            currentKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var existing = new List<string>();
        var quotedTable = QuoteIdentifier(table);
        var quotedKeyColumn = QuoteIdentifier(keyColumn);

        // All keys are collected and the reader is disposed before any DELETE runs, so deletion
        // never overlaps an open reader on the same connection.
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            cmd.CommandText = $"SELECT {quotedKeyColumn} FROM {quotedTable};";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows with a NULL key never enter the list, so they are never deleted.
                if (!reader.IsDBNull(0))
                    existing.Add(reader.GetString(0));
            }
        }

        using var deleteCmd = connection.CreateCommand();
        deleteCmd.Transaction = transaction;
        deleteCmd.CommandText = $"DELETE FROM {quotedTable} WHERE {quotedKeyColumn} = $key;";
        deleteCmd.Parameters.Add("$key", SqliteType.Text);
        // The command is prepared once, and only $key changes on each iteration.
        deleteCmd.Prepare();

        foreach (var key in existing)
        {
            if (keep.Contains(key))
                continue;

            deleteCmd.Parameters["$key"].Value = key;
            deleteCmd.ExecuteNonQuery();
        }
    }

    private static string QuoteIdentifier(string name)
    {
        // Table and column names can't be bound as parameters, so they are quoted instead. The
        // name is wrapped in double quotes with embedded quotes doubled: my"t becomes "my""t". A
        // null name becomes "".
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The JSON text must be in column 0. A row whose JSON is the literal null deserializes to null
    /// and is skipped.
    /// </summary>
    internal static List<T> ReadJsonRows<T>(SqliteConnection connection, string sql)
    {
        var list = new List<T>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var json = reader.GetString(0);
            var row = JsonSerializer.Deserialize<T>(json, JsonOptions);
            if (row is not null)
                list.Add(row);
        }

        return list;
    }

    internal static void UpsertMeta(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = @"INSERT INTO app_meta (key, value) VALUES ($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    internal static string? ReadMeta(SqliteConnection connection, string key)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_meta WHERE key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        var value = cmd.ExecuteScalar();
        // A missing row and a NULL value both return null.
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Declares four typed parameters with no values under the names the caller passes, so one
    /// prepared command can be reused for many rows.
    /// </summary>
    internal static void AddCommonParameters(
        SqliteCommand cmd,
        string id,
        string sortOrder,
        string json,
        string updatedAt)
    {
        cmd.Parameters.Add(id, SqliteType.Text);
        cmd.Parameters.Add(sortOrder, SqliteType.Integer);
        cmd.Parameters.Add(json, SqliteType.Text);
        cmd.Parameters.Add(updatedAt, SqliteType.Text);
    }

    /// <summary>
    /// Parameters are looked up by the fixed names $id, $sort_order, $json and $updated_at.
    /// AddCommonParameters must therefore have been called with exactly these names first, or the
    /// lookup fails.
    /// </summary>
    internal static void SetCommonParameters<T>(
        SqliteCommand cmd,
        string id,
        int sortOrder,
        T row,
        string now)
    {
        cmd.Parameters["$id"].Value = id;
        cmd.Parameters["$sort_order"].Value = sortOrder;
        cmd.Parameters["$json"].Value = JsonSerializer.Serialize(row, JsonOptions);
        cmd.Parameters["$updated_at"].Value = now;
    }

    internal static bool TableExists(SqliteConnection connection, string table)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        cmd.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    internal static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
