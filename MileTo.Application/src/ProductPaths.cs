namespace MileTo;

using System.IO;

/// <summary>Rutas por defecto compartidas para reducir duplicacion en servicios de Application/Infrastructure/Presentation.</summary>
public static class ProductPaths
{
    /// <summary>
    /// Resolved once per process, so later changes to QUBI_PROFILE have no effect.
    /// </summary>
    private static readonly System.Lazy<bool> developmentProfile = new(() =>
        ResolveDevelopmentProfile(System.Environment.GetEnvironmentVariable("QUBI_PROFILE"), System.Environment.ProcessPath));

    public static bool IsDevelopmentProfile()
        => developmentProfile.Value;

    /// <summary>
    /// An explicit profile value wins: only "dev" (any case, trimmed) means development, and any
    /// other non-blank value means release. Without one, the executable path is checked for a
    /// "\publish\" segment.
    /// </summary>
    public static bool ResolveDevelopmentProfile(string? profileValue, string? executablePath)
    {
        if (!string.IsNullOrWhiteSpace(profileValue))
            return profileValue.Trim().Equals("dev", System.StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(executablePath))
            return false;

        // Respaldo: ejecutable ubicado dentro de una carpeta "publish".
        return executablePath.Contains(@"\publish\", System.StringComparison.OrdinalIgnoreCase);
    }

    public static string InstanceNameSuffix()
        => IsDevelopmentProfile() ? "_dev" : string.Empty;

    // ── Resolución de rutas locales ──────────────────────────────────────
    // El estado de la app vive en %LOCALAPPDATA%\MileTo.
    // El nombre del producto es "MileTo" (sin sufijo); solo perfiles de
    // desarrollo usan "MileTo-Dev" y migran desde la carpeta dev legacy.

    /// <summary>Raíz canónica del Local/Data/Backup (carpeta real en disco).</summary>
    public static string CanonicalLocalAppDataRoot()
    {
        // Prefers the canonical folder. Otherwise it tries to rename the legacy "MileToPRO"
        // folder to it, and if that fails it keeps using the legacy folder rather than failing.
        var baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var canonical = Path.Combine(baseDir, "MileTo");
        var legacyPro = Path.Combine(baseDir, "MileToPRO");

        if (Directory.Exists(canonical))
            return canonical;

        if (Directory.Exists(legacyPro))
        {
            try
            {
                Directory.Move(legacyPro, canonical);
                return canonical;
            }
            catch
            {
                // Si no se puede renombrar, se sigue usando la carpeta heredada.
                return legacyPro;
            }
        }

        // Crear vacía, sin copiar la carpeta heredada.
        Directory.CreateDirectory(canonical);
        return canonical;
    }

    /// <summary>
    /// Raíz base de datos actual. En dev migra <c>MileTo\dev</c> a <c>MileTo-Dev</c>;
    /// en release usa la raíz canónica.
    /// </summary>
    public static string GetLocalAppDataRoot()
    {
        // The development root is separate from the canonical one so that development runs never
        // share state with release data. The legacy "MileTo\dev" folder moves only when the new
        // root does not exist yet.
        if (IsDevelopmentProfile())
        {
            var newRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MileTo-Dev");
            var legacyInside = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "MileTo", "dev");
            if (!Directory.Exists(newRoot) && Directory.Exists(legacyInside))
            {
                try
                {
                    Directory.Move(legacyInside, newRoot);
                    return newRoot;
                }
                catch
                {
                    // fall through
                }
            }

            // Reached after a failed move as well, so it creates an empty development root while
            // the legacy data stays in place.
            Directory.CreateDirectory(newRoot);
            return newRoot;
        }

        return CanonicalLocalAppDataRoot();
    }

    public static string AutoSaveDirectory()
        => Path.Combine(GetLocalAppDataRoot(), "Autosave");

    public static string BackupsDirectory()
        => Path.Combine(GetLocalAppDataRoot(), "Backups");

    /// <summary>
    /// Subcarpeta de respaldos rolling para un proyecto específico, derivada de su ruta completa.
    /// Así, respaldos del mismo .qce comparten carpeta; rutas distintas no chocan.
    /// </summary>
    public static string ProjectBackupDirectory(string projectPath)
    {
        // Folder name is file name plus an 8-hex-digit hash of the full path, e.g.
        // "obra.qce_1a2b3c4d". Trimming and lowercasing first make the same path in different case
        // share one folder.
        var safeName = Path.GetFileName(projectPath);
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "ProyectoSinNombre";

        // Hash FNV-1a estable: de la ruta completa, en minúsculas (rutas case-insensitive en Windows).
        uint hash = 2166136261u;
        var normalized = (projectPath ?? "").Trim().ToLowerInvariant();
        foreach (var ch in normalized)
            unchecked { hash = (hash ^ ch) * 16777619u; }

        var uniqueFolder = $"{safeName}_{hash:x8}";
        return Path.Combine(BackupsDirectory(), uniqueFolder);
    }

    public static string DatabaseDirectory()
        => Path.Combine(GetLocalAppDataRoot(), "Database");

    public static string PreferencesFile()
        => Path.Combine(GetLocalAppDataRoot(), "preferences.json");

    public static string AuthDatabaseFile()
        => Path.Combine(GetLocalAppDataRoot(), "auth.db");

    public static string LicenseFile()
        => Path.Combine(GetLocalAppDataRoot(), "license.qclic");

    /// <summary>Ruta por defecto del banco de precios (siempre <c>%LOCALAPPDATA%\MileTo</c>).</summary>
    public static string PriceBankDatabaseFile()
        => Path.Combine(CanonicalLocalAppDataRoot(), "banco_precios.db");

    public static string PriceBankBackupFile()
        => Path.Combine(CanonicalLocalAppDataRoot(), "Backups", "banco_precios.bak");

    /// <summary>
    /// Resuelve la ruta del banco de precios: override indicado o default canónico.
    /// </summary>
    public static string ResolvePriceBankDatabaseFile(string? overridePath = null)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath.Trim();
        return PriceBankDatabaseFile();
    }

    /// <summary>UNC (\\servidor\share\...) — absoluta pero inalcanzable sin LAN.</summary>
    public static bool IsUncPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var p = path.Trim();
        return p.StartsWith(@"\\", System.StringComparison.Ordinal);
    }

    /// <summary>UNC o unidad de red mapeada (DriveType.Network).</summary>
    public static bool IsNetworkOrUncPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        if (IsUncPath(path))
            return true;
        try
        {
            // DriveInfo can throw on malformed or unreachable roots; such paths are treated as not
            // networked.
            var root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new System.IO.DriveInfo(root);
                return drive.DriveType == System.IO.DriveType.Network;
            }
        }
        catch
        {
            // Ignorar errores de lectura en rutas inalcanzables
        }
        return false;
    }

    /// <summary>True si la cadena parece ruta del sistema (rooted o UNC), no solo un nombre de BD en SQL Server.</summary>
    public static bool IsAbsolutePriceBankPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var p = path.Trim();
        return IsUncPath(p) || Path.IsPathRooted(p);
    }

    /// <summary>
    /// Detecta carpetas del cliente de nube bajo un segmento del camino (OneDrive, Dropbox, etc.):
    /// el archivo .db existe localmente pero la sincronización puede bloquearlo.
    /// </summary>
    public static bool IsLikelyCloudSyncPath(string? path)
    {
        // UNC paths are excluded, and a segment must equal a known folder name exactly (ignoring
        // case). A folder such as "MyOneDrive" does not match.
        if (string.IsNullOrWhiteSpace(path) || IsUncPath(path))
            return false;
        var segments = path.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            foreach (var name in CloudSyncFolderNames)
            {
                if (string.Equals(segment, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    private static readonly string[] CloudSyncFolderNames =
    [
        "OneDrive", "Dropbox", "Google Drive", "GoogleDrive", "iCloudDrive", "iCloud Drive", "Box Sync", "BoxSync"
    ];

    public static string EconomicIndicatorsCacheFile()
        => Path.Combine(GetLocalAppDataRoot(), "indicators_cache.json");
}
