namespace MileTo.Infrastructure;

/// <summary>
/// Offer summary workbook in the customer's Excel layout (Solvozo preset).
/// </summary>
public interface ISolvozoOfferSummaryExcelExporter
{
    /// <summary>
    /// Writes to the given path.
    /// </summary>
    void Export(ExportProjectContext context, string path);
}
