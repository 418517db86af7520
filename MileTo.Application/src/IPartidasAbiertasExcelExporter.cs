/*
 * Exporter contract where a single Export call writes the given project context to a path.
 */
using MileTo;

namespace MileTo;

public interface IPartidasAbiertasExcelExporter
{
    void Export(ExportProjectContext context, string path);
}
