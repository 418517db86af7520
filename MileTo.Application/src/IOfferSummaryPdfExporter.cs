/*
 * Contract for writing an ExportProjectContext to a file at the given path.
 */
using MileTo;

namespace MileTo;

public interface IOfferSummaryPdfExporter
{
    void Export(ExportProjectContext context, string path);
}
