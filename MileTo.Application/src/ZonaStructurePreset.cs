/*
 * Describes a named, categorised list of zona names kept as a preset; each new instance gets a
 * fresh 32-character hyphenless GUID Id and a UTC creation time.
 */
namespace MileTo;
public sealed class ZonaStructurePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "Personalizado";
    public string Icon { get; set; } = "⭐";
    public string Description { get; set; } = string.Empty;
    public List<string> Zonas { get; set; } = new();
    public bool IsFactory { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Returns Name, so lists and combo boxes that call ToString show the preset's name.
    /// </summary>
    public override string ToString() => Name;
}
