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
    /// Case-insensitive keys; an assigned dictionary (e.g. from deserialization) is copied into a
    /// case-insensitive one, so lookups after loading stay case-insensitive.
    /// </summary>
    public Dictionary<string, string> ItemOverrides
    {
        get => _itemOverrides;
        set => _itemOverrides = value is null ? null! : new(value, StringComparer.OrdinalIgnoreCase);
    }
    private Dictionary<string, string> _itemOverrides = new(StringComparer.OrdinalIgnoreCase);
    public bool IsFactory { get; set; }

    public override string ToString() => Name;
}
