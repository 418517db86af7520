/*
 * Checks application rules on small inputs: pasting a tab-separated itemizado with and without a
 * header, evaluating stored takeoff expressions and rounding them, recomputing a purchase row when
 * its tolerance changes, and cleaning up project names. Each test calls its use case or service
 * directly.
 */
using Xunit;

namespace MileTo.Tests;

public class ApplicationRulesTests
{
    private static readonly PegarItemizadoUseCase Paste = new(new ImportarItemizadoUseCase());

    [Fact]
    public void Paste_WithHeader_MapsColumnsByName_AndPreviewKeepsQuantities()
    {
        // The header names fix the columns. The row holding only "1" and a description becomes a
        // title, and "120,5" is read with a decimal comma as 120.5.
        var result = Paste.Execute("CANT.\tÍTEM\tDESCRIPCIÓN\tUNIDAD\r\n\t1\tAlimentadores\t\r\n120,5\t1.1\tCable 2,5 mm2\tm\r\n");

        Assert.StartsWith("Columnas por encabezado", result.ColumnMap);
        Assert.Equal("", result.Warning);
        Assert.Equal(2, result.Rows.Count);
        Assert.True(result.Rows[0].EsTitulo);
        var partida = result.Rows[1];
        Assert.Equal(("1.1", "Cable 2,5 mm2", "m", 120.5m), (partida.Item, partida.Descripcion, partida.Unidad, partida.CantidadOriginal));

        // Validation and acceptance must leave the pasted 120.5 unchanged on the partida at index
        // 1.
        var accepted = ItemizadoImportPreviewService.AcceptRows(ItemizadoImportPreviewService.CreateValidatedPreviewRows(result.Rows));
        Assert.Equal(120.5m, accepted[1].CantidadOriginal);
    }

    [Fact]
    public void Paste_WithoutHeader_TakesColumnsByPosition_AndWarnsOnTextQuantities()
    {
        // With no header the columns are taken as item, description, unit and quantity. "según
        // plano" is not a number, so that single row is the one counted in the "1 fila" warning.
        var withCodes = Paste.Execute("1.1\tCable\tm\t10\n1.2\tTubo\tm\tsegún plano\n");
        Assert.StartsWith("Sin encabezados", withCodes.ColumnMap);
        Assert.Equal(new[] { "1.1", "1.2" }, withCodes.Rows.Where(r => !r.EsTitulo).Select(r => r.Item));
        Assert.Equal(10m, withCodes.Rows.First(r => r.Item == "1.1").CantidadOriginal);
        Assert.Contains("1 fila", withCodes.Warning);

        // Description then numbers: the second column is the quantity, not the unit.
        var noCodes = Paste.Execute("Cable\t10\nTubo\t5");
        Assert.Equal(new[] { 10m, 5m }, noCodes.Rows.Where(r => !r.EsTitulo).Select(r => r.CantidadOriginal));
        Assert.All(noCodes.Rows.Where(r => !r.EsTitulo), r => Assert.Equal("", r.Unidad));

        Assert.Empty(Paste.Execute("  \r\n").Rows);
    }

    [Fact]
    public void StoredExpressions_SumZones_OrUseTotal_ThenRound()
    {
        var session = new BudgetProjectSession();
        var row = new CubicacionRow { Id = "r1", ItemId = "1.1", QtyExpressions = ["2*3", "q1+1"] };
        session.Cubicacion.Add(row);
        var query = new CubicacionTakeoffQueryService();
        var zones = new List<(int, decimal)>();

        // Zone 0 is 2*3 = 6 and zone 1 is q1+1 = 7, so q1 is the first zone's value. Each zone is
        // reported through the callback, and the sum 13 is returned.
        Assert.Equal(13m, query.EvaluateStoredExpressions(session, row, 400, (i, v) => zones.Add((i, v))));
        Assert.Equal(new[] { (0, 6m), (1, 7m) }, zones);

        row.TotalExpression = "zonas_total*2";
        // A total expression replaces the plain sum: zonas_total is 13, so 13*2 = 26.
        Assert.Equal(26m, query.EvaluateStoredExpressions(session, row));

        row.RedondeoMultiplo = 5m;
        row.RedondeoModo = "ARRIBA";
        // RecalculateAll writes the rounded result to Cantidad: 26 rounded up to a multiple of 5
        // is 30.
        query.RecalculateAll(session);
        Assert.Equal(30m, row.Cantidad);
    }

    [Fact]
    public void PurchaseRow_ToleranceEdit_RecomputesPurchase()
    {
        var row = new CompraMaterialViewModel("CAB", "Cable", "m", "Cables", "", 100m, 5m, 105m, 0.02m, 2m, 2.1m, 3, 800m, 80000m, 84000m);
        var changed = 0;
        row.ToleranceChanged += (_, _) => changed++;

        // Raising the tolerance from 5 % to 10 % gives 100 × 1.10 = 110. The totals follow at the
        // same unit prices: 110 × 0.02 = 2.2 UF and 110 × 800 = 88,000 CLP. The event fires
        // exactly once.
        row.ToleranciaPct = 10m;

        Assert.Equal((110m, 2.2m, 88000m, 1), (row.CantidadCompra, row.TotalCompraUf, row.TotalCompraClp, changed));
        Assert.Equal("Sin proveedor", row.GrupoProveedor);
    }

    [Fact]
    public void ProjectText_FileNameAndValidation()
    {
        // Slashes, colons and the trailing dot are dropped and runs of spaces collapse. A name
        // with nothing left falls back to the given default, "Proyecto".
        Assert.Equal("Obra AB etapa 2", ProjectTextValidator.MakeSafeFileName("  Obra A/B:  etapa 2. ", "Proyecto", 80));
        Assert.Equal("Proyecto", ProjectTextValidator.MakeSafeFileName("?*", "Proyecto", 80));
        Assert.False(ProjectTextValidator.ValidateText("Proyecto sin nombre", "Nombre", "Proyecto sin nombre", 120, true, true).IsValid);
        Assert.True(ProjectTextValidator.ValidateText("", "Ubicación", "Sin ubicación", 200, false, false).IsValid);
    }
}
