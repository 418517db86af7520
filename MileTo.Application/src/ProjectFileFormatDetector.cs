/*
 * Tells a project file's storage format from its content. A file starting with the 16-byte SQLite
 * header is Sqlite. Otherwise it must parse as JSON whose root object carries a known project key
 * to count as LegacyJson. A missing file, an open or read failure, or unrecognised content yields
 * Unknown instead of an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MileTo;

/// <summary>Formato del archivo de proyecto según firma/contenido.</summary>
public enum ProjectFileFormat
{
    /// <summary>
    /// Unknown is 0, so an uninitialised ProjectFileFormat value reads as Unknown.
    /// </summary>
    Unknown = 0,
    LegacyJson = 2,
    Sqlite = 1
}

/// <summary>
/// Detecta si un archivo .qce/.pepro es JSON antiguo o base SQLite (.qce embebido).
/// No depende de UI ni de implementaciones concretas.
/// </summary>
public interface IProjectFileFormatDetector
{
    ProjectFileFormat Detect(string path);
}

public sealed class ProjectFileFormatDetector : IProjectFileFormatDetector
{
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    public ProjectFileFormat Detect(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return ProjectFileFormat.Unknown;

        try
        {
            // FileShare.ReadWrite lets the file be opened while another process holds it open for
            // writing.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Detect(stream);
        }
        catch
        {
            return ProjectFileFormat.Unknown;
        }
    }

    private static ProjectFileFormat Detect(Stream stream)
    {
        Span<byte> header = stackalloc byte[SqliteHeader.Length];
        // Read may return fewer bytes; a short read, as with a file under 16 bytes, skips the
        // SQLite match.
        var read = stream.Read(header);
        if (read == SqliteHeader.Length && header.SequenceEqual(SqliteHeader))
            return ProjectFileFormat.Sqlite;

        if (stream.CanSeek)
            stream.Position = 0;

        try
        {
            using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            return LooksLikeProjectJson(doc.RootElement)
                ? ProjectFileFormat.LegacyJson
                : ProjectFileFormat.Unknown;
        }
        catch
        {
            return ProjectFileFormat.Unknown;
        }
    }

    private static bool LooksLikeProjectJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return false;

        // "Proyecto" must be an object, while any other listed key counts whatever its value, so
        // {"Apus": null} passes but {"Proyecto": 1} alone fails; keys match case-sensitively.
        if (root.TryGetProperty("Proyecto", out var proyecto)
            && proyecto.ValueKind == JsonValueKind.Object)
            return true;

        return root.TryGetProperty("Itemizado", out _)
               || root.TryGetProperty("Materiales", out _)
               || root.TryGetProperty("Cubicacion", out _)
               || root.TryGetProperty("Plantillas", out _)
               || root.TryGetProperty("Apus", out _)
               || root.TryGetProperty("Versiones", out _)
               || root.TryGetProperty("OrdenesCambio", out _);
    }
}
