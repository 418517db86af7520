/*
 * Keeps numbered copies of a SQLite project database and restores from them. CreateNumberedBackup
 * checkpoints the WAL and runs quick_check. It then shifts existing copies up one slot, writes a
 * fresh slot 01 through the SQLite online backup API, and rewrites a manifest.
 * GetLatestUsableBackup looks for the lowest-numbered copy that passes quick_check, and
 * RestoreBackup copies such a file over the database. The private helpers clear connection pools
 * and retry deletes and moves, because open handles can keep files locked.
 */
using Microsoft.Data.Sqlite;
using System.IO;

namespace MileTo.Infrastructure;

public static class SQLiteProjectBackup
{
    public static bool IsDatabaseHealthy(string databasePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return false;
            using var connection = OpenReadOnly(databasePath);
            using var command = connection.CreateCommand();
            // quick_check returns the single row 'ok' when it finds no problems, so any other
            // first value counts as unhealthy.
            command.CommandText = "PRAGMA quick_check;";
            var result = Convert.ToString(command.ExecuteScalar());
            return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Open or query failures, such as a file that is not a database, are logged and
            // reported as unhealthy rather than thrown.
            AppLog.Warning("SQLite", "quick_check falló para '" + databasePath + "'", ex);
            return false;
        }
    }

    public static string CreateNumberedBackup(string databasePath, int maxBackups, string reason)
    {
        // Returns an empty string when there is nothing to back up. A non-positive maxBackups
        // falls back to 10 slots.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "";
        if (maxBackups <= 0) maxBackups = 10;
        // Pooled connections are dropped first so that none keeps the file or its WAL open during
        // the checkpoint and rotation.
        SqliteConnection.ClearAllPools();
        // Folds the WAL into the main file and truncates it, so the main file holds all committed
        // data before it is checked.
        CheckpointWal(databasePath);

        // Throwing here leaves existing backups untouched, so a damaged database never pushes a
        // good copy out of the last slot.
        if (!IsDatabaseHealthy(databasePath))
            throw new InvalidDataException("SQLite no pasó quick_check; no se crea backup para no rotar una base corrupta.");

        var dir = BackupDirectory(databasePath);
        Directory.CreateDirectory(dir);
        // With maxBackups 3, slot 03 is deleted, 02 moves to 03 and 01 moves to 02, which frees
        // slot 01. Going from the top down means no move overwrites a slot that has not yet been
        // shifted.
        var latest = BackupPath(databasePath, maxBackups);
        SafeDeleteFile(latest);
        for (var i = maxBackups - 1; i >= 1; i--)
        {
            var source = BackupPath(databasePath, i);
            var target = BackupPath(databasePath, i + 1);
            SafeRotateBackupSlot(source, target);
        }

        var target01 = BackupPath(databasePath, 1);
        SafeDeleteFile(target01);

        using (var source = Open(databasePath))
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = target01,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            using var target = new SqliteConnection(builder.ToString());
            target.Open();
            // BackupDatabase copies the database page by page through the open source connection
            // instead of as a raw file copy.
            source.BackupDatabase(target);
            target.Close();
            SqliteConnection.ClearPool(target);
        }

        var manifest = Path.Combine(dir, "backup_manifest.txt");
        File.WriteAllText(
            manifest,
            $"Último backup: {AppClock.Now:yyyy-MM-dd HH:mm:ss}\n" +
            $"Base: {Path.GetFileName(databasePath)}\n" +
            $"Backup: {Path.GetFileName(target01)}\n" +
            $"Motivo: {reason}\n" +
            $"Backups máximos: {maxBackups}\n",
            System.Text.Encoding.UTF8);

        return target01;
    }

    public static string GetLatestUsableBackup(string databasePath)
    {
        try
        {
            var primaryDir = BackupDirectory(databasePath);
            var candidates = new List<FileInfo>();
            if (Directory.Exists(primaryDir))
            {
                // Slots 1 to 50 are probed whatever maxBackups was, so copies beyond the current
                // limit are still found.
                candidates.AddRange(Enumerable.Range(1, 50)
                    .Select(i => BackupPath(databasePath, i))
                    .Where(File.Exists)
                    .Select(path => new FileInfo(path)));
            }

            // A second place searched is a folder beside the database, named after its file plus
            // '.backups', using the same .bak.NN names.
            var legacyDir = Path.Combine(Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory, Path.GetFileName(databasePath) + ".backups");
            if (Directory.Exists(legacyDir))
            {
                candidates.AddRange(Enumerable.Range(1, 50)
                    .Select(i => Path.Combine(legacyDir, $"{Path.GetFileName(databasePath)}.bak.{i:00}"))
                    .Where(File.Exists)
                    .Select(path => new FileInfo(path)));
            }

            if (candidates.Count == 0) return "";
            // Copies are ordered by slot, lowest first, and ties are broken by newest write time.
            // For example, db.bak.01 from either folder comes before any db.bak.02.
            candidates = candidates
                .OrderBy(info => BackupSlotNumber(info.FullName))
                .ThenByDescending(info => info.LastWriteTimeUtc)
                .ToList();

            foreach (var candidate in candidates)
            {
                // The first copy that passes quick_check is returned and damaged ones are skipped.
                // An empty string means none qualified.
                if (IsDatabaseHealthy(candidate.FullName)) return candidate.FullName;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("SQLite", "No se pudo localizar un backup utilizable para '" + databasePath + "'", ex);
        }

        return "";
    }

    public static bool RestoreBackup(string backupPath, string databasePath)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || string.IsNullOrWhiteSpace(databasePath)) return false;
        if (!File.Exists(backupPath)) return false;
        // The backup is verified before the destination is touched, so a bad backup leaves the
        // current database as it is.
        if (!IsDatabaseHealthy(backupPath)) return false;

        SqliteConnection.ClearAllPools();
        var directory = Path.GetDirectoryName(databasePath) ?? AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Leftover -wal and -shm files belong to the old database. Removing them before and after
        // the copy keeps SQLite from applying old WAL pages to the restored file.
        SafeDeleteFile(databasePath + "-wal");
        SafeDeleteFile(databasePath + "-shm");
        File.Copy(backupPath, databasePath, true);
        SafeDeleteFile(databasePath + "-wal");
        SafeDeleteFile(databasePath + "-shm");
        return IsDatabaseHealthy(databasePath);
    }

    private static void CheckpointWal(string databasePath)
    {
        using var conn = Open(databasePath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        cmd.ExecuteNonQuery();
    }

    private static void SafeRotateBackupSlot(string source, string target)
    {
        if (!File.Exists(source)) return;
        SafeDeleteFile(target);
        // Makes up to three tries. An IOException on the first two clears pools, waits 60 ms,
        // clears the target and retries. A third failure, or any other exception, falls back to
        // copy-then-delete, and if that fails too a warning is logged and the source stays put.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                File.Move(source, target);
                return;
            }
            catch (IOException) when (attempt < 2)
            {
                SqliteConnection.ClearAllPools();
                System.Threading.Thread.Sleep(60);
                SafeDeleteFile(target);
            }
            catch (Exception ex)
            {
                try
                {
                    // Fallback para entornos donde File.Move falla por handles heredados,
                    // AV/cloud/indexador o permisos sobre el mismo archivo.
                    File.Copy(source, target, true);
                    SafeDeleteFile(source);
                    return;
                }
                catch
                {
                    AppLog.Warning("SQLite", $"No se pudo rotar slot de backup de '{source}' a '{target}'.", ex);
                    return;
                }
            }
        }
    }

    private static void SafeDeleteFile(string path)
    {
        if (!File.Exists(path)) return;
        // Makes up to three tries, pausing 50 ms after an IOException on the first two. A final
        // failure is swallowed, so callers cannot tell whether the file is gone.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                File.Delete(path);
                return;
            }
            catch (IOException) when (attempt < 2)
            {
                SqliteConnection.ClearAllPools();
                System.Threading.Thread.Sleep(50);
            }
            catch
            {
                return;
            }
        }
    }

    private static SqliteConnection Open(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Makes statements wait up to 5000 ms for a lock instead of failing at once with a busy
        // error.
        cmd.CommandText = "PRAGMA busy_timeout = 5000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private static SqliteConnection OpenReadOnly(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        return conn;
    }

    private static string BackupDirectory(string databasePath) => ProductPaths.ProjectBackupDirectory(databasePath);

    /// <summary>
    /// Slot numbers are written with two digits, so 'project.db' with slot 3 gives
    /// 'project.db.bak.03'.
    /// </summary>
    private static string BackupPath(string databasePath, int slot)
    {
        var name = Path.GetFileName(databasePath);
        return Path.Combine(BackupDirectory(databasePath), $"{name}.bak.{slot:00}");
    }

    /// <summary>
    /// Parses the text after the last '.bak.', so 'project.db.bak.07' gives 7. Names without that
    /// marker, or with a non-numeric tail, get int.MaxValue so they sort last.
    /// </summary>
    private static int BackupSlotNumber(string path)
    {
        var fileName = Path.GetFileName(path);
        var marker = fileName.LastIndexOf(".bak.", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return int.MaxValue;
        var slotText = fileName[(marker + ".bak.".Length)..];
        return int.TryParse(slotText, out var slot) ? slot : int.MaxValue;
    }
}
