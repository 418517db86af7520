/*
 * Loads and saves the user's preferences as indented JSON at a single file path, which a test can
 * redirect through a disposable scope. Load recovers an empty or missing file from its .bak copy.
 * Failing that, it builds first-run preferences from older preference files or from project files
 * found on disk, and otherwise returns defaults. Loaded data is sanitized, and a one-time
 * migration flag, RecentProjectsInitialized, is set and persisted so legacy merging stops once
 * recent projects exist. Save writes through a temporary file and then refreshes two backup
 * copies. The interface members forward to static methods, so every instance shares the same
 * static path override.
 */
using System.IO;
using System.Text.Json;

namespace MileTo.Infrastructure;

/// <summary>
/// Almacén de preferencias del usuario en un archivo JSON local.
/// Mantiene entre sesiones: tamaño de fuente, proyectos recientes, valores por defecto del presupuesto,
/// membrete, datos del profesional y preferencias de tema y reportes.
/// </summary>
public class UserPreferencesStore : IUserPreferencesStore
{
    /// <summary>
    /// Shared by reads of the current file and of legacy files. Case-insensitive names let older
    /// files with different casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private const string FileName = "preferences.json";

    /// <summary>
    /// Static, so one override applies to all instances. Besides redirecting the path, a non-null
    /// value turns off legacy migration and project discovery.
    /// </summary>
    private static string? preferencesFilePathOverride;

    /// <summary>
    /// The explicit interface members only forward to the statics, so interface callers and static
    /// callers see the same file and state.
    /// </summary>
    UserPreferences IUserPreferencesStore.Load() => Load();

    void IUserPreferencesStore.Save(UserPreferences prefs) => Save(prefs);

    string IUserPreferencesStore.PreferencesFilePath => PreferencesFilePath;

    IDisposable IUserPreferencesStore.UsePreferencesFilePathForTests(string path) =>
        UsePreferencesFilePathForTests(path);

    /// <summary>
    /// A null or whitespace override falls back to the product path.
    /// </summary>
    public static string PreferencesFilePath =>
        !string.IsNullOrWhiteSpace(preferencesFilePathOverride)
            ? preferencesFilePathOverride!
            : ProductPaths.PreferencesFile();

    /// <summary>
    /// The returned scope restores the value that was active before, so nested scopes unwind
    /// correctly when disposed in reverse order.
    /// </summary>
    public static IDisposable UsePreferencesFilePathForTests(string path)
    {
        var previous = UserPreferencesStore.preferencesFilePathOverride;
        UserPreferencesStore.preferencesFilePathOverride = path;
        return new PreferencesFilePathScope(previous);
    }

    public static UserPreferences Load()
    {
        try
        {
            // Read once so every existence check, copy and read below uses the same path even if
            // the override changes meanwhile.
            var file = PreferencesFilePath;

            // Auto-recuperación desde backup si el archivo no existe o está vacío
            if (!File.Exists(file) || new FileInfo(file).Length == 0)
            {
                // The backup is used only if it is larger than 10 bytes. A failed copy is ignored
                // and the next check then treats the file as still missing.
                if (File.Exists(file + ".bak") && new FileInfo(file + ".bak").Length > 10)
                {
                    try { File.Copy(file + ".bak", file, true); } catch { }
                }
            }

            // Checked again after the recovery attempt: reaching this branch means neither the
            // file nor its backup gave usable content.
            if (!File.Exists(file) || new FileInfo(file).Length == 0)
            {
                // Only non-null when legacy data or project files were found. It is then saved so
                // the next Load reads it. Otherwise defaults are returned without creating a file,
                // and discovery is retried on the next launch.
                var initialPrefs = CreateInitialPreferences();
                if (initialPrefs is not null)
                {
                    Save(initialPrefs);
                    return initialPrefs;
                }
                return new UserPreferences();
            }
            var json = File.ReadAllText(file, System.Text.Encoding.UTF8);
            // Whitespace-only content returns plain defaults, skipping Sanitize and migration.
            if (string.IsNullOrWhiteSpace(json)) return new UserPreferences();
            // A file containing the JSON literal null deserializes to null and is replaced by
            // sanitized defaults.
            var prefs = JsonSerializer.Deserialize<UserPreferences>(json, _opts);
            var sanitized = prefs is null ? new UserPreferences() : Sanitize(prefs);

            // Migration runs only when there are no recent files, the flag is unset and no test
            // override is active. If it finds nothing, the flag stays false and the attempt
            // repeats on every Load.
            if (sanitized.RecentFiles.Count == 0 && !sanitized.RecentProjectsInitialized && preferencesFilePathOverride is null)
            {
                if (TryEnrichRecentProjects(sanitized))
                {
                    sanitized.RecentProjectsInitialized = true;
                    Save(sanitized);
                }
            }
            else if (sanitized.RecentFiles.Count > 0 && !sanitized.RecentProjectsInitialized)
            {
                // Recent files already exist, so the flag is set and saved, ending any future
                // migration for this file.
                sanitized.RecentProjectsInitialized = true;
                Save(sanitized);
            }

            return sanitized;
        }
        catch (Exception ex)
        {
            // Any failure, including malformed JSON or an IO error, is logged and yields defaults.
            // The file on disk is left untouched.
            AppLog.Warning("Preferencias", "No se pudieron leer las preferencias; se usan los valores por defecto", ex);
            return new UserPreferences();
        }
    }

    /// <summary>
    /// Returns null under a test override or when enrichment changed nothing, so callers know
    /// whether there is anything worth saving.
    /// </summary>
    private static UserPreferences? CreateInitialPreferences()
    {
        if (preferencesFilePathOverride is not null)
        {
            return null;
        }

        var prefs = new UserPreferences();
        if (TryEnrichRecentProjects(prefs))
        {
            prefs.RecentProjectsInitialized = true;
            return prefs;
        }

        return null;
    }

    /// <summary>
    /// Merges legacy files in path order into prefs and returns true if any value was added or
    /// replaced, including projects found by folder scanning.
    /// </summary>
    private static bool TryEnrichRecentProjects(UserPreferences prefs)
    {
        if (preferencesFilePathOverride is not null)
        {
            return false;
        }

        var changed = false;
        // Later files overwrite earlier positive numbers and dictionary keys, while text fields
        // keep the first non-empty value found. The loop stops after the first file that leaves
        // RecentFiles non-empty.
        foreach (var legacyFile in GetLegacyPreferencePaths())
        {
            if (!File.Exists(legacyFile)) continue;
            try
            {
                var legacyJson = File.ReadAllText(legacyFile, System.Text.Encoding.UTF8);
                var legacyPrefs = JsonSerializer.Deserialize<UserPreferences>(legacyJson, _opts);
                if (legacyPrefs is null) continue;

                foreach (var file in legacyPrefs.RecentFiles)
                {
                    // Only paths that still exist are kept, and duplicates are compared
                    // case-insensitively, so "C:\A.qce" and "c:\a.qce" count once.
                    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) continue;
                    if (!prefs.RecentFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                    {
                        prefs.RecentFiles.Add(file);
                        changed = true;
                    }
                }

                foreach (var pinned in legacyPrefs.PinnedRecentFiles)
                {
                    if (string.IsNullOrWhiteSpace(pinned) || !File.Exists(pinned)) continue;
                    if (!prefs.PinnedRecentFiles.Contains(pinned, StringComparer.OrdinalIgnoreCase))
                    {
                        prefs.PinnedRecentFiles.Add(pinned);
                        changed = true;
                    }
                }

                if (string.IsNullOrWhiteSpace(prefs.LastUserEmail) && !string.IsNullOrWhiteSpace(legacyPrefs.LastUserEmail))
                {
                    prefs.LastUserEmail = legacyPrefs.LastUserEmail;
                    changed = true;
                }

                // A value of zero or less is treated as unset; any positive legacy value replaces
                // the current one.
                if (legacyPrefs.DefaultGastosGeneralesPct > 0)
                {
                    prefs.DefaultGastosGeneralesPct = legacyPrefs.DefaultGastosGeneralesPct;
                    changed = true;
                }

                if (legacyPrefs.DefaultUtilidadPct > 0)
                {
                    prefs.DefaultUtilidadPct = legacyPrefs.DefaultUtilidadPct;
                    changed = true;
                }

                if (legacyPrefs.DefaultMermasPct > 0)
                {
                    prefs.DefaultMermasPct = legacyPrefs.DefaultMermasPct;
                    changed = true;
                }

                if (legacyPrefs.DefaultHerramientasPct > 0)
                {
                    prefs.DefaultHerramientasPct = legacyPrefs.DefaultHerramientasPct;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.DefaultProjectFolder) &&
                    string.IsNullOrWhiteSpace(prefs.DefaultProjectFolder))
                {
                    prefs.DefaultProjectFolder = legacyPrefs.DefaultProjectFolder;
                    changed = true;
                }

                // Merged key by key, so keys already in prefs survive unless the legacy file has
                // the same key.
                if (legacyPrefs.DefaultSueldos is { Count: > 0 })
                {
                    prefs.DefaultSueldos ??= new Dictionary<string, decimal>();
                    foreach (var s in legacyPrefs.DefaultSueldos)
                        prefs.DefaultSueldos[s.Key] = s.Value;
                    changed = true;
                }

                if (legacyPrefs.DefaultMoDuracionMeses > 0)
                {
                    prefs.DefaultMoDuracionMeses = legacyPrefs.DefaultMoDuracionMeses;
                    changed = true;
                }

                if (legacyPrefs.DefaultLeyesSocialesMoPct > 0)
                {
                    prefs.DefaultLeyesSocialesMoPct = legacyPrefs.DefaultLeyesSocialesMoPct;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.DefaultMoCurvePreset))
                {
                    prefs.DefaultMoCurvePreset = legacyPrefs.DefaultMoCurvePreset;
                    changed = true;
                }

                if (legacyPrefs.DefaultGastosOperacionalesPrecios is { Count: > 0 })
                {
                    prefs.DefaultGastosOperacionalesPrecios ??= new Dictionary<string, decimal>();
                    foreach (var g in legacyPrefs.DefaultGastosOperacionalesPrecios)
                        prefs.DefaultGastosOperacionalesPrecios[g.Key] = g.Value;
                    changed = true;
                }

                // Replaced as a whole list rather than merged.
                if (legacyPrefs.DefaultGastosOperacionalesPlantilla is { Count: > 0 })
                {
                    prefs.DefaultGastosOperacionalesPlantilla = legacyPrefs.DefaultGastosOperacionalesPlantilla;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.LetterheadCompanyName) && string.IsNullOrWhiteSpace(prefs.LetterheadCompanyName))
                {
                    prefs.LetterheadCompanyName = legacyPrefs.LetterheadCompanyName;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.LetterheadRut) && string.IsNullOrWhiteSpace(prefs.LetterheadRut))
                {
                    prefs.LetterheadRut = legacyPrefs.LetterheadRut;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.ProfessionalName) && string.IsNullOrWhiteSpace(prefs.ProfessionalName))
                {
                    prefs.ProfessionalName = legacyPrefs.ProfessionalName;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.ProfessionalRole) && string.IsNullOrWhiteSpace(prefs.ProfessionalRole))
                {
                    prefs.ProfessionalRole = legacyPrefs.ProfessionalRole;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.ProfessionalRegistroSec) && string.IsNullOrWhiteSpace(prefs.ProfessionalRegistroSec))
                {
                    prefs.ProfessionalRegistroSec = legacyPrefs.ProfessionalRegistroSec;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(legacyPrefs.ProfessionalSignatureImagePath) && string.IsNullOrWhiteSpace(prefs.ProfessionalSignatureImagePath))
                {
                    prefs.ProfessionalSignatureImagePath = legacyPrefs.ProfessionalSignatureImagePath;
                    changed = true;
                }

                if (legacyPrefs.KeyboardShortcuts is { Count: > 0 })
                {
                    prefs.KeyboardShortcuts ??= new Dictionary<string, string>();
                    foreach (var ks in legacyPrefs.KeyboardShortcuts)
                        prefs.KeyboardShortcuts[ks.Key] = ks.Value;
                    changed = true;
                }

                if (legacyPrefs.RecentObservations is { Count: > 0 })
                {
                    prefs.RecentObservations = legacyPrefs.RecentObservations;
                    changed = true;
                }
            }
            catch { }

            // Values merged from this file are kept even if a later read throws, because the catch
            // above only skips the rest of that file.
            if (prefs.RecentFiles.Count > 0) break;
        }

        // Folder scanning runs only when no legacy file supplied an existing recent project.
        if (prefs.RecentFiles.Count == 0)
        {
            var discovered = AutoDiscoverProjects(prefs.DefaultProjectFolder);
            if (discovered.Count > 0)
            {
                prefs.RecentFiles.AddRange(discovered);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// The path list differs by profile, and the last three paths are checked in both profiles.
    /// Order matters because earlier hits can stop the merge loop.
    /// </summary>
    private static IEnumerable<string> GetLegacyPreferencePaths()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (ProductPaths.IsDevelopmentProfile())
        {
            yield return Path.Combine(local, "MileTo", FileName);
            yield return Path.Combine(local, "MileTo", "preferences.json.bak");
            yield return Path.Combine(local, "MileTo-Development", FileName);
        }
        else
        {
            yield return Path.Combine(local, "MileTo", "dev", FileName);
            yield return Path.Combine(local, "MileTo", "dev", "preferences.json.bak");
            yield return Path.Combine(local, "MileTo", "preferences.json.bak");
            yield return Path.Combine(local, "MileTo-Development", FileName);
        }
        yield return Path.Combine(local, "MileTo", "Backups", "preferences.bak");
        yield return Path.Combine(local, "MileToPRO", FileName);
        yield return Path.Combine(local, "PresupuestoElectricoPRO", FileName);
    }

    /// <summary>
    /// Scans the default folder, known subfolders of Documents and Documents itself, top level
    /// only. Unreadable folders are skipped.
    /// </summary>
    private static List<string> AutoDiscoverProjects(string? defaultFolder)
    {
        var folders = new List<string>();
        if (!string.IsNullOrWhiteSpace(defaultFolder) && Directory.Exists(defaultFolder))
            folders.Add(defaultFolder);

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(docs) && Directory.Exists(docs))
        {
            var projects = Path.Combine(docs, "Presupuestos Electricos");
            if (Directory.Exists(projects)) folders.Add(projects);
            var tormetorCost = Path.Combine(docs, "MileTo");
            if (Directory.Exists(tormetorCost)) folders.Add(tormetorCost);
            var tormetor = Path.Combine(docs, "MileTo");
            if (Directory.Exists(tormetor)) folders.Add(tormetor);
            folders.Add(docs);
        }

        var files = new List<FileInfo>();
        foreach (var folder in folders)
        {
            try
            {
                var dir = new DirectoryInfo(folder);
                var candidates = dir.GetFiles("*.qce", SearchOption.TopDirectoryOnly);
                foreach (var f in candidates)
                {
                    if (IsCandidateProjectFile(f)) files.Add(f);
                }
            }
            catch { }
        }

        // The same file reached through two folder entries collapses to one path. The newest eight
        // by write time are kept: for example, 12 candidates yield the 8 most recently written.
        return files
            .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(8)
            .Select(f => f.FullName)
            .ToList();
    }

    /// <summary>
    /// Rejects dot-prefixed names and names carrying autosave or backup markers anywhere. For
    /// example, "obra.bak.qce" is rejected while "obra.qce" is kept.
    /// </summary>
    private static bool IsCandidateProjectFile(FileInfo file)
    {
        // The exact extension is compared because a three-letter GetFiles pattern can also match
        // longer extensions such as ".qcex" on Windows.
        if (!file.Extension.Equals(".qce", StringComparison.OrdinalIgnoreCase)) return false;
        var name = file.Name;
        if (name.StartsWith(".", StringComparison.Ordinal)) return false;
        if (name.Contains(".autosave", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains(".bak", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains(".pre-", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains(".backup", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Contains(".sobrescrito", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Errors are logged and never thrown, so callers cannot tell whether the write succeeded.
    /// </summary>
    public static void Save(UserPreferences prefs)
    {
        try
        {
            var file = PreferencesFilePath;
            // Creates the folder first, which matters when a test override points at a new
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var json = JsonSerializer.Serialize(prefs, _opts);

            // K-02: Escritura atómica — primero un .tmp y luego un Move atómico.
            // Si la app se cierra durante la escritura, el archivo original queda intacto.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, json, System.Text.Encoding.UTF8);
            File.Move(tmp, file, overwrite: true);

            // Backup automático secundario
            try
            {
                // The copy next to the file is what Load recovers from. A failure here is ignored
                // because the main file has already been replaced.
                File.Copy(file, file + ".bak", true);
                // Backup terciario en la raíz local de la aplicación
                var backupDir = Path.Combine(ProductPaths.CanonicalLocalAppDataRoot(), "preferences.bak");
                File.Copy(file, backupDir, true);
            }
            catch { }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Preferencias", "No se pudieron guardar las preferencias en disco", ex);
        }
    }

    /// <summary>K-01: Saneamiento de preferencias cargadas — valida rangos y valores seguros.</summary>
    private static UserPreferences Sanitize(UserPreferences p)
    {
        // Font size: bounds validation
        if (p.FontSize < 7.5f || p.FontSize > 13f)  p.FontSize = 9f;
 
        // Page sizes: map to valid values
        var validSizes = new[] { 50, 100, 250, 500, 1000 };
        // Any page size outside the fixed list, e.g. 200, becomes 250.
        if (!validSizes.Contains(p.MaterialsPageSize)) p.MaterialsPageSize = 250;

        // Panel dimensions: reasonable defaults if out-of-range
        if (p.CubicacionPanelWidth < 200)     p.CubicacionPanelWidth = 485;
 
        // Strings: trim & normalize
        p.OnboardingVersion = (p.OnboardingVersion ?? "").Trim();
        // Unlike the other text fields, the email is also lowercased.
        p.LastUserEmail = (p.LastUserEmail ?? "").Trim().ToLowerInvariant();
        p.DefaultProjectFolder = (p.DefaultProjectFolder ?? "").Trim();
        p.LetterheadCompanyName = (p.LetterheadCompanyName ?? "").Trim();
        p.LetterheadRut = (p.LetterheadRut ?? "").Trim();
        p.LetterheadAddress = (p.LetterheadAddress ?? "").Trim();
        p.LetterheadPhone = (p.LetterheadPhone ?? "").Trim();
        p.LetterheadEmail = (p.LetterheadEmail ?? "").Trim();
        p.LetterheadWebsite = (p.LetterheadWebsite ?? "").Trim();
        p.LetterheadLogoPath = (p.LetterheadLogoPath ?? "").Trim();
        p.ProfessionalName = (p.ProfessionalName ?? "").Trim();
        p.ProfessionalRut = (p.ProfessionalRut ?? "").Trim();
        p.ProfessionalRole = (p.ProfessionalRole ?? "").Trim();
        p.ProfessionalRegistroSec = (p.ProfessionalRegistroSec ?? "").Trim();
        p.ProfessionalSignatureImagePath = (p.ProfessionalSignatureImagePath ?? "").Trim();
        p.ProfessionalPhone = (p.ProfessionalPhone ?? "").Trim();
        p.ProfessionalEmail = (p.ProfessionalEmail ?? "").Trim();
        p.ProfessionalSecClass = (p.ProfessionalSecClass ?? "").Trim();
        p.LetterheadClientLogoPath = (p.LetterheadClientLogoPath ?? "").Trim();
        if (p.ProfessionalSignatureWidthMm < 0)  p.ProfessionalSignatureWidthMm = 0;
        if (p.ProfessionalSignatureHeightMm < 0)  p.ProfessionalSignatureHeightMm = 0;
        // Null collections and sub-objects are replaced, so later code can use them without null
        // checks. Empty lists are kept as they are.
        p.RecentFiles ??= [];
        p.SidebarGroupsExpanded ??= new();
        p.CorporateTheme ??= new CorporateThemePreferences();
        p.DashboardWidgetLayout ??= new DashboardWidgetLayoutPreferences();
        p.ReportTemplate ??= new ReportTemplatePreferences();
        p.DashboardWidgetLayout.WidgetOrder ??= ["Alertas", "KPIs", "TopPartidas", "MaterialesCriticos", "Areas", "Revision", "Sensibilidad"];
        p.DashboardWidgetLayout.WidgetHeights ??= new();
        p.ReportTemplate.OrderedFields ??= ["Logo", "Proyecto", "Cliente", "Resumen UF", "Itemizado", "Condiciones", "Firma"];
        p.CorporateTheme.Name = string.IsNullOrWhiteSpace(p.CorporateTheme.Name) ? "Corporativo" : p.CorporateTheme.Name.Trim();
        // Relies on LetterheadCompanyName having been trimmed above.
        p.CorporateTheme.CompanyName = string.IsNullOrWhiteSpace(p.CorporateTheme.CompanyName) ? p.LetterheadCompanyName : p.CorporateTheme.CompanyName.Trim();
        // Each colour is normalized separately, and an invalid value falls back to its own
        // default.
        p.CorporateTheme.PrimaryHex = NormalizeHex(p.CorporateTheme.PrimaryHex, "#0C3B5E");
        p.CorporateTheme.AccentHex = NormalizeHex(p.CorporateTheme.AccentHex, "#0F6CBD");
        p.CorporateTheme.BackgroundHex = NormalizeHex(p.CorporateTheme.BackgroundHex, "#F7F9FC");
        p.CorporateTheme.LogoPath = (p.CorporateTheme.LogoPath ?? "").Trim();
        p.CorporateTheme.FontFamily = string.IsNullOrWhiteSpace(p.CorporateTheme.FontFamily) ? "Segoe UI" : p.CorporateTheme.FontFamily.Trim();
 
        // Limitar archivos recientes a máximo 8
        while (p.RecentFiles.Count > 8) p.RecentFiles.RemoveAt(p.RecentFiles.Count - 1);

        // Runs after every other field has been sanitized.
        KeyboardShortcutPreferences.Sanitize(p);
 
        // The same instance is returned, mutated in place.
        return p;
    }

    /// <summary>
    /// Accepts 3- or 6-digit hex, with or without "#". For example, " 0c3 " becomes "#00CC33",
    /// while "#12345" returns the fallback.
    /// </summary>
    private static string NormalizeHex(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var normalized = value.Trim();
        if (!normalized.StartsWith("#", StringComparison.Ordinal))
        {
            normalized = "#" + normalized;
        }

        var body = normalized[1..];
        if (body.Length == 3)
        {
            body = string.Concat(body.Select(c => new string(c, 2)));
        }

        if (body.Length != 6 || body.Any(c => !Uri.IsHexDigit(c)))
        {
            return fallback;
        }

        return "#" + body.ToUpperInvariant();
    }

    /// <summary>
    /// Returned by UsePreferencesFilePathForTests; disposing it resets the static override.
    /// </summary>
    private sealed class PreferencesFilePathScope : IDisposable
    {
        private readonly string? previous;

        public PreferencesFilePathScope(string? previous)
        {
            this.previous = previous;
        }

        public void Dispose()
        {
            // Restores the previous value even when it was null, which re-enables the product path
            // and legacy migration.
            UserPreferencesStore.preferencesFilePathOverride = previous;
        }
    }
}
