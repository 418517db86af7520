/*
 * Names the current and legacy project file extensions plus the autosave and SQLite suffixes, and
 * checks whether an extension is a supported project extension.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Extensiones de proyecto: actual (.qce) y heredado (.pepro, dual-read).
/// </summary>
public static class ProjectFileTypes
{
    public const string CurrentExtension = ".qce";
    public const string LegacyExtension = ".pepro";
    public const string AutoSaveSuffix = ".autosave";
    public const string SqliteSuffix = ".db";

    public static IReadOnlyList<string> SupportedExtensions { get; } = new[]
    {
        CurrentExtension,
        LegacyExtension
    };

    /// <summary>
    /// Expects the leading dot and ignores case: ".QCE" matches, "qce" does not.
    /// </summary>
    public static bool IsSupportedProjectExtension(string ext)
        => ext.Equals(CurrentExtension, StringComparison.OrdinalIgnoreCase)
           || ext.Equals(LegacyExtension, StringComparison.OrdinalIgnoreCase);
}
