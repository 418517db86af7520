/*
 * Contract that takes a project export context and writes it to the given path.
 */
using MileTo;

namespace MileTo;

public interface IPdfProjectExporter
{
    void Export(ExportProjectContext context, string path);
}
