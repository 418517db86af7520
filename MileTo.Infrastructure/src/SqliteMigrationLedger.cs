namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;

/// <summary>
/// Records applied schema versions and handles the safety copies made before an upgrade.
/// </summary>
internal static class SqliteMigrationLedger
{
    // Detecta en qué schema quedó un proyecto sin tabla schema_migrations
    // (creado por builds anteriores a esta mejora, sin control de versión).
    internal static int DetectLegacySchemaVersion(SqliteConnection connection)
    {
        // A file with no project tables is a new database at version 0.
        if (!HasAnyProjectTable(connection))
        {
            return 0;
        }

        // Cada escalón de migración creó una tabla nueva, así que basta con
        // buscar desde el más reciente hacia atrás y devolver la primera que exista
        // en vez de ir bajando de a uno.
        if (SqliteMigratorHelpers.TableExists(connection, "ordenes_cambio", null)) return 4;
        if (SqliteMigratorHelpers.TableExists(connection, "apu", null)) return 3;
        if (SqliteMigratorHelpers.TableExists(connection, "versiones", null)) return 2;
        if (SqliteMigratorHelpers.TableExists(connection, "project_info", null)) return 1;
        return 0;
    }

    /// <summary>
    /// Counts user tables only; SQLite's internal sqlite_ tables and the ledger itself are left
    /// out, so a file holding only the ledger still counts as empty.
    /// </summary>
    internal static bool HasAnyProjectTable(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'table'
  AND name NOT LIKE 'sqlite_%'
  AND name <> 'schema_migrations';
""";
        var count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        return count > 0;
    }

    /// <summary>
    /// Records every step up to the detected version, in ascending order, in a single transaction;
    /// any failure rolls back and rethrows.
    /// </summary>
    internal static void BackfillMigrationLedger(
        SqliteConnection connection,
        int currentVersion,
        IEnumerable<(int Version, string Name)> steps)
    {
        using var tx = connection.BeginTransaction();
        try
        {
            CreateMigrationLedger(connection, tx);
            var ordered = steps.Where(x => x.Version <= currentVersion).OrderBy(x => x.Version).ToList();
            foreach (var step in ordered)
            {
                RecordMigration(connection, tx, step.Version, $"{step.Name} (detectada desde base antigua)");
            }

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to call on every open.
    /// </summary>
    internal static void CreateMigrationLedger(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        SqliteMigratorHelpers.Execute(connection, transaction, """
CREATE TABLE IF NOT EXISTS schema_migrations (
    version INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    applied_at TEXT NOT NULL,
    app_version TEXT NOT NULL,
    note TEXT NOT NULL DEFAULT ''
);
""");
    }

    /// <summary>
    /// Upserts by version, so recording a step again replaces its name, time and note instead of
    /// failing.
    /// </summary>
    internal static void RecordMigration(SqliteConnection connection, SqliteTransaction transaction, int version, string name)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO schema_migrations (version, name, applied_at, app_version, note)
VALUES ($version, $name, $applied_at, $app_version, $note)
ON CONFLICT(version) DO UPDATE SET
    name = excluded.name,
    applied_at = excluded.applied_at,
    app_version = excluded.app_version,
    note = excluded.note;
""";
        cmd.Parameters.AddWithValue("$version", version);
        cmd.Parameters.AddWithValue("$name", name);
        // The "O" format gives a round-trippable ISO 8601 UTC timestamp.
        cmd.Parameters.AddWithValue("$applied_at", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$app_version", ProductVersionInfo.ProductVersionLabel);
        cmd.Parameters.AddWithValue("$note", "Migración automática con PRAGMA user_version.");
        cmd.ExecuteNonQuery();
    }

    internal static void UpsertMetaIfPossible(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        // Solo grabar en app_meta si la tabla ya existe.
        if (!SqliteMigratorHelpers.TableExists(connection, "app_meta", transaction))
        {
            return;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO app_meta (key, value) VALUES ($key, $value)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;
""";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    // Crea un backup preventivo antes de correr la cadena de migraciones.
    // Devuelve la ruta creada o null si no fue posible (BD nueva sin archivo en disco, etc.).
    // Mantiene los últimos 10 backups preventivos de esta migración rotados.
    // Antes de copiar, ejecuta `PRAGMA wal_checkpoint(TRUNCATE)` para volcar y limpiar el WAL.
    // Sin esto, el backup podria quedar SIN las filas recientes (que estan en el -wal sin
    // checkpoint), y si la migracion falla, el restore restaura datos incompletos.
    internal static string? TryCreateMigrationBackup(SqliteConnection connection, int fromVersion, int latestVersion)
    {
        try
        {
            var sourcePath = connection.DataSource;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return null;
            }

            // An empty file has nothing worth copying, so no backup is made.
            if (new FileInfo(sourcePath).Length == 0)
            {
                return null;
            }

            using (var checkpoint = connection.CreateCommand())
            {
                checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                checkpoint.ExecuteNonQuery();
            }

            var backupDirectory = ProductPaths.ProjectBackupDirectory(sourcePath);
            Directory.CreateDirectory(backupDirectory);
            // The name carries both schema versions and a per-second timestamp; with overwrite
            // false, a second backup within the same second throws and ends up returning null.
            var backupPath = Path.Combine(
                backupDirectory,
                $"{Path.GetFileName(sourcePath)}.before_schema_v{fromVersion}_to_v{latestVersion}_{AppClock.Now:yyyyMMdd_HHmmss}.bak");
            File.Copy(sourcePath, backupPath, false);
            // Rotation counts only the upgrade backups in this directory.
            RotateMigrationBackups(backupDirectory, 10);
            return backupPath;
        }
        catch (Exception ex)
        {
            AppLog.Warning("SQLiteMigración", $"No se pudo crear el backup preventivo previo a migrar '{connection.DataSource}'", ex);
            return null;
        }
    }

    /// <summary>
    /// Copies the backup over the live database through the open connection and returns false on
    /// any failure instead of throwing.
    /// </summary>
    internal static bool TryRestoreFromBackup(SqliteConnection targetConnection, string backupPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            {
                return false;
            }

            // Checkpoints the target first so pending WAL pages are not replayed over the restored
            // content.
            using (var checkpoint = targetConnection.CreateCommand())
            {
                checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                checkpoint.ExecuteNonQuery();
            }

            // The backup is opened read-only so the restore cannot modify it.
            var backupConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();

            using var backupConnection = new SqliteConnection(backupConnectionString);
            backupConnection.Open();
            backupConnection.BackupDatabase(targetConnection);
            AppLog.Warning("SQLiteMigración", $"Base de datos '{targetConnection.DataSource}' auto-restaurada desde '{backupPath}' tras abortar migración.", null);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Critical("SQLiteMigración", $"Error al auto-restaurar backup '{backupPath}' sobre '{targetConnection.DataSource}'", ex);
            return false;
        }
    }

    /// <summary>
    /// Keeps the maxBackups newest files by last write time; a file that cannot be deleted is
    /// logged and skipped so rotation never aborts a backup.
    /// </summary>
    private static void RotateMigrationBackups(string directory, int maxBackups)
    {
        var oldBackups = Directory.GetFiles(directory, "*.before_schema_v*.bak")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(maxBackups)
            .ToList();

        foreach (var backup in oldBackups)
        {
            try
            {
                backup.Delete();
            }
            catch (Exception ex)
            {
                AppLog.Warning("SQLiteMigracion", $"No se pudo eliminar el backup antiguo '{backup.FullName}'", ex);
            }
        }
    }
}
