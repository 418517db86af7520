using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MileTo;

/// <summary>
/// Representa un preset o configuración guardable de conversión de familias (ej. "Bticino Magic ➔ Bticino Matix").
/// </summary>
public sealed class FamilyConversionPreset
{
    /// <summary>
    /// New presets get a fresh 32-character hex id; factory presets replace it with fixed ids so
    /// they can be matched on disk.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string SourcePrefix { get; set; } = "";
    public string TargetPrefix { get; set; } = "";
    /// <summary>
    /// Case-insensitive keys, but a deserialized preset gets a default comparer dictionary, so
    /// lookups after loading are case-sensitive.
    /// </summary>
    public Dictionary<string, string> ItemOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IsFactory { get; set; }

    public override string ToString() => Name;
}
