/*
 * Reads workbooks back through ExcelSheetReader. A merged title must come out as one cell spanning
 * its columns, on a grid padded to a minimum size. A missing file must give an empty "Sin datos"
 * sheet instead of throwing.
 */
using ClosedXML.Excel;
using MileTo.Infrastructure.Excel;
using Xunit;

namespace MileTo.Tests;

public class ExcelSheetReaderTests
{
    [Fact]
    public void MergedCell_IsReadOnce_WithTheWidthOfItsColumns_OnAPaddedGrid()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mileto-xlsx-").FullName, "resumen.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Resumen");
            ws.Column(1).Width = 10;
            ws.Column(2).Width = 24;
            ws.Cell(1, 1).Value = "RESUMEN DE OFERTA";
            ws.Range(1, 1, 1, 2).Merge();
            ws.Cell(2, 2).Value = "Alimentadores";
            wb.SaveAs(path);
        }

        var doc = ExcelSheetReader.Read(path);

        Assert.Equal("Resumen", doc.Title);
        var title = Assert.Single(doc.Cells, c => c.Row == 1 && c.Column == 1);
        Assert.DoesNotContain(doc.Cells, c => c.Row == 1 && c.Column == 2);
        var a2 = Assert.Single(doc.Cells, c => c.Row == 2 && c.Column == 1);
        var b2 = Assert.Single(doc.Cells, c => c.Row == 2 && c.Column == 2);
        Assert.Equal("RESUMEN DE OFERTA", title.Text);
        // The merged A1:B1 spans both columns, so its width is A's plus B's, and column B starts
        // where column A ends.
        Assert.Equal(a2.Width + b2.Width, title.Width);
        Assert.Equal(a2.Width, b2.X);
        Assert.Equal("Alimentadores", b2.Text);
        // A small sheet is padded to 7 columns and 20 rows; the merged child is not emitted.
        Assert.Equal(7 * 20 - 1, doc.Cells.Count);
    }

    [Fact]
    public void MissingWorkbook_GivesAnEmptyPlaceholderSheet()
    {
        // A random name in the temporary folder makes sure the path does not exist.
        var doc = ExcelSheetReader.Read(Path.Combine(Path.GetTempPath(), "no-existe-" + Guid.NewGuid().ToString("N") + ".xlsx"));

        Assert.Equal("Sin datos", doc.Title);
        Assert.Empty(doc.Cells);
    }
}
