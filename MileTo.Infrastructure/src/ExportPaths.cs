namespace MileTo.Infrastructure;

/// <summary>
/// Folder handling shared by the exporters.
/// </summary>
internal static class ExportPaths
{
    /// <summary>
    /// Creates the folder an export path names. A bare file name (empty folder part) or a root
    /// path (no folder part) names none, so nothing is created; an existing folder is left as is.
    /// </summary>
    public static void EnsureFolderOf(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
    }
}
