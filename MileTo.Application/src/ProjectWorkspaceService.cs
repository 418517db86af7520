
/*
 * Opens, reloads, validates and saves project files for one BudgetProjectSession, and migrates
 * older files to the SQLite ".qce" form. OpenAsync resolves a file or folder to one file, detects
 * its format, loads it with a backup fallback and normalizes APU prices. It then either applies
 * the data to the session or, for legacy JSON and non-".qce" SQLite paths, saves it as ".qce",
 * reloads and checks it, deletes the old files and applies the reloaded data. Saves go through
 * SaveAsAsync, which runs one at a time, takes a numbered backup, writes a session snapshot and
 * rebinds the session to the saved path. When a collaboration lock service is given, writing over
 * the current project requires an owned lease, checked before and after the write.
 */
namespace MileTo;

public sealed class ProjectWorkspaceService : IProjectWorkspaceService
{
    private readonly IProjectRepository repository;
    private readonly IValidationService validation;
    private readonly IProjectFileFormatDetector formatDetector;
    /// <summary>
    /// Optional; when null, every lease check passes.
    /// </summary>
    private readonly ProjectCollaborationLockService? collaborationLock;
    /// <summary>
    /// A single-permit gate ensures two saves never write at once. SaveAsync reaches it only
    /// through SaveAsAsync, so the gate is never acquired twice.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);

    public ProjectWorkspaceService(
        BudgetProjectSession session,
        IProjectRepository repository,
        IValidationService validation,
        ProjectCollaborationLockService? collaborationLock = null)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.validation = validation ?? throw new ArgumentNullException(nameof(validation));
        this.collaborationLock = collaborationLock;
        // The format detector is always created here, not injected.
        formatDetector = new ProjectFileFormatDetector();
    }

    public BudgetProjectSession Session { get; }

    /// <summary>
    /// An open project is defined only by a non-blank current path.
    /// </summary>
    public bool HasOpenProject => !string.IsNullOrWhiteSpace(Session.CurrentProjectPath);

    public async Task OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de proyecto requerida.", nameof(path));

        // A folder is turned into the project file inside it before detection runs.
        path = ResolveProjectPath(path);
        var format = formatDetector.Detect(path);
        if (format == ProjectFileFormat.Unknown)
            throw new InvalidDataException("El archivo no contiene un proyecto compatible de MileTo.");

        var sourceData = format switch
        {
            ProjectFileFormat.Sqlite => await LoadSqliteWithBackupFallbackAsync(path, cancellationToken).ConfigureAwait(false),
            ProjectFileFormat.LegacyJson => await LoadJsonWithBackupFallbackAsync(path, cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidDataException("El archivo no contiene un proyecto compatible de MileTo.")
        };
        // Prices are normalized before either branch, so migrated and directly opened data both
        // get the repair.
        RepairApuPrices(sourceData);

        // Legacy JSON always migrates. SQLite migrates only when its path is not already in ".qce"
        // form, e.g. "obra.db" migrates to "obra.qce", while "obra.qce" opens in place.
        if (format != ProjectFileFormat.Sqlite || ShouldMigrateToCurrentFormat(path))
        {
            // Migration applies the reloaded data to the session itself, hence the early return.
            await MigrateToCurrentFormatAsync(path, sourceData, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Freshly opened data starts as not dirty and saved.
        Session.ApplySnapshot(sourceData, path, markDirty: false);
        Session.MarkSaved();
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Session.CurrentProjectPath))
            throw new InvalidOperationException("No hay proyecto abierto para guardar.");

        // The lease is checked here and again inside SaveAsAsync, so a lost lock fails before
        // waiting on the save gate.
        Session.EnsureWritable("guardar el proyecto");
        EnsureCollaborationLease(Session.CurrentProjectPath);
        await SaveAsAsync(Session.CurrentProjectPath, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Ruta de guardado requerida.", nameof(path));

        Session.EnsureWritable("guardar como");
        await saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The target always ends in ".qce", e.g. "obra.db" saves as "obra.qce", so Save As
            // also converts the extension.
            path = NormalizeCurrentProjectPath(path);
            // A lease is needed only when writing over the project currently open. This uses a
            // plain case-insensitive string comparison, unlike PathsEqual.
            var requiresLease = string.Equals(path, Session.CurrentProjectPath, StringComparison.OrdinalIgnoreCase);
            if (requiresLease)
                EnsureCollaborationLease(path);

            // When obtained, the write lease is disposed at the end of the try block, after the
            // session is rebound. It is null when there is no lock service or the lease was not
            // granted.
            using var writeLease = requiresLease
                ? collaborationLock?.TryBeginWriteLease(path)
                : null;
            // A missing write lease is fatal only when the lock service says this path requires an
            // exclusive lease.
            if (requiresLease && collaborationLock?.RequiresExclusiveLease(path) == true && writeLease == null)
                throw new ProjectLockLostException();

            if (requiresLease)
            {
                EnsureCollaborationLease(path);
                collaborationLock?.TryRefreshLease(path);
            }

            // Order matters: the session is notified, a snapshot is taken and timestamped, the old
            // file is backed up, then the snapshot is written.
            Session.NotifySaving();
            var snapshot = Session.CreateSnapshot();
            // The timestamp goes on the snapshot that is written and then reapplied, so the
            // session picks it up too.
            snapshot.Proyecto.FechaModificacion = AppClock.Now;
            // The backup of the existing file comes before the overwrite; a failure there is
            // logged and the save continues.
            await CreateSQLiteBackupIfNeededAsync(path, cancellationToken).ConfigureAwait(false);
            await repository.SaveSQLiteSnapshotAsync(path, snapshot, cancellationToken).ConfigureAwait(false);
            // Checked again after the write, so a lease lost meanwhile surfaces as
            // ProjectLockLostException, although the file has already been written by then.
            if (requiresLease)
                EnsureCollaborationLease(path);
            // Rebinding to path makes a Save As switch the current project to the new file.
            Session.ApplySnapshot(snapshot, path, markDirty: false);
            Session.MarkSaved();
        }
        finally
        {
            // Released in finally, so a failed or cancelled save doesn't block later saves.
            saveGate.Release();
        }
    }

    private void EnsureCollaborationLease(string? projectPath)
    {
        // Passes when there is no lock service, when the path needs no exclusive lease, or when
        // this lock service owns the active lock; otherwise it throws.
        if (collaborationLock == null)
            return;

        if (!collaborationLock.RequiresExclusiveLease(projectPath))
            return;

        if (collaborationLock.OwnsActiveLock(projectPath))
            return;

        throw new ProjectLockLostException();
    }

    public BudgetValidationResult ValidateCurrent()
    {
        // Validates a fresh snapshot of the session, not the file on disk.
        var snapshot = Session.CreateSnapshot();
        return validation.ValidateProject(snapshot);
    }

    public void DiscardChanges()
    {
        // With no file behind the session, discarding starts a new empty project for the current
        // OS user.
        if (string.IsNullOrWhiteSpace(Session.CurrentProjectPath))
        {
            Session.NewProject(Environment.UserName, "Usuario", null, null, null, null, null, null, null, null);
            return;
        }

        var path = Session.CurrentProjectPath;
        // Reloads synchronously from disk, without the backup fallbacks OpenAsync uses. Any format
        // other than SQLite, including Unknown, goes to the JSON loader.
        var data = formatDetector.Detect(path) == ProjectFileFormat.Sqlite
            ? repository.LoadSQLiteSnapshot(path)
            : repository.LoadProjectFile(path, ProjectJsonSerializer.Options);
        // Applies the same price repair as on open, so reloaded data matches opened data.
        RepairApuPrices(data);
        Session.ApplySnapshot(data, path, markDirty: false);
        Session.MarkSaved();
    }

    private static void RepairApuPrices(ProjectFileData data)
    {
        var repaired = ApuPriceNormalizer.Normalize(data);
        // Logs only when at least one resource was changed.
        if (repaired > 0)
            AppLog.Info("ProjectWorkspace", $"Precios APU normalizados a CLP: {repaired} recurso(s).");
    }

    private async Task<ProjectFileData> LoadSqliteWithBackupFallbackAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Any failure of the primary file, not only corruption, triggers the fallback.
            return await repository.LoadSQLiteSnapshotAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            var backupPath = repository.GetLatestUsableSQLiteBackup(path);
            // With no usable backup, the original exception propagates unchanged; a failure while
            // loading the backup also propagates.
            if (string.IsNullOrWhiteSpace(backupPath))
                throw;

            AppLog.Warning("ProjectWorkspace", $"SQLite principal falló; usando respaldo '{Path.GetFileName(backupPath)}'.", exception);
            return await repository.LoadSQLiteSnapshotAsync(backupPath, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<ProjectFileData> LoadJsonWithBackupFallbackAsync(string path, CancellationToken cancellationToken)
    {
        ProjectFileData sourceData;
        try
        {
            sourceData = await repository.LoadProjectFileAsync(path, ProjectJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Uses the newest *.bak in the backup directory, else "<path>.bak" next to the file.
            var backupPath = GetJsonBackupPath(path);
            if (!File.Exists(backupPath))
                throw;

            AppLog.Warning("ProjectWorkspace", $"Archivo principal falló; usando respaldo '{Path.GetFileName(backupPath)}'.", exception);
            sourceData = await repository.LoadProjectFileAsync(backupPath, ProjectJsonSerializer.Options, cancellationToken).ConfigureAwait(false);
        }

        // Intentar cargar y fusionar con la base de datos SQLite local (sidecar) si existe.
        var sidecarPath = path + ".db";
        // The sidecar is looked up as "obra.pepro.db" first, then "obra.db". The second is skipped
        // when changing the extension yields the source path itself.
        if (!File.Exists(sidecarPath))
        {
            // Alternativa: misma ruta con la extensión cambiada a .db
            var altPath = Path.ChangeExtension(path, ".db");
            if (File.Exists(altPath) && !PathsEqual(altPath, path))
                sidecarPath = altPath;
        }

        if (File.Exists(sidecarPath))
        {
            try
            {
                // The sidecar's detail collections replace the JSON ones wholesale; Proyecto and
                // any collection not listed keep their JSON values.
                var sqlData = await repository.LoadSQLiteSnapshotAsync(sidecarPath, cancellationToken).ConfigureAwait(false);
                
                // Fusionar conjuntos de datos detallados de SQLite hacia el objeto JSON legacy.
                sourceData.Itemizado = sqlData.Itemizado;
                sourceData.Materiales = sqlData.Materiales;
                sourceData.Cubicacion = sqlData.Cubicacion;
                sourceData.Plantillas = sqlData.Plantillas;
                sourceData.ConjuntosElectricos = sqlData.ConjuntosElectricos;
                sourceData.CubicacionRecursos = sqlData.CubicacionRecursos;
                sourceData.CubicacionZonaCantidades = sqlData.CubicacionZonaCantidades;
                sourceData.CubicacionValorizaciones = sqlData.CubicacionValorizaciones;
                sourceData.PartidaApuVinculos = sqlData.PartidaApuVinculos;
                sourceData.Versiones = sqlData.Versiones;
                sourceData.Apus = sqlData.Apus;
                sourceData.OrdenesCambio = sqlData.OrdenesCambio;
                sourceData.QtyHeadersByItem = sqlData.QtyHeadersByItem;
                sourceData.Zonas = sqlData.Zonas;
                sourceData.Mediciones = sqlData.Mediciones;
                sourceData.CubicacionSC = sqlData.CubicacionSC;
                sourceData.CubicacionScConfig = sqlData.CubicacionScConfig;

                AppLog.Info("ProjectWorkspace", $"Reconciliación exitosa: se integraron los datos del sidecar SQLite '{Path.GetFileName(sidecarPath)}' al proyecto legacy.");
            }
            catch (Exception ex)
            {
                // A broken sidecar fails the open, so migration never runs without its data and never deletes it.
                AppLog.Warning("ProjectWorkspace", $"Se detectó base de datos sidecar '{sidecarPath}' pero falló su carga. Se cancela la apertura para conservar sus datos.", ex);
                throw;
            }
        }

        return sourceData;
    }

    private async Task MigrateToCurrentFormatAsync(string sourcePath, ProjectFileData sourceData, CancellationToken cancellationToken)
    {
        // The target is the ".qce" form of the source; it is the same file when the legacy file
        // already has that extension.
        var targetPath = NormalizeCurrentProjectPath(sourcePath);
        try
        {
            // Copies the source into the backup directory first. A failure is only logged, so
            // migration proceeds without that copy.
            if (File.Exists(sourcePath))
                File.Copy(sourcePath, GetMigrationBackupPath(sourcePath), overwrite: true);
        }
        catch (Exception exception)
        {
            AppLog.Warning("ProjectWorkspace", $"No se pudo crear respaldo previo para '{sourcePath}'.", exception);
        }

        // An existing, different ".qce" at the target would be overwritten, so it is backed up
        // first. CancellationToken.None keeps that backup from being cancelled midway; a failure
        // is only logged.
        if (!PathsEqual(sourcePath, targetPath) && File.Exists(targetPath))
        {
            try
            {
                await repository.CreateNumberedSQLiteBackupAsync(targetPath, 6, "Backup previo a migración", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                AppLog.Warning("ProjectWorkspace", $"No se pudo respaldar el destino previo '{targetPath}'.", exception);
            }
        }

        // Saving and then reloading means the session receives what was actually stored, and
        // ValidateMigration compares against that.
        await repository.SaveSQLiteSnapshotAsync(targetPath, sourceData, cancellationToken).ConfigureAwait(false);
        var migratedData = await repository.LoadSQLiteSnapshotAsync(targetPath, cancellationToken).ConfigureAwait(false);
        // Throws before any legacy file is deleted, leaving the source and its sidecar in place.
        ValidateMigration(sourceData, migratedData, sourcePath, targetPath);

        // Liberar los pools SQLite para que el archivo destino quede sin locks residuales.
        repository.ClearSQLitePools();

        // Deletion uses the same sidecar precedence as the loader. Errors are logged, not thrown,
        // because the migrated file is already saved and verified.
        if (!PathsEqual(sourcePath, targetPath))
        {
            try
            {
                if (File.Exists(sourcePath)) File.Delete(sourcePath);
                
                var sidecarPath = sourcePath + ".db";
                if (File.Exists(sidecarPath))
                {
                    File.Delete(sidecarPath);
                }
                else
                {
                    var altSidecarPath = Path.ChangeExtension(sourcePath, ".db");
                    if (File.Exists(altSidecarPath) && !PathsEqual(altSidecarPath, sourcePath))
                        File.Delete(altSidecarPath);
                }
                
                AppLog.Info("ProjectWorkspace", $"Archivos legacy eliminados tras migración exitosa: '{sourcePath}' y su base de datos sidecar.");
            }
            catch (Exception exception)
            {
                AppLog.Warning("ProjectWorkspace", $"No se pudieron limpiar todos los archivos legacy tras migración.", exception);
            }
        }
        else
        {
            // Si la ruta de origen y destino son la misma, eliminar el archivo sidecar residual si existe.
            try
            {
                // The source file itself now holds the SQLite data, so only the sidecar is left to
                // remove.
                var sourceSidecarPath = sourcePath + ".db";
                if (File.Exists(sourceSidecarPath))
                {
                    File.Delete(sourceSidecarPath);
                }
                else
                {
                    var altSourceSidecarPath = Path.ChangeExtension(sourcePath, ".db");
                    if (File.Exists(altSourceSidecarPath) && !PathsEqual(altSourceSidecarPath, sourcePath))
                        File.Delete(altSourceSidecarPath);
                }
            }
            catch (Exception exception)
            {
                AppLog.Warning("ProjectWorkspace", $"No se pudo limpiar el archivo sidecar redundante posterior a migración en caliente.", exception);
            }
        }

        // The session gets the reloaded data and the ".qce" path, so later saves go to the new
        // file.
        Session.ApplySnapshot(migratedData, targetPath, markDirty: false);
        Session.MarkSaved();
    }

    private async Task CreateSQLiteBackupIfNeededAsync(string path, CancellationToken cancellationToken)
    {
        // The first save to a new path has nothing to back up.
        if (!File.Exists(path))
            return;

        try
        {
            // A backup failure must not block the save, so it is only logged.
            await repository.CreateNumberedSQLiteBackupAsync(path, 6, "Backup previo a guardado", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AppLog.Warning("ProjectWorkspace", $"No se pudo crear backup SQLite previo para '{path}'.", exception);
        }
    }

    private static bool ShouldMigrateToCurrentFormat(string path)
    {
        // For example, "obra.pepro" returns true and "obra.qce" returns false.
        return !PathsEqual(path, NormalizeCurrentProjectPath(path));
    }

    private static string NormalizeCurrentProjectPath(string path)
    {
        // Blank input yields a bare ".qce".
        if (string.IsNullOrWhiteSpace(path))
            return ".qce";

        var normalized = path;
        // A trailing ".db" is removed before the extension swap: "obra.qce.db" becomes "obra.qce",
        // and "obra.db" becomes "obra" and then "obra.qce".
        if (Path.GetExtension(normalized).Equals(".db", StringComparison.OrdinalIgnoreCase))
            normalized = Path.ChangeExtension(normalized, null) ?? normalized;

        return Path.ChangeExtension(normalized, ".qce")
            ?? normalized;
    }

    private static string ResolveProjectPath(string path)
    {
        // Existing files, and paths that are neither file nor folder, return unchanged; detection
        // decides what happens to them next.
        if (File.Exists(path))
            return path;

        if (!Directory.Exists(path))
            return path;

        // Trailing separators are trimmed, so "Obras/Obra1/" yields "Obra1"; if that still gives
        // no name, the full path is used.
        var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(folderName))
            folderName = Path.GetFileName(Path.GetFullPath(path));

        // Preference order is the file named after the folder (.qce, then .pepro), then the only
        // .qce, then the only .pepro. For example, a folder "Obra1" holding "Obra1.qce" and
        // "otro.qce" opens "Obra1.qce".
        var folderNamedBudget = Path.Combine(path, folderName + ".qce");
        if (File.Exists(folderNamedBudget))
            return folderNamedBudget;

        var folderNamedLegacy = Path.Combine(path, folderName + ".pepro");
        if (File.Exists(folderNamedLegacy))
            return folderNamedLegacy;

        var budgets = Directory.EnumerateFiles(path, "*.qce", SearchOption.TopDirectoryOnly).ToList();
        if (budgets.Count == 1)
            return budgets[0];

        // A single .pepro is returned even when several .qce files exist.
        var legacyProjects = Directory.EnumerateFiles(path, "*.pepro", SearchOption.TopDirectoryOnly).ToList();
        if (legacyProjects.Count == 1)
            return legacyProjects[0];

        // Reached when neither kind has exactly one file, e.g. two .qce files and no .pepro.
        if (budgets.Count > 1 || legacyProjects.Count > 1)
            throw new InvalidDataException($"La carpeta contiene más de un proyecto compatible. Abra el archivo .qce o .pepro exacto dentro de:\n{path}");

        throw new InvalidDataException($"No se encontró un archivo de proyecto compatible dentro de:\n{path}\n\nAbra el archivo .qce o .pepro directamente.");
    }

    private static string GetMigrationBackupPath(string path)
    {
        // The directory is created so File.Copy has a destination. The name carries a timestamp to
        // the second, so with overwrite a second migration within the same second replaces the
        // earlier backup.
        var backupDirectory = ProductPaths.ProjectBackupDirectory(path);
        Directory.CreateDirectory(backupDirectory);
        var backupName = Path.GetFileName(path);
        return Path.Combine(backupDirectory, $"{backupName}.migration_{AppClock.Now:yyyyMMdd_HHmmss}.bak");
    }

    private static string GetJsonBackupPath(string path)
    {
        var backupDirectory = ProductPaths.ProjectBackupDirectory(path);
        if (Directory.Exists(backupDirectory))
        {
            // Any *.bak in the directory counts, newest last-write time first, including migration
            // backups. The fallback path may not exist; the caller checks.
            var candidates = Directory.GetFiles(backupDirectory, "*.bak");
            if (candidates.Length > 0)
            {
                return candidates
                    .OrderByDescending(x => File.GetLastWriteTimeUtc(x))
                    .First();
            }
        }

        return path + ".bak";
    }

    private static bool PathsEqual(string left, string right)
    {
        // Full paths are compared case-insensitively, so relative and differently cased spellings
        // of one file compare equal.
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateMigration(ProjectFileData source, ProjectFileData migrated, string sourcePath, string targetPath)
    {
        // Compares a fixed set of header fields exactly, plus the counts of seven collections. Row
        // contents and other fields such as TipoCambioEurClp are not compared.
        var root = source.Proyecto;
        var target = migrated.Proyecto;

        if (root.Nombre != target.Nombre
            || root.Cliente != target.Cliente
            || root.Ubicacion != target.Ubicacion
            || root.UsuarioNombre != target.UsuarioNombre
            || root.UsuarioRol != target.UsuarioRol
            || root.MonedaPresupuesto != target.MonedaPresupuesto
            || root.EstadoPresupuesto != target.EstadoPresupuesto
            || root.ValorUfClp != target.ValorUfClp
            || root.TipoCambioUsdClp != target.TipoCambioUsdClp
            || root.GastosGeneralesPct != target.GastosGeneralesPct
            || root.UtilidadPct != target.UtilidadPct
            || root.MetrosCuadrados != target.MetrosCuadrados
            || source.Itemizado.Count != migrated.Itemizado.Count
            || source.Materiales.Count != migrated.Materiales.Count
            || source.Cubicacion.Count != migrated.Cubicacion.Count
            || source.Plantillas.Count != migrated.Plantillas.Count
            || source.Apus.Count != migrated.Apus.Count
            || source.Versiones.Count != migrated.Versiones.Count
            || source.OrdenesCambio.Count != migrated.OrdenesCambio.Count)
        {
            throw new InvalidDataException($"La migración del proyecto '{sourcePath}' a '{targetPath}' no conservó los datos principales.");
        }
    }
}
