namespace MileTo.Wpf.Features.EconomicEditor;

/// <summary>
/// ViewModel para un concepto económico dentro del grid del EconomicEditorView.
/// Wrapper mutable sobre EconomicConcept con propiedades enlazables.
/// </summary>
public sealed record EconomicConceptVm
{
    /// <summary>
    /// Identity stays fixed for the record's lifetime; the code below is editable and is what
    /// results are matched by.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string ConceptCode { get; set; } = "";
    public string ConceptName { get; set; } = "";
    public string Category { get; set; } = "Indirecto";
    public string ConceptType { get; set; } = "Porcentaje";
    /// <summary>
    /// Default labels must match keys in the editor's lookup tables, or the parsing falls back to
    /// its own defaults.
    /// </summary>
    public string BaseType { get; set; } = "SubtotalAnterior";
    public decimal RateOrAmount { get; set; }
    public int SortOrder { get; set; }
    public bool IsInformative { get; set; }
    public bool IncludedInTotal { get; set; } = true;
    public bool IsActive { get; set; } = true;

    // Resultados de cálculo — se actualizan después de CalculateAsync()
    public decimal CalculatedValue { get; set; }
    public decimal SubtotalBefore { get; set; }
    public decimal SubtotalAfter { get; set; }
}
