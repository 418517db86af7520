using System;
using System.IO;

namespace MileTo.Infrastructure;

/// <summary>
/// Garantiza que el banco de precios quede poblado al arrancar la app
/// y mantiene un respaldo de su base de datos.
/// </summary>
public static class StartupSeeder
{
    /// <summary>
    /// Si <paramref name="store"/> está vacío tras intentar migrar un banco heredado,
    /// lo siembra con los materiales del archivo semilla encontrado junto al ejecutable.
    /// </summary>
    public static void SeedPriceBank(IPriceBankStore store)
    {
        try
        {
            // Runs before any migration or seeding so user configurations are preserved first.
            UserConfigBackupService.EnsureUserConfigurationsPreserved();
            TryMigrateLegacyPriceBank(store);
            // A bank that already has data, including data just migrated, is only backed up, never
            // reseeded.
            if (store.Count() > 0)
            {
                TryBackup(store);
                return;
            }

            var seed = PriceBankSeeder.FindSeedFile(AppContext.BaseDirectory);
            if (seed == null)
                return;

            var candidates = PriceBankSeeder.ParseFile(seed);
            // Candidates are imported only if the bank is still empty; the returned count decides
            // whether to log and back up.
            var imported = store.SeedIfEmpty(candidates);
            if (imported > 0)
            {
                AppLog.Info("BancoPrecios", $"Banco de precios sembrado con {imported} materiales desde '{Path.GetFileName(seed)}'.");
                TryBackup(store);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("BancoPrecios", "No se pudo sembrar el banco de precios inicial.", ex);
        }
    }

    /// <summary>
    /// Migra el banco heredado con más materiales a la base del producto activo solo si el banco destino está vacío.
    /// Si la base destino no existe o está vacía se copia completa; si no, se importan sus materiales con upsert.
    /// </summary>
    public static void TryMigrateLegacyPriceBank(IPriceBankStore targetStore)
    {
        try
        {
            // Migration is skipped whenever the active bank has any material, so existing data is
            // never overwritten.
            if (targetStore.Count() > 0)
                return;

            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The backup file is a candidate too, so a lost database can be rebuilt from its own
            // backup.
            var candidates = new[]
            {
                Path.Combine(localApp, "MileTo", "dev", "banco_precios.db"),
                ProductPaths.PriceBankBackupFile(),
                Path.Combine(localApp, "MileToPRO", "banco_precios.db"),
                Path.Combine(localApp, "PresupuestoElectricoPRO", "banco_precios.db"),
                Path.Combine(localApp, "MileTo-Development", "banco_precios.db")
            };

            string? bestSource = null;
            int bestCount = 0;
            foreach (var source in candidates)
            {
                // The active database is excluded from the candidates so it is never picked as its
                // own source.
                if (System.IO.File.Exists(source) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(ProductPaths.PriceBankDatabaseFile()), StringComparison.OrdinalIgnoreCase))
                {
                    // A candidate that cannot be opened or counted is skipped, not allowed to
                    // abort the search.
                    try
                    {
                        var legacy = new PriceBankStore(source);
                        var count = legacy.Count();
                        // Strictly greater wins, so on a tie the earlier candidate in the list is
                        // kept.
                        if (count > bestCount)
                        {
                            bestCount = count;
                            bestSource = source;
                        }
                    }
                    catch { }
                }
            }

            if (bestSource != null && bestCount > 0)
            {
                var destDb = ProductPaths.PriceBankDatabaseFile();
                // A file copy brings every table along, while the upsert branch below only moves
                // materials.
                if (!System.IO.File.Exists(destDb) || new FileInfo(destDb).Length == 0)
                {
                    // Copia completa de la base SQLite heredada, con todas sus tablas.
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destDb)!);
                    System.IO.File.Copy(bestSource, destDb, true);
                    AppLog.Info("BancoPrecios", $"Banco de precios y plantillas clonados completamente desde '{bestSource}'.");
                }
                else
                {
                    // Si ya existía, mezclamos (upsert) los materiales en lugar de sustituir el archivo
                    var legacyStore = new PriceBankStore(bestSource);
                    var entries = legacyStore.GetAll();
                    if (entries.Count > 0)
                    {
                        targetStore.UpsertMany(entries);
                        AppLog.Info("BancoPrecios", $"Migrados automáticamente {entries.Count} materiales desde '{bestSource}' al banco de precios.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("BancoPrecios", "No se pudo completar la migración de banco legado: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Copia la base SQLite del banco de precios al archivo de respaldo
    /// si este no existe o es más antiguo que la base.
    /// </summary>
    public static void TryBackup(IPriceBankStore store)
    {
        try
        {
            // An empty bank is never backed up, so a good backup is not replaced by an empty
            // database.
            if (store.Count() == 0)
                return;

            var dbPath = ProductPaths.PriceBankDatabaseFile();
            if (!System.IO.File.Exists(dbPath))
                return;

            var backupPath = ProductPaths.PriceBankBackupFile();
            var dir = Path.GetDirectoryName(backupPath);
            if (!string.IsNullOrWhiteSpace(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            // Copies only when the database file was written after the backup, by last-write time
            // in UTC.
            var shouldCopy = !System.IO.File.Exists(backupPath) ||
                             System.IO.File.GetLastWriteTimeUtc(dbPath) > System.IO.File.GetLastWriteTimeUtc(backupPath);
            if (shouldCopy)
            {
                System.IO.File.Copy(dbPath, backupPath, overwrite: true);
                AppLog.Info("BancoPrecios", $"Respaldo del banco de precios sincronizado en '{backupPath}'.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("BancoPrecios", "No se pudo sincronizar respaldo del banco de precios: " + ex.Message, ex);
        }
    }
}
