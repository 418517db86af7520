/*
 * Covers both ways of replacing the itemizado. First, pasted tab-separated text is turned into a
 * plan and committed. Then a spreadsheet written with ClosedXML is imported and committed over it.
 * Takeoff rows are then priced per partida and the cost breakdown is read from the presenter, so
 * the test tracks how quantities and material categories feed the material, equipment and labour
 * totals.
 */
using ClosedXML.Excel;
using Xunit;

namespace MileTo.Tests;

public class JobsItemizadoTests
{
    [Fact]
    public void PastedRows_ThenSheetImport_ReplaceTheItemizado_AndTheTakeoffPricesTheBudget()
    {
        using var backend = JobsKit.Backend();
        var session = backend.Get<BudgetProjectSession>();
        session.NewProject("Ana Pérez", "Admin");
        session.ValorUfClp = JobsKit.Uf;
        var presenter = backend.Get<ItemizadoPresenter>();

        // The header line is followed by a title row with empty unit and quantity, and by one
        // partida with 12 units.
        var (paste, pastePlan) = presenter.TryBuildPastePlan("ÍTEM\tDESCRIPCIÓN\tUNIDAD\tCANT.\n1\tAlumbrado\t\t\n1.1\tLuminaria LED\tun\t12\n");
        // With no preview requested, a clean paste is accepted directly.
        var pasted = ItemizadoImportPasteResolver.Resolve(paste, pastePlan, showPreview: false);
        Assert.Equal(ItemizadoImportResolveAction.AcceptDirectly, pasted.Action);
        presenter.CommitReplace(pasted.Rows);
        Assert.Equal(new[] { "1", "1.1" }, session.Itemizado.Select(r => r.Item));
        // The pasted partida's id is kept so that the import below can be checked against it.
        var pastedId = session.Itemizado[1].Id;

        var sheet = JobsKit.TempPath("itemizado.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Itemizado");
            // The sheet has the same header shape as the paste, and its title row again leaves
            // unit and quantity empty.
            string[][] cells = [["ÍTEM", "DESCRIPCIÓN", "UNIDAD", "CANTIDAD"], ["1", "Alimentadores", "", ""], ["1.1", "Cable 2,5 mm2", "m", "100"], ["1.2", "Tablero 12 polos", "un", "2"]];
            for (var r = 0; r < cells.Length; r++)
                for (var c = 0; c < 4; c++)
                    ws.Cell(r + 1, c + 1).Value = cells[r][c];
            wb.SaveAs(sheet);
        }
        var (plan, error) = presenter.TryBuildImportPlan(sheet);
        Assert.Null(error);
        // The plan counts two partidas and one title, and asks for confirmation before replacing
        // the rows already present.
        Assert.Equal((2, 1, true), (plan.Partidas, plan.Titulos, plan.RequiresReplaceConfirmation));
        presenter.CommitReplace(ItemizadoImportPasteResolver.ResolveImportPlan(plan).Rows);
        // The title row gets a zero original quantity.
        Assert.Equal(new[] { ("1", 0m), ("1.1", 100m), ("1.2", 2m) }, session.Itemizado.Select(r => (r.Item, r.CantidadOriginal)));
        // A code already in the itemizado keeps its row identity.
        Assert.Equal(pastedId, session.Itemizado.Single(r => r.Item == "1.1").Id);

        var takeoff = backend.Get<ICubicacionService>();
        foreach (var (item, material, qty) in new[] { ("1.1", new MaterialRow { Codigo = "CAB-25", Categoria = "Conductores", MatClp = 850m, MoClp = 150m }, 100m),
                                                     ("1.2", new MaterialRow { Codigo = "TAB-12", Categoria = "Tableros", MatClp = 45_000m, MoClp = 5_000m }, 2m) })
        {
            var row = takeoff.GetOrCreateVisualRow(session.Cubicacion, session.Itemizado.Single(r => r.Item == item).Id, 0);
            takeoff.ApplyMaterial(row, material, JobsKit.Uf, session.ProjectInfo);
            // Quantities of 100 m and 2 units produce the totals below.
            row.Cantidad = qty;
        }
        var budget = presenter.BuildCostBreakdown();

        // The board's family is equipment; hardware adds 5 % to the cable's material.
        Assert.Equal((89_250m, 90_000m, 25_000m, 204_250m), (budget.MaterialesClp, budget.EquiposUf, budget.ManoObraClp, budget.CostoDirectoClp));
        // The sale with VAT is the net sale times 1.19.
        Assert.Equal(budget.TotalVentaNetoUf * 1.19m, budget.TotalVentaConIvaUf);
    }
}
