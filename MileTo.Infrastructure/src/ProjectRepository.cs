using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo.Infrastructure;

/// <summary>
/// Repositorio de archivos de proyecto.
/// Gestiona el guardado y carga del archivo .qce así como derivar la ruta de la base de datos SQLite.
/// </summary>
public sealed class ProjectRepository : IProjectRepository
{
    public void SaveProjectFile(string path, ProjectFileData data, JsonSerializerOptions options)
    {
        var json = JsonSerializer.Serialize(data, options);
        // This overload writes straight to the target without a temp file or backup;
        // SaveProjectFileAsync goes through SafeSaveService.
        File.WriteAllText(path, json, Encoding.UTF8);
    }

    public ProjectFileData LoadProjectFile(string path, JsonSerializerOptions options)
    {
        var json = File.ReadAllText(path, Encoding.UTF8);
        // A file holding the JSON literal null deserializes to null and is reported as an invalid
        // project.
        return JsonSerializer.Deserialize<ProjectFileData>(json, options)
            ?? throw new InvalidOperationException("El archivo no contiene un proyecto válido.");
    }

    public async Task SaveProjectFileAsync(
        string path,
        ProjectFileData data,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        // Failures come back as a result rather than an exception; they are turned into one here
        // so callers see a throw.
        var result = await SafeSaveService.SaveJsonFileAsync(path, data, options, cancellationToken)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "Error al guardar el archivo del proyecto.");
        }
    }

    public async Task<ProjectFileData> LoadProjectFileAsync(
        string path,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<ProjectFileData>(json, options)
            ?? throw new InvalidOperationException("El archivo no contiene un proyecto válido.");
    }

    public string GetSQLiteDatabasePathForProject(string projectPath, string fallbackDirectory, string fallbackProjectName)
    {
        // GetDirectoryName returns null for a root path, and an empty string for a bare file name,
        // which the fallback does not replace.
        var folder = Path.GetDirectoryName(projectPath) ?? fallbackDirectory;
        var fileName = Path.GetFileNameWithoutExtension(projectPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = fallbackProjectName;
        }

        // The project extension stays in the name, so "obra.qce" maps to "obra.qce.db" and
        // projects differing only in extension get separate databases.
        var extension = Path.GetExtension(projectPath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            // With no extension the default ".qce" is assumed, so "obra" also maps to
            // "obra.qce.db".
            extension = ".qce";
        }

        return Path.Combine(folder, fileName + extension + ".db");
    }

    public void SaveSQLiteSnapshot(string databasePath, ProjectFileData data)
    {
        SQLiteProjectStore.SaveSnapshot(databasePath, data);
    }

    public void SaveSQLiteIncremental(string databasePath, ProjectFileData data, string[] scopes)
    {
        SQLiteProjectStore.SaveIncremental(databasePath, data, scopes);
    }

    public Task SaveSQLiteSnapshotAsync(
        string databasePath,
        ProjectFileData data,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is only checked before work starts; a save already running is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            SaveSQLiteSnapshot(databasePath, data);
        }, cancellationToken);
    }

    public Task SaveSQLiteIncrementalAsync(
        string databasePath,
        ProjectFileData data,
        string[] scopes,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            SaveSQLiteIncremental(databasePath, data, scopes);
        }, cancellationToken);
    }

    public ProjectFileData LoadSQLiteSnapshot(string databasePath)
    {
        return SQLiteProjectStore.LoadSnapshot(databasePath);
    }

    public Task<ProjectFileData> LoadSQLiteSnapshotAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return LoadSQLiteSnapshot(databasePath);
        }, cancellationToken);
    }

    public DateTime GetSQLiteLastSavedAt(string databasePath)
    {
        return SQLiteProjectStore.GetLastSavedAt(databasePath);
    }

    public string? PeekSQLiteEstadoPresupuesto(string databasePath)
    {
        return SQLiteProjectStore.PeekEstadoPresupuesto(databasePath);
    }

    public string CreateNumberedSQLiteBackup(string databasePath, int slots, string reason)
    {
        return SQLiteProjectBackup.CreateNumberedBackup(databasePath, slots, reason);
    }

    public Task<string> CreateNumberedSQLiteBackupAsync(
        string databasePath, int slots, string reason,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return CreateNumberedSQLiteBackup(databasePath, slots, reason);
        }, cancellationToken);
    }

    public string? GetLatestUsableSQLiteBackup(string databasePath)
    {
        return SQLiteProjectBackup.GetLatestUsableBackup(databasePath);
    }

    public bool RestoreSQLiteBackup(string backupPath, string databasePath)
    {
        return SQLiteProjectBackup.RestoreBackup(backupPath, databasePath);
    }

    public void ClearSQLitePools()
    {
        // Clearing pools releases pooled connections that would otherwise keep the database file
        // open, for example before a restore.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
