namespace MileTo;

#region USER FILE FORMAT

// ═══════════════════════════════════════════════════════════
// .QSH FILE FORMAT  (Raldedor Shared)
// A .QSH file is a JSON file that embeds a snapshot of
// APUs, Artefactos and CircuitosSC for the exported Conjunto.
// This allows the receiver to apply the same configuration
// to a new or existing Conjunto without shared database access.
// ═══════════════════════════════════════════════════════════
public sealed class QshFileData
{
    /// <summary>
    /// Each list starts empty, so a file without one of these sections still deserializes into a
    /// usable object.
    /// </summary>
    public List<ApuRow> Apus { get; set; } = new();
    public List<ArtefactoSCRow> Artefactos { get; set; } = new();
    public List<CircuitoSCRow> CircuitosSC { get; set; } = new();
}
#endregion
