using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

internal static class SqliteMigratorHelpers
{
    /// <summary>
    /// Does nothing when the table is absent or already has the column, so it can be run
    /// repeatedly. The definition is inserted verbatim after the quoted column name.
    /// </summary>
    internal static void AddColumnIfMissing(SqliteConnection connection, SqliteTransaction transaction, string table, string column, string definition)
    {
        if (!TableExists(connection, table, transaction)) return;
        if (ColumnExists(connection, table, column, transaction)) return;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"ALTER TABLE {QuoteIdentifier(table)} ADD COLUMN {QuoteIdentifier(column)} {definition};";
        command.ExecuteNonQuery();
    }

    internal static bool ColumnExists(SqliteConnection connection, string table, string column, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + QuoteIdentifier(table) + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info holds the column name, and the match ignores case.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    internal static bool TableExists(SqliteConnection connection, string table, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        // The table name is bound as a parameter here rather than quoted into the SQL.
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
    }

    internal static string ExecuteScalarText(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = command.ExecuteScalar();
        // A NULL result or no row at all comes back as empty text.
        return value == null || value == DBNull.Value ? "" : Convert.ToString(value) ?? "";
    }

    internal static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    internal static int GetUserVersion(SqliteConnection connection)
    {
        // This command has no transaction set, so it has to run while the connection has none
        // open.
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        var value = command.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
    }

    internal static void SetUserVersion(SqliteConnection connection, int version, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA user_version = {version};";
        command.ExecuteNonQuery();
    }

    internal static string QuoteIdentifier(string identifier)
    {
        // Only letters, digits and underscores are accepted, so 'mo_directa' becomes "mo_directa"
        // while 'a b' or 'x;' throw ArgumentException.
        if (identifier.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
            throw new ArgumentException("Identificador SQLite inválido: " + identifier, nameof(identifier));
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
