/*
 * Contract for writing an ExportProjectContext out to the given file path.
 */
using MileTo;

namespace MileTo;

public interface IPresentationLetterDocxExporter
{
    void Export(ExportProjectContext context, string path);
}
