/*
 * Classifies exceptions from storage and migration by walking the InnerException chain and
 * matching exception type and message text, then maps them to text shown to the user.
 * ToUserMessage checks for a too-new schema first, then a migration failure, then a lock, then a
 * missing file, and otherwise falls back to the exception's own message. Detection depends on the
 * exact Spanish wording thrown by SQLiteSchemaMigrator, so the two must change together.
 */
namespace MileTo.Infrastructure;

/// <summary>
/// Mensajes de usuario para fallos recuperables del almacenamiento SQLite y de migración.
/// </summary>
public static class SqliteStorageMessages
{
    public static bool IsDatabaseLocked(Exception ex)
    {
        // Each level is checked in turn. An outer exception wrapping a SqliteException whose
        // message says "database is locked" returns true at the second level.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            var message = current.Message ?? "";
            // A level qualifies only if it is a SqliteException by type name or its message
            // mentions SQLite or database. Only then are the lock words checked, so "busy" in an
            // unrelated message does not count.
            if (current.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException"
                || message.Contains("SQLite", StringComparison.OrdinalIgnoreCase)
                || message.Contains("database", StringComparison.OrdinalIgnoreCase))
            {
                if (message.Contains("database is locked", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("database file is locked", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("busy", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static bool IsSchemaNewerThanApp(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // Both phrases must appear in an InvalidDataException's message, matching the text
            // MigrateToLatest throws for a newer schema.
            if (current is InvalidDataException invalidData
                && invalidData.Message.Contains("esquema v", StringComparison.OrdinalIgnoreCase)
                && invalidData.Message.Contains("soporta hasta", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsMigrationFailure(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is InvalidOperationException invalidOperation
                && invalidOperation.Message.Contains("actualizar la base de datos del proyecto", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string ToUserMessage(Exception ex)
    {
        if (IsSchemaNewerThanApp(ex))
        {
            return ex.InnerException?.Message ?? ex.Message;
        }

        if (IsMigrationFailure(ex))
        {
            return ex.InnerException?.Message ?? ex.Message;
        }

        // This check comes after the two migration checks, so a migration failure caused by a
        // locked file is reported with the migration text.
        if (IsDatabaseLocked(ex))
        {
            return "No se pudo escribir la base SQLite. El archivo puede estar bloqueado por otra aplicación, por sincronización en la nube (Dropbox, OneDrive) o por falta de permisos. Tus cambios siguen en memoria; cierra lo que bloquee el archivo e intenta guardar de nuevo.";
        }

        // Matched only on the outer exception, unlike the checks above, which search the whole
        // inner chain.
        if (ex is FileNotFoundException)
        {
            return "No se encontró el archivo de base de datos del proyecto.";
        }

        return ex.Message;
    }
}
