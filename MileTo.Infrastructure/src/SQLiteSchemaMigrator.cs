using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Gestiona versiones del schema SQLite por archivo .db usando <c>PRAGMA user_version</c>.
/// Toda migración nueva debe entrar como un paso secuencial aquí y cada paso se
/// ejecuta dentro de una transacción independiente para evitar estados parciales.
/// </summary>
public static class SQLiteSchemaMigrator
{
    /// <summary>
    /// Comes from ProductVersionInfo rather than from Steps, so the loop below skips any step
    /// numbered above it, and an upgrade can only run steps that Steps actually lists.
    /// </summary>
    public static int LatestSchemaVersion => ProductVersionInfo.DatabaseSchemaVersion;
    /// <summary>
    /// Counts the entries in the Steps list; it is not the schema version number.
    /// </summary>
    public static int PublishedStepCount => Steps.Count;

    public static void MigrateToLatest(SqliteConnection connection)
    {
        if (connection is null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        var user = SqliteMigratorHelpers.GetUserVersion(connection);
        var currentVersion = user == 0 ? SqliteMigrationLedger.DetectLegacySchemaVersion(connection) : user;

        // Bloquear ANTES de tocar el archivo si fue guardado con un esquema más nuevo.
        if (currentVersion > LatestSchemaVersion)
        {
            // Thrown before any backup, ledger creation or write, so the file is untouched.
            // IsSchemaNewerThanApp recognizes this exception by the "esquema v" and "soporta
            // hasta" text, so rewording the message breaks that detection.
            throw new InvalidDataException(
                $"Este archivo fue guardado con una versión más nueva de MileTo (esquema v{currentVersion}). "
                + $"Esta versión soporta hasta el esquema v{LatestSchemaVersion}. "
                + "Instala la versión más nueva para abrirlo. El archivo no fue modificado.");
        }

        // Un archivo legacy sin user_version necesita reparar el schema.
        var legacyNeedsSchemaRepair = user == 0 && currentVersion > 0;
        // Respalda antes de migrar o reparar el schema en una versión que cambia contenido.
        var needsUpgrade = legacyNeedsSchemaRepair || currentVersion < LatestSchemaVersion;
        // Worked cases with latest 33: user_version 0 with a detected 12 gives a repair plus steps
        // 13 to 33. user_version 0 with a detected 0 runs every step from 1 without a repair.
        // user_version 33 needs nothing, so there is no backup, no step and no integrity check.
        string? backupPath = null;
        if (needsUpgrade)
        {
            // May return null, since the name says Try. The restores further down run only when
            // this path is non-blank and the file still exists.
            backupPath = SqliteMigrationLedger.TryCreateMigrationBackup(connection, currentVersion, LatestSchemaVersion);
        }

        // El ledger puede asegurarse fuera de transacción porque nunca cambia contenido de usuario.
        SqliteMigrationLedger.CreateMigrationLedger(connection);

        // Legacy: marca historia sin re-ejecutar pasos ya aplicados.
        if (legacyNeedsSchemaRepair)
        {
            // El ledger se crea antes de backfill para que la reparación quede auditada.
            SqliteMigrationLedger.BackfillMigrationLedger(connection, currentVersion, Steps.Select(s => (s.Version, s.Name)));

            // Actualizar solo el number; los pasos ya completos se asumen idempotentes.
            SqliteMigratorHelpers.SetUserVersion(connection, currentVersion);
            // Like the SetUserVersion call above, this runs outside any transaction. The loop
            // below then starts after the detected version, so steps at or below it are recorded
            // by the backfill but never executed.
            SqliteMigrationLedger.UpsertMetaIfPossible(connection, null, "schema_version", currentVersion.ToString());
        }

        // The filter and OrderBy make the position of entries in Steps irrelevant. Every matching
        // entry runs, so version numbers must be unique.
        foreach (var step in Steps.Where(x => x.Version > currentVersion && x.Version <= LatestSchemaVersion).OrderBy(x => x.Version))
        {
            // One transaction per step means that steps committed earlier in this call stay
            // applied if a later one fails. user_version then points at the last committed step.
            using var transaction = connection.BeginTransaction();
            try
            {
                // The ledger table is ensured again inside the step's transaction, so
                // RecordMigration below writes to it within the same unit of work.
                SqliteMigrationLedger.CreateMigrationLedger(connection, transaction);
                step.Up(connection, transaction);
                SqliteMigrationLedger.RecordMigration(connection, transaction, step.Version, step.Name);

                // Actualiza user_version al final de la misma transacción del paso.
                SqliteMigratorHelpers.SetUserVersion(connection, step.Version, transaction);
                SqliteMigrationLedger.UpsertMetaIfPossible(connection, transaction, "schema_version", step.Version.ToString());
                // Commit happens only after the version is written, so the schema change, the
                // ledger row and the version number are either all kept or all discarded.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A partial schema migration is dangerous for production because queries may assume columns.
                // The transaction rollback keeps the last known-good schema/data and the previous number.
                AppLog.Critical("SQLiteMigración", "Falló la migración a v" + step.Version + " ('" + step.Name + "'); se revierte la transacción", ex);
                // The rollback runs before the restore attempt, so the connection has no open
                // transaction when TryRestoreFromBackup uses it.
                transaction.Rollback();

                // Auto-restaurar el respaldo previo si se creó; TryRestoreFromBackup lo verifica.
                var restored = false;
                if (!string.IsNullOrWhiteSpace(backupPath) && File.Exists(backupPath))
                {
                    // The backup was taken before the first step, so a successful restore also
                    // undoes steps that committed earlier in this call.
                    restored = SqliteMigrationLedger.TryRestoreFromBackup(connection, backupPath);
                }

                // IsMigrationFailure matches the phrase "actualizar la base de datos del proyecto"
                // in this text. The step's exception is kept as the inner exception, and throwing
                // here stops the loop at the first failed step.
                throw new InvalidOperationException(
                    $"No se pudo actualizar la base de datos del proyecto a la versión {step.Version} ({step.Name}). "
                    + (restored
                        ? "La base de datos fue auto-restaurada de forma segura a su estado previo al intento de migración. "
                        : "Se intentó crear un respaldo previo en la carpeta .schema_backups junto al archivo .db. ")
                    + "Contacta soporte con el log de la aplicación.", ex);
            }
        }

        if (needsUpgrade)
        {
            var integrityResult = SqliteMigratorHelpers.ExecuteScalarText(connection, "PRAGMA integrity_check;");
            if (!string.Equals(integrityResult, "ok", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Critical("SQLiteMigración", $"Integrity check falló tras migrar: '{integrityResult}'");
                // Restauración automática con el backup pre-migración (ya auto-creado).
                // Evita forzar al usuario a elegir manualmente.
                if (!string.IsNullOrWhiteSpace(backupPath) && File.Exists(backupPath))
                {
                    SqliteMigrationLedger.TryRestoreFromBackup(connection, backupPath);
                }
                // Thrown after the restore attempt in every case, so callers never continue with
                // the migrated connection after a failed check.
                throw new InvalidOperationException(
                    $"La base de datos quedó en estado inconsistente tras la migración ({integrityResult}). "
                    + "Se auto-restauró automáticamente el respaldo previo para proteger los datos.");
            }
        }
    }

    /// <summary>
    /// The versions run 1 to 33 without gaps, and each name is what the ledger records for that
    /// version. A new step takes the next number and only runs once LatestSchemaVersion reaches it.
    /// </summary>
    private static readonly IReadOnlyList<MigrationStep> Steps =
    [
        new(1, "Base inicial: proyecto, itemizado, materiales, cubicación, plantillas y calculadora", SqliteMigrationSteps.Migration001_BaseInicial),
        new(2, "Versiones de presupuesto", SqliteMigrationSteps.Migration002_Versiones),
        new(3, "APU por partida", SqliteMigrationSteps.Migration003_Apu),
        new(4, "Órdenes de cambio", SqliteMigrationSteps.Migration004_OrdenesCambio),
        new(5, "Migrador versionado y columnas ejecutivas de proyecto", SqliteMigrationSteps.Migration005_CompatibilidadVersionada),
        new(6, "Carta de presentación para PDF de oferta", SqliteMigrationSteps.Migration006_CartaPresentacion),
        new(7, "Motor único de costos y políticas de margen", SqliteMigrationSteps.Migration007_MotorCostos),
        new(8, "Política profesional Cubicación/APU para BudgetEngine", SqliteMigrationSteps.Migration008_ApuCostingMode),
        new(9, "APU profesional: estado, proveedor, fuente y fecha de precio", SqliteMigrationSteps.Migration009_ApuProfesional),
        new(10, "Trazabilidad profesional de precios", SqliteMigrationSteps.Migration010_TrazabilidadPrecios),
        new(11, "Catálogo profesional de materiales: subcategorías, instalación y especificación técnica", SqliteMigrationSteps.Migration011_CatalogoMaterialesPro),
        new(12, "Índices de rendimiento para búsquedas grandes", SqliteMigrationSteps.Migration012_PerformanceIndexes),
        new(13, "Índices profesionales adicionales de cubicación y catálogo", SqliteMigrationSteps.Migration013_ProfessionalSearchIndexes),
        new(14, "Tablas propias para las 11 colecciones embebidas en ProjectInfoRow", SqliteMigrationSteps.Migration014_SeparateCollections),
        new(15, "Eliminar tablas de features sin uso real (workspace_layouts, partida_schedules, cubicacion_attachments, offer_digital_signatures)", SqliteMigrationSteps.Migration015_DropUnusedCollections),
        new(16, "Zonas de proyecto y libro de medición por celda", SqliteMigrationSteps.Migration016_ZonasYMediciones),
        new(17, "Cubicación de Servicios Comunes: cuadros de carga SC y configuración", SqliteMigrationSteps.Migration017_CubicacionSC),
        new(18, "Registro central de antecedentes técnicos del presupuesto", SqliteMigrationSteps.Migration018_AntecedentesTecnicos),
        new(19, "Conjuntos eléctricos reutilizables con APU integrado", SqliteMigrationSteps.Migration019_ConjuntosElectricos),
        new(20, "Capas de cubicación: recurso, zona y valorización", SqliteMigrationSteps.Migration020_CubicacionComposicion),
        new(21, "Registro de auditoría colaborativa del proyecto", SqliteMigrationSteps.Migration021_ProjectAuditLog),
        new(22, "Comentarios de celda de cubicación: referencia estable a CubicacionRow.Id", SqliteMigrationSteps.Migration022_CubicacionCellCommentsRowId),
        new(23, "Hoja de Cubicación: ítems y filas persistentes con el proyecto", SqliteMigrationSteps.Migration023_HojaCubicacion),
        new(24, "Solicitudes de materiales y EPP del proyecto", SqliteMigrationSteps.Migration024_Solicitudes),
        new(25, "Columnas mat_clp/mo_clp en materiales y cubicación (fuente CLP del precio)", SqliteMigrationSteps.Migration025_MatClpMoClpColumns),
        new(26, "MO dotación (directa e indirecta) y gastos operacionales", SqliteMigrationSteps.Migration026_MoDotacionGastosOperacionales),
        new(27, "Presupuesto EPP editable del proyecto", SqliteMigrationSteps.Migration027_EppBudget),
        new(28, "Proyección de mano de obra por tarea", SqliteMigrationSteps.Migration028_MoProjectionTasks),
        new(29, "Descuentos negociados por equipo/material específico", SqliteMigrationSteps.Migration029_NegotiatedDiscounts),
        new(30, "Política de cierre comercial del proyecto", SqliteMigrationSteps.Migration030_ClosingPolicy),
        new(31, "Dotación indirecta por rol, dedicación y meses", SqliteMigrationSteps.Migration031_StaffingPlan),
        new(32, "Contratos: tabla raíz y 6 tablas hijas (partes, hitos, alcance, documentos, versiones, auditoría)", SqliteMigrationSteps.Migration032_Contracts),
        new(33, "Estados de pago: cronograma mensual de cobros y configuración", SqliteMigrationSteps.Migration033_EstadosPago)
    ];

    /// <summary>
    /// Version is the user_version stored once the step commits. Up receives the step's transaction
    /// and must run its commands on it so that a rollback covers them.
    /// </summary>
    private sealed record MigrationStep(
        int Version,
        string Name,
        Action<SqliteConnection, SqliteTransaction> Up);
}
