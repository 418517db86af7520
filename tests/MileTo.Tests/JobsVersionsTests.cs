/*
 * Builds a small project through the jobs backend and saves it as a budget version. It then raises
 * one takeoff quantity, adds a priced item and saves a second version. The two versions are
 * compared, and the diff becomes a change order. The order is moved from Borrador through to
 * Aprobado and then becomes locked. Its cost delta appears on the cost dashboard, and the next
 * number in the sequence is checked.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsVersionsTests
{
    [Fact]
    public void TwoVersionsCompared_GiveAChangeOrder_ThatMovesThroughItsStatesIntoTheBudget()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        // The baseline version is taken before any edit, so the comparison sees both the quantity
        // change and the new item.
        var v1 = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
        var takeoff = backend.Get<ICubicacionService>();
        takeoff.GetRowsForItem(session.Cubicacion, "1.1").Single().Cantidad = 120m;
        session.Itemizado.Add(new ItemizadoRow { Id = "1.3", Item = "1.3", ParentId = "1", Descripcion = "Tablero de fuerza", Unidad = "un", Cantidad = 1m });
        var extra = takeoff.GetOrCreateVisualRow(session.Cubicacion, "1.3", 0);
        takeoff.ApplyMaterial(extra, session.Materiales.Single(m => m.Codigo == "TAB-12"), JobsKit.Uf, session.ProjectInfo);
        extra.Cantidad = 1m;
        var v2 = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());

        var diff = backend.Get<IVersionComparisonService>().Compare(v1, v2, "Rev A", "Rev B");
        // Prices in UF: the cable at 0.0213 + 0.0038 a metre, the board at 1.125 + 0.125.
        Assert.Equal((1, 1, 1, 3.76m, 5.512m), (diff.AddedCount, diff.ChangedCount, diff.UnchangedCount, diff.BaselineUf, diff.CurrentUf));
        Assert.Equal(new[] { ("1.3", RevisionDiffKind.Adicional, 1.25m), ("1.1", RevisionDiffKind.Modificado, 0.502m) },
            diff.Rows.Where(r => r.DiffKind != RevisionDiffKind.SinCambio).Select(r => (r.ItemId, r.DiffKind, r.DeltaUf)));

        var order = ChangeOrderDiffGenerator.CreateFromDiff(diff, session.OrdenesCambio, 14m, 18m, "Ana Pérez")!;
        session.OrdenesCambio.Add(order);
        // The cost delta is 1.25 + 0.502 = 1.752. The sale delta, 2.3126, equals 1.752 × 1.32
        // rounded to four places.
        Assert.Equal(("OC-001", "Borrador", 2, 1.752m, 2.3126m), (order.Numero, order.Estado, order.Lineas.Count, order.DeltaCostoUf, order.DeltaVentaUf));
        foreach (var next in new[] { "Solicitado", "En Aprobación", "Aprobado" })
        {
            Assert.True(ChangeOrderStateMachine.IsTransitionAllowed(order.Estado, next));
            order.Estado = next;
        }
        Assert.True(ChangeOrderStateMachine.IsLocked(order.Estado));
        Assert.False(ChangeOrderStateMachine.IsTransitionAllowed(order.Estado, "Borrador"));
        Assert.Equal(1.752m, backend.Get<DashboardPresenter>().BuildCost(session.Data).OrdenesCambioUf);
        Assert.Equal("OC-002", ChangeOrderDiffGenerator.GenerateNextNumber(session.OrdenesCambio));
    }
}
