using System.IO;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Informacion rica de un proyecto reciente: ruta, nombre, fecha de ultima
/// modificacion y si fue marcado por el usuario.
/// </summary>
public sealed record RecentProjectInfo(string Path, string Name, DateTime LastModified, bool IsPinned = false)
{
    /// <summary>
    /// DateTime.MinValue is used as the marker for a file that is missing or unreadable.
    /// </summary>
    public bool IsMissing => LastModified == DateTime.MinValue;

    public string DisplayDate => IsMissing ? "No encontrado" : LastModified.ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));
}

/// <summary>
/// Persiste la lista de proyectos recientes y destacados en las preferencias
/// del usuario. Es la fuente unica que consumen tanto el shell principal como
/// la pantalla de inicio.
///
/// La persistencia se delega a un <see cref="IUserPreferencesStore"/>, que
/// por defecto es el del WpfAppHost. Si aun no hay host disponible (p.ej. en
/// tests unitarios), cae a un fallback in-memory.
/// </summary>
public sealed class RecentProjectsService
{
    private const int MaxRecent = 8;
    private readonly IUserPreferencesStore preferencesStore;

    public RecentProjectsService(IUserPreferencesStore? preferencesStore = null)
    {
        this.preferencesStore = preferencesStore
            ?? WpfAppHost.Current?.UserPreferencesStore
            ?? new InMemoryUserPreferencesStore(null);
    }

    /// <summary>
    /// Devuelve los proyectos recientes con su informacion disponible.
    /// Si el archivo ya no existe, marca IsMissing para que la UI lo pueda
    /// ofrecer como "quitar de la lista" sin intentar abrirlo.
    /// </summary>
    public IReadOnlyList<RecentProjectInfo> GetProjects()
    {
        var prefs = preferencesStore.Load();
        // Pinned paths are normalized and recent paths are not. A recent entry counts as pinned
        // when its normalized form matches, ignoring case.
        var pinnedSet = new HashSet<string>(prefs.PinnedRecentFiles.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        return prefs.RecentFiles
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(f =>
            {
                var pinned = pinnedSet.Contains(Normalize(f));
                try
                {
                    return File.Exists(f)
                        ? new RecentProjectInfo(f, Path.GetFileNameWithoutExtension(f), File.GetLastWriteTime(f), pinned)
                        : new RecentProjectInfo(f, Path.GetFileNameWithoutExtension(f) ?? f, DateTime.MinValue, pinned);
                }
                catch
                {
                    return new RecentProjectInfo(f, Path.GetFileNameWithoutExtension(f) ?? f, DateTime.MinValue, pinned);
                }
            })
            .OrderByDescending(p => p.IsPinned)
            .ToList();
    }

    /// <summary>
    /// Agrega un proyecto al inicio de la lista (dedupe + truncado a 8).
    /// </summary>
    public void AddProject(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Normalizing before storing means relative paths and stray whitespace don't create
        // duplicates.
        path = Normalize(path);

        var prefs = preferencesStore.Load();
        // Quitar duplicados existentes
        prefs.RecentFiles.RemoveAll(r => Equivalent(r, path));
        prefs.RecentFiles.Insert(0, path);

        // Truncar
        while (prefs.RecentFiles.Count > MaxRecent)
        {
            // Quitar de pinned el que vamos a remover de recent
            var toRemove = prefs.RecentFiles[^1];
            prefs.RecentFiles.RemoveAt(prefs.RecentFiles.Count - 1);
            // A pin can only survive while its path is in the recent list, so truncation drops the
            // pin along with the entry.
            prefs.PinnedRecentFiles.RemoveAll(r => Equivalent(r, toRemove));
        }

        preferencesStore.Save(prefs);
    }

    /// <summary>
    /// Alterna el estado destacado. Devuelve true si quedo destacado.
    /// </summary>
    public bool TogglePin(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        path = Normalize(path);
        var prefs = preferencesStore.Load();
        var wasPinned = prefs.PinnedRecentFiles.Any(r => Equivalent(r, path));
        if (wasPinned)
        {
            prefs.PinnedRecentFiles.RemoveAll(r => Equivalent(r, path));
            preferencesStore.Save(prefs);
            return false;
        }
        else
        {
            // Aseguramos que tambien este en la lista reciente
            if (!prefs.RecentFiles.Any(r => Equivalent(r, path)))
            {
                // Pinning a path that isn't listed puts it first. This doesn't truncate, so the
                // list can grow past MaxRecent until the next AddProject.
                prefs.RecentFiles.Insert(0, path);
            }
            prefs.PinnedRecentFiles.Add(path);
            preferencesStore.Save(prefs);
            return true;
        }
    }

    public bool IsPinned(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var prefs = preferencesStore.Load();
        return prefs.PinnedRecentFiles.Any(r => Equivalent(r, path));
    }

    /// <summary>
    /// Quita un proyecto de la lista reciente.
    /// </summary>
    public void RemoveProject(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        path = Normalize(path);
        var prefs = preferencesStore.Load();
        var changed = prefs.RecentFiles.RemoveAll(r => Equivalent(r, path)) > 0;
        changed |= prefs.PinnedRecentFiles.RemoveAll(r => Equivalent(r, path)) > 0;
        if (changed)
        {
            preferencesStore.Save(prefs);
        }
    }

    /// <summary>
    /// Quita proyectos cuyo archivo ya no existe. Util para la opcion
    /// "Limpiar no encontrados" en el menu contextual.
    /// </summary>
    public void RemoveMissing()
    {
        var prefs = preferencesStore.Load();
        // File.Exists is checked on the raw stored string, without normalization.
        var missingCount = prefs.RecentFiles.RemoveAll(f => !File.Exists(f));
        var missingPinned = prefs.PinnedRecentFiles.RemoveAll(f => !File.Exists(f));
        if (missingCount > 0 || missingPinned > 0)
        {
            preferencesStore.Save(prefs);
        }
    }

    private static string Normalize(string path)
    {
        // GetFullPath throws on malformed paths, so the trimmed raw text is used instead of
        // failing.
        try { return Path.GetFullPath(path.Trim()); }
        catch { return path.Trim(); }
    }

    private static bool Equivalent(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
}
