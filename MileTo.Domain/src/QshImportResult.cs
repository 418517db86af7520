namespace MileTo;

#region QSH IMPORT

/// <summary>Result of a .QSH file import operation.</summary>
public class QshImportResult
{
    /// <summary>
    /// Success and Error are set independently, so callers should check Success rather than rely on
    /// Error being null.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>Number of APUs imported and merged.</summary>
    public int ApusImported { get; set; }

    /// <summary>Number of Artefactos imported.</summary>
    public int ArtefactosImported { get; set; }

    /// <summary>Number of Circuitos imported.</summary>
    public int CircuitosImported { get; set; }
}
#endregion
