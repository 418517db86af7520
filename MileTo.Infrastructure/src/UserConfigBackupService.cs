/*
 * Keeps user preferences, the price bank database and the auth database copied to backup
 * locations. On startup it restores missing preferences and price bank data from those copies or
 * from older application folders, then refreshes the backups. Preferences count as present only
 * above 10 bytes and databases only above 0 bytes, so an emptied file neither overwrites good
 * backups nor blocks a restore. Both public methods take the same lock, and their exceptions are
 * logged, not thrown.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public static class UserConfigBackupService
{
    /// <summary>
    /// A C# lock is reentrant on the same thread, which lets EnsureUserConfigurationsPreserved call
    /// BackupAll while already holding it.
    /// </summary>
    private static readonly object SyncLock = new();

    /// <summary>
    /// Crea copias seguras de todas las configuraciones críticas en la carpeta persistente raíz y en Backups.
    /// </summary>
    public static void BackupAll(string reason = "Auto")
    {
        lock (SyncLock)
        {
            try
            {
                // 1. Respaldar preferencias visuales y de usuario
                var backupDir = ProductPaths.BackupsDirectory();
                Directory.CreateDirectory(backupDir);

                var prefsPath = ProductPaths.PreferencesFile();
                // Files of 10 bytes or fewer are not copied, so a blank preferences file never
                // replaces the existing backups.
                if (File.Exists(prefsPath) && new FileInfo(prefsPath).Length > 10)
                {
                    var prefsBak = prefsPath + ".bak";
                    var rootBak = Path.Combine(ProductPaths.CanonicalLocalAppDataRoot(), "preferences.bak");
                    var backupBak = Path.Combine(backupDir, "preferences.bak");
                    // These three targets are the same paths that EnsurePreferencesPreserved tries
                    // first when restoring.
                    File.Copy(prefsPath, prefsBak, overwrite: true);
                    File.Copy(prefsPath, rootBak, overwrite: true);
                    File.Copy(prefsPath, backupBak, overwrite: true);
                }

                // 2. Respaldar banco de precios, plantillas de conjuntos y APU
                var bpPath = ProductPaths.PriceBankDatabaseFile();
                // An empty database file, or one without material rows, is skipped for the same reason.
                if (File.Exists(bpPath) && new FileInfo(bpPath).Length > 0 && PriceBankHasMaterials(bpPath))
                {
                    // This file and banco_precios.bak in Backups are the first two restore
                    // candidates in EnsurePriceBankAndTemplatesPreserved.
                    var bpBackupPath = ProductPaths.PriceBankBackupFile();
                    var bpDir = Path.GetDirectoryName(bpBackupPath)!;
                    Directory.CreateDirectory(bpDir);

                    File.Copy(bpPath, bpBackupPath, overwrite: true);
                    // También respaldar en carpeta Backups general
                    File.Copy(bpPath, Path.Combine(backupDir, "banco_precios.bak"), overwrite: true);
                }

                // 3. Respaldar base de datos de autenticación (licencias)
                var authPath = ProductPaths.AuthDatabaseFile();
                if (File.Exists(authPath) && new FileInfo(authPath).Length > 0)
                {
                    File.Copy(authPath, Path.Combine(backupDir, "auth.bak"), overwrite: true);
                }

                AppLog.Info("ConfigBackup", $"Respaldo integral de configuraciones completado ({reason}).");
            }
            catch (Exception ex)
            {
                // An exception anywhere aborts the remaining steps of this call. For example, a
                // failed preferences copy skips the price bank and auth copies.
                AppLog.Warning("ConfigBackup", "No se pudo completar el respaldo de configuraciones: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Verifica y restaura configuraciones perdidas al inicio.
    /// </summary>
    public static void EnsureUserConfigurationsPreserved()
    {
        lock (SyncLock)
        {
            try
            {
                // 1. Revisar si falta preferences.json u otros cruciales
                EnsurePreferencesPreserved();

                // 2. Revisar si falta el banco de precios o las plantillas de takeoff y APU
                EnsurePriceBankAndTemplatesPreserved();

                // Ejecutar el respaldo rutinario
                BackupAll(reason: "StartupSync");
            }
            catch (Exception ex)
            {
                AppLog.Warning("ConfigBackup", "Error verificando integridad de configuraciones al inicio: " + ex.Message, ex);
            }
        }
    }

    private static void EnsurePreferencesPreserved()
    {
        var prefsPath = ProductPaths.PreferencesFile();
        if (File.Exists(prefsPath) && new FileInfo(prefsPath).Length > 10)
            return;

        // Intentar restaurar desde respaldos en rutas alternativas
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Candidates are tried in order: the BackupAll copies and the canonical root file first,
        // then older folders under LocalApplicationData.
        var candidates = new[]
        {
            prefsPath + ".bak",
            Path.Combine(ProductPaths.CanonicalLocalAppDataRoot(), "preferences.bak"),
            Path.Combine(ProductPaths.CanonicalLocalAppDataRoot(), "preferences.json"),
            Path.Combine(ProductPaths.BackupsDirectory(), "preferences.bak"),
            // Rutas antiguas legacy/dev
            Path.Combine(localAppData, "MileTo", "dev", "preferences.json"),
            Path.Combine(localAppData, "MileTo", "dev", "preferences.bak"),
            Path.Combine(localAppData, "MileToPRO", "preferences.json"),
            Path.Combine(localAppData, "PresupuestoElectricoPRO", "preferences.json"),
            Path.Combine(localAppData, "MileTo-Development", "preferences.json")
        };

        foreach (var c in candidates)
        {
            if (File.Exists(c) && new FileInfo(c).Length > 10)
            {
                // A failed copy is swallowed and the next candidate is tried. If none works,
                // preferences stay missing and nothing is logged.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(prefsPath)!);
                    File.Copy(c, prefsPath, overwrite: true);
                    AppLog.Info("ConfigBackup", $"Preferencias de usuario restauradas automáticamente desde '{c}'.");
                    break;
                }
                catch { }
            }
        }
    }

    private static void EnsurePriceBankAndTemplatesPreserved()
    {
        var dbPath = ProductPaths.PriceBankDatabaseFile();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var candidates = new[]
        {
            ProductPaths.PriceBankBackupFile(),
            Path.Combine(ProductPaths.BackupsDirectory(), "banco_precios.bak"),
            Path.Combine(localAppData, "MileTo", "dev", "banco_precios.db"),
            Path.Combine(localAppData, "MileToPRO", "banco_precios.db"),
            Path.Combine(localAppData, "PresupuestoElectricoPRO", "banco_precios.db"),
            Path.Combine(localAppData, "MileTo-Development", "banco_precios.db")
        };

        // 1. Restaurar banco de precios si la BD canónica no existe o está vacía
        if (!File.Exists(dbPath) || new FileInfo(dbPath).Length == 0)
        {
            // This loop runs only when the canonical database is absent or zero bytes. The first
            // non-empty candidate that copies cleanly returns at once, which skips the per-table
            // check.
            foreach (var c in candidates)
            {
                if (File.Exists(c) && new FileInfo(c).Length > 0)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
                        File.Copy(c, dbPath, overwrite: true);
                        AppLog.Info("ConfigBackup", $"Banco de precios y plantillas restaurados completamente desde '{c}'.");
                        return;
                    }
                    catch { }
                }
            }
        }

        // 2. Verificar tablas y restaurar filas si están vacías
        TryRestoreMissingTemplates(dbPath, candidates);
    }

    /// <summary>
    /// Counts rows of conjuntos_electricos and apu_plantillas in the target. A missing table or an
    /// unreadable file counts as 0. Each empty table is then filled from candidates in order until
    /// both have data or the list ends.
    /// </summary>
    private static void TryRestoreMissingTemplates(string targetDb, string[] candidatePaths)
    {
        try
        {
            if (!File.Exists(targetDb)) return;

            int elementosCount = CountRowsInTable(targetDb, "conjuntos_electricos");
            int apuCount = CountRowsInTable(targetDb, "apu_plantillas");

            if (elementosCount > 0 && apuCount > 0)
                return; // ya hay información de plantillas cargada

            foreach (var candidate in candidatePaths)
            {
                // A candidate that resolves to the target path itself, compared
                // case-insensitively, is skipped so a table is never copied onto itself.
                if (File.Exists(candidate) && !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(targetDb), StringComparison.OrdinalIgnoreCase))
                {
                    // Each table takes rows from the first candidate that has any. The two tables
                    // may therefore come from different candidates.
                    if (elementosCount == 0 && CountRowsInTable(candidate, "conjuntos_electricos") > 0)
                    {
                        CopyTableRows(candidate, targetDb, "conjuntos_electricos");
                        elementosCount = 1; // mark as migrated
                        AppLog.Info("ConfigBackup", $"Plantillas de takeoff (conjuntos) migradas desde '{candidate}'.");
                    }

                    if (apuCount == 0 && CountRowsInTable(candidate, "apu_plantillas") > 0)
                    {
                        CopyTableRows(candidate, targetDb, "apu_plantillas");
                        apuCount = 1; // mark migrated
                        AppLog.Info("ConfigBackup", $"Plantillas APU migradas desde '{candidate}'.");
                    }

                    // For example, with both target tables empty and a first candidate holding
                    // only apu_plantillas rows, the loop goes on to look for conjuntos_electricos
                    // rows in the next candidates.
                    if (elementosCount > 0 && apuCount > 0)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("ConfigBackup", "No se pudieron verificar/restaurar plantillas: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any quote inside it, so a"b becomes "a""b". This
    /// lets table names go into SQL text, where parameters cannot be used.
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// True when the price_bank table has rows, or when the file or the table cannot be read.
    /// </summary>
    private static bool PriceBankHasMaterials(string dbPath)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM price_bank);";
            // EXISTS yields 1 when price_bank has at least one row and 0 when it is empty. A
            // missing table makes the query throw.
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
        catch
        {
            // Because of this, BackupAll still copies a database it cannot inspect.
            return true;
        }
    }

    private static int CountRowsInTable(string dbPath, string tableName)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Checking sqlite_master first makes an absent table return 0 instead of throwing. The
            // name is bound as a parameter here but has to be quoted into the COUNT query below.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
            cmd.Parameters.AddWithValue("$name", tableName);
            var exists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            if (!exists) return 0;

            cmd.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)};";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Copies every row of tableName from sourceDb into targetDb. If the table is missing, it is
    /// first created with the six expected columns. INSERT OR IGNORE leaves any row whose id
    /// already exists in the target unchanged.
    /// </summary>
    private static void CopyTableRows(string sourceDb, string targetDb, string tableName)
    {
        try
        {
            var quotedTable = QuoteIdentifier(tableName);
            using var sourceConn = new SqliteConnection($"Data Source={sourceDb}");
            sourceConn.Open();
            using var cmdRead = sourceConn.CreateCommand();
            
            // Asumimos estructura estándar de conjuntos y APU: id, sort_order, codigo, nombre, json, actualizado_en
            cmdRead.CommandText = $"SELECT id, sort_order, codigo, nombre, json, actualizado_en FROM {quotedTable};";

            using var reader = cmdRead.ExecuteReader();
            using var targetConn = new SqliteConnection($"Data Source={targetDb}");
            targetConn.Open();
            // All inserts share one transaction. If a read or an insert throws, Commit is never
            // reached and disposing tx rolls the target back.
            using var tx = targetConn.BeginTransaction();

            using var writeCmd = targetConn.CreateCommand();
            writeCmd.Transaction = tx;
            writeCmd.CommandText = $@"
CREATE TABLE IF NOT EXISTS {quotedTable} (
    id TEXT PRIMARY KEY,
    sort_order INTEGER NOT NULL DEFAULT 0,
    codigo TEXT NOT NULL DEFAULT '',
    nombre TEXT NOT NULL DEFAULT '',
    json TEXT NOT NULL DEFAULT '{{}}',
    actualizado_en TEXT NOT NULL DEFAULT ''
);";
            writeCmd.ExecuteNonQuery();

            while (reader.Read())
            {
                using var insertCmd = targetConn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = $@"
INSERT OR IGNORE INTO {quotedTable} (id, sort_order, codigo, nombre, json, actualizado_en)
VALUES (@id, @sort_order, @codigo, @nombre, @json, @act);";
                // The values are read by position, so their order must match the SELECT column
                // list.
                insertCmd.Parameters.AddWithValue("@id", reader.GetString(0));
                insertCmd.Parameters.AddWithValue("@sort_order", reader.GetInt32(1));
                insertCmd.Parameters.AddWithValue("@codigo", reader.GetString(2));
                insertCmd.Parameters.AddWithValue("@nombre", reader.GetString(3));
                insertCmd.Parameters.AddWithValue("@json", reader.GetString(4));
                insertCmd.Parameters.AddWithValue("@act", reader.GetString(5));
                insertCmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch (Exception ex)
        {
            AppLog.Warning("ConfigBackup", $"Error copiando filas de tabla {tableName}: {ex.Message}", ex);
        }
    }
}
