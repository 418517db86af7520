/*
 * Writes one material, one labor row and one totals row to a .qce file in a fresh temporary folder
 * without a spreadsheet path. It reads the file back and checks that codes, quantities and money
 * amounts survive, along with the file version.
 */
using Xunit;

namespace MileTo.Tests;

public class QceProjectFileTests
{
    [Fact]
    public void SavedQce_LoadsBack_ItemsQuantitiesAndPrices()
    {
        var dir = Directory.CreateTempSubdirectory("mileto-qce-");
        var path = Path.Combine(dir.FullName, "obra.qce");
        var materials = new List<MaterialRow> { new() { Codigo = "CAB-25", Descripcion = "Cable 2,5 mm2", Unidad = "m", MatClp = 850m, MoClp = 120m } };
        // The labor total is 120 × 40 = 4800, and the totals row adds 850 × 40 = 34000 of material
        // to reach 38800.
        var labor = new List<MOTableRow> { new() { ItemId = "1.1", Tarea = "Tendido", Unit = "m", Costo = 120m, Cant = 40m, Total = 4800m } };
        var totals = new List<TotalesRow> { new() { Item = "1", Descripcion = "Alimentadores", MaterialesClp = 34000m, ManoObraClp = 4800m, TotalClp = 38800m } };

        QCElectricalProjectFileService.SaveProject(path, materials, labor, totals, spreadsheetPath: null);
        var loaded = QCElectricalProjectFileService.LoadProject(path);

        Assert.NotNull(loaded);
        var m = Assert.Single(loaded!.Materials!);
        Assert.Equal(("CAB-25", "Cable 2,5 mm2", 850m, 120m), (m.Codigo, m.Descripcion, m.MatClp, m.MoClp));
        var mo = Assert.Single(loaded.MORows!);
        Assert.Equal((40m, 4800m), (mo.Cant, mo.Total));
        Assert.Equal(38800m, Assert.Single(loaded.TotalesRows!).TotalClp);
        Assert.Equal(1, loaded.Version);
        // No file with the .sav suffix may remain beside the saved project after the save.
        Assert.False(File.Exists(path + ".sav"));
    }
}
