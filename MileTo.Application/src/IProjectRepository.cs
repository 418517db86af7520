/*
 * Persistence contract for ProjectFileData in two stores. JSON project files are read and written
 * with JsonSerializerOptions supplied by the caller. SQLite databases are saved either as a full
 * snapshot or by named scopes. Most operations have a synchronous form and a Task form, and the
 * Task forms take an optional CancellationToken. Backup members create numbered backups within a
 * given slot count, find the latest usable backup and restore a backup over a database path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MileTo;

namespace MileTo;

public interface IProjectRepository
{
    // ── Legacy JSON ──────────────────────────────────────────────────────────
    void SaveProjectFile(string path, ProjectFileData data,
        System.Text.Json.JsonSerializerOptions options);
    ProjectFileData LoadProjectFile(string path,
        System.Text.Json.JsonSerializerOptions options);
    Task SaveProjectFileAsync(string path, ProjectFileData data,
        System.Text.Json.JsonSerializerOptions options,
        CancellationToken cancellationToken = default);
    Task<ProjectFileData> LoadProjectFileAsync(string path,
        System.Text.Json.JsonSerializerOptions options,
        CancellationToken cancellationToken = default);

    // ── SQLite ───────────────────────────────────────────────────────────────
    string GetSQLiteDatabasePathForProject(string projectPath, string fallbackDirectory, string fallbackProjectName);
    void SaveSQLiteSnapshot(string databasePath, ProjectFileData data);
    /// <summary>
    /// The scopes are plain strings, and the signature leaves it to the implementation to decide
    /// which parts of the data each one covers.
    /// </summary>
    void SaveSQLiteIncremental(string databasePath, ProjectFileData data, string[] scopes);
    Task SaveSQLiteSnapshotAsync(string databasePath, ProjectFileData data,
        CancellationToken cancellationToken = default);
    Task SaveSQLiteIncrementalAsync(string databasePath, ProjectFileData data, string[] scopes,
        CancellationToken cancellationToken = default);
    ProjectFileData LoadSQLiteSnapshot(string databasePath);
    Task<ProjectFileData> LoadSQLiteSnapshotAsync(string databasePath,
        CancellationToken cancellationToken = default);
    DateTime GetSQLiteLastSavedAt(string databasePath);

    /// <summary>Lee el estado comercial sin deserializar contratos ni payloads.</summary>
    string? PeekSQLiteEstadoPresupuesto(string databasePath);

    // ── Backup / restore ─────────────────────────────────────────────────────
    string CreateNumberedSQLiteBackup(string databasePath, int slots, string reason);
    Task<string> CreateNumberedSQLiteBackupAsync(string databasePath, int slots, string reason,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The return type is nullable, so callers must handle the case where no usable backup is
    /// found.
    /// </summary>
    string? GetLatestUsableSQLiteBackup(string databasePath);
    /// <summary>
    /// The bool result tells the caller whether the restore went through.
    /// </summary>
    bool RestoreSQLiteBackup(string backupPath, string databasePath);

    /// <summary>
    /// Libera los pools de SQLite, devolviendo el control de los archivos .db para renombrarlos o borrarlos.
    /// </summary>
    void ClearSQLitePools();
}
