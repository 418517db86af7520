using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo.Infrastructure;

/// <summary>
/// TempPath is set only when a failed save could not remove its temporary file.
/// </summary>
public sealed record SafeSaveResult
{
    public bool IsSuccess { get; init; }
    public string? BackupPath { get; init; }
    public string? ErrorMessage { get; init; }
    public string? TempPath { get; init; }
}

/// <summary>
/// Provides atomic-save infrastructure for .qce project files:
/// writes to a temporary file first, validates it, then atomically replaces
/// the original after first saving a rotating backup.
/// </summary>
public static class SafeSaveService
{
    /// <summary>
    /// Rotation keeps at most this many minus one older backups before adding a new one, so each
    /// project holds up to 10.
    /// </summary>
    public const int MaxBackupSlots = 10;

    /// <summary>
    /// Atomically saves project data to disk:
    /// 1. Serializes JSON to a .tmp file
    /// 2. Validates the .tmp file by deserializing it back
    /// 3. Creates a timestamped backup in .backups folder
    /// 4. Replaces the original file atomically
    /// </summary>
    public static async Task<SafeSaveResult> SaveJsonFileAsync(
        string path,
        ProjectFileData data,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        var result = new SafeSaveResult();

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // Unique temp path
        string tmp;
        do
        {
            // The GUID keeps temp names unique even for concurrent saves to the same file; the
            // loop guards the rare collision.
            tmp = Path.Combine(dir ?? ".", $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        } while (File.Exists(tmp));

        // Serialize to temp
        try
        {
            // CreateNew makes the open fail rather than overwrite if another process created the
            // same temp name in between.
            await using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            await using (var writer = new StreamWriter(stream))
            {
                var json = JsonSerializer.Serialize(data, options);
                await writer.WriteAsync(json.AsMemory(), cancellationToken);
                await writer.FlushAsync(cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // Validate: try to deserialize the temp file
            var verifyJson = await File.ReadAllTextAsync(tmp, cancellationToken);
            // Reading back confirms the file on disk deserializes with the same options before it
            // can replace the original.
            JsonSerializer.Deserialize<ProjectFileData>(verifyJson, options);
        }
        catch (Exception ex)
        {
            SafeCleanupTemp(tmp);
            // The cleanup above usually succeeds, so TempPath is normally null here.
            return result with { IsSuccess = false, ErrorMessage = "Error al serializar o validar: " + ex.Message, TempPath = File.Exists(tmp) ? tmp : null };
        }

        // Atomic replace
        try
        {
            if (File.Exists(path))
            {
                // A failed backup returns null; File.Replace then replaces without keeping a copy
                // of the old file.
                var backupPath = await CreateBackupAsync(path, cancellationToken);
                // File.Replace writes the replaced original to backupPath, which CreateBackupAsync
                // has just filled with a copy.
                File.Replace(tmp, path, backupPath, true);
                return result with { IsSuccess = true, BackupPath = backupPath };
            }
            else
            {
                // A first save has no original to replace or back up.
                File.Move(tmp, path);
            }

            return result with { IsSuccess = true };
        }
        catch (Exception ex)
        {
            SafeCleanupTemp(tmp);
            return result with { IsSuccess = false, ErrorMessage = "Error al reemplazar archivo: " + ex.Message, BackupPath = null };
        }
    }

    public static async Task<string?> CreateBackupAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);
            var backupDir = Path.Combine(dir ?? ".", ".backups");
            Directory.CreateDirectory(backupDir);

            RotateOldBackups(backupDir, fileName);

            // Second-resolution timestamps mean two backups within one second collide, and Copy
            // with overwrite false throws, which is logged.
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = Path.Combine(backupDir, $"{fileName}_{ts}.bak");

            await Task.Run(() => File.Copy(path, backupPath, false), cancellationToken);
            return backupPath;
        }
        catch (Exception ex)
        {
            AppLog.Warning("SafeSave", "No se pudo crear backup de '" + path + "'", ex);
            return null;
        }
    }

    /// <summary>
    /// Creates a backup of the file synchronously.
    /// If it fails, returns false instead of throwing.
    /// </summary>
    public static bool TryCreateBackup(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);
            var backupDir = Path.Combine(dir ?? ".", ".backups");
            Directory.CreateDirectory(backupDir);

            RotateOldBackups(backupDir, fileName);

            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = Path.Combine(backupDir, $"{fileName}_{ts}.bak");

            File.Copy(path, backupPath, false);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("SafeSave", "No se pudo crear backup de '" + path + "'", ex);
            return false;
        }
    }

    static void RotateOldBackups(string backupDir, string projectName)
    {
        try
        {
            if (!Directory.Exists(backupDir)) return;
            // The yyyyMMdd_HHmmss stamp sorts lexically in time order, so the last entry after a
            // descending sort is the oldest.
            var backups = Directory.GetFiles(backupDir, projectName + "_*.bak")
                .OrderByDescending(f => f)
                .ToList();
            // Deleting down to MaxBackupSlots minus one leaves room for the backup about to be
            // written.
            while (backups.Count >= MaxBackupSlots)
            {
                var oldest = backups[^1];
                // A backup that cannot be deleted is still dropped from the list so the loop
                // always ends.
                try { File.Delete(oldest); } catch (Exception) { }
                backups.RemoveAt(backups.Count - 1);
            }
        }
        catch (Exception) { }
    }

    public static void SafeCleanupTemp(string tmp)
    {
        if (tmp != null && File.Exists(tmp))
        {
            try { File.Delete(tmp); } catch { }
        }
    }
}
