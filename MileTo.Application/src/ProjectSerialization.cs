/*
 * Holds the shared JSON settings for project files and the rules for telling project files apart
 * by the end of their path. The same helpers also build the path of a project's autosave copy.
 * Every check looks only at the path string, so nothing is read from disk here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

public static class ProjectJsonSerializer
{
    /// <summary>
    /// Output is indented, and property names match on read regardless of letter case.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

public static class ProjectStoragePaths
{
    /// <summary>
    /// A blank path is never a SQLite project. The two compound endings accept a path outright;
    /// otherwise the last extension decides.
    /// </summary>
    public static bool IsSqliteProjectFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (path.EndsWith(".pepro.db", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (path.EndsWith(".qce.db", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var extension = Path.GetExtension(path);
        return ProjectFileTypes.IsSupportedProjectExtension(extension) ||
               extension.Equals(".db", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsJsonProjectFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase);
    }

    public static string AutoSaveDirectory() => ProductPaths.AutoSaveDirectory();

    public static string SQLiteDirectory() => ProductPaths.DatabaseDirectory();

    public static string GetAutoSavePathForProject(string projectPath, string fallbackProjectName)
    {
        var directory = AutoSaveDirectory();
        var projectName = Path.GetFileNameWithoutExtension(projectPath);
        if (string.IsNullOrWhiteSpace(projectName))
        {
            projectName = fallbackProjectName;
        }

        // The original extension is kept and ".autosave" is appended. For example,
        // "C:\p\Obra.pepro" gives "<autosave dir>\Obra.pepro.autosave", while a blank path with
        // fallback "Nuevo" gives "Nuevo.qce.autosave".
        var ext = string.IsNullOrWhiteSpace(projectPath) ? ".qce" : Path.GetExtension(projectPath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".qce";
        }

        return Path.Combine(directory, $"{projectName}{ext}.autosave");
    }
}
