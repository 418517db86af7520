/*
 * Checks the price bank. The seeded bank is searched, and a project material dated more than a
 * year back is flagged as expired in the traceability rows. The bank's newer prices are then
 * previewed, applied to the project materials and copied down to the takeoff before the trace is
 * read again. A separate test parses a semicolon-separated CSV price list.
 */
using MileTo.Infrastructure;
using Xunit;

namespace MileTo.Tests;

public class JobsPricesTests
{
    [Fact]
    public void SeededBank_IsSearched_AndItsNewerPriceIsAppliedAndTraced()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var priceBank = backend.Get<PriceBankApplicationService>();
        var traceability = backend.Get<IPriceTraceabilityService>();

        // The bank is seeded during InitializeBackend, so a fresh backend can already find this
        // cable.
        var hit = Assert.Single(priceBank.Search("NYA 2,5"));
        Assert.Equal(("CAB-NYA-2.5", 650m, 200m), (hit.Codigo, hit.MatClp, hit.MoClp));

        // The material is dated 400 days back, so its price counts as expired.
        var stale = new MaterialRow { Codigo = "CAB-NYA-2.5", Descripcion = "Cable NYA 2,5 mm2", Unidad = "m", Categoria = "Conductores", MatClp = 600m, MoClp = 190m, FechaPrecio = DateTime.Today.AddDays(-400) };
        stale.RecalcularUf(JobsKit.Uf);
        session.Materiales.Add(stale);
        var row = backend.Get<ICubicacionService>().GetOrCreateVisualRow(session.Cubicacion, "1.1", 1);
        backend.Get<ICubicacionService>().ApplyMaterial(row, stale, JobsKit.Uf, session.ProjectInfo);
        row.Cantidad = 20m;
        Assert.Equal(PriceTraceStatus.PrecioVencido, Trace().Estado);

        var updates = priceBank.PreviewProjectUpdates(session.Materiales, session.ValorUfClp);
        var result = priceBank.ApplyBankPricesToProject(session.Materiales, session.ProjectInfo, updates, session.ValorUfClp);
        // The sync copies the updated material prices onto the takeoff rows that the assertions
        // read.
        session.SyncCubicacionPricesFromMateriales();

        Assert.Equal((PriceBankApplyStatus.Applied, 1), (result.Status, result.AppliedCount));
        Assert.Equal((650m, 200m), (row.MatClp, row.MoClp));
        var trace = Trace(); // UF prices are kept to four decimals: 650 / 40 000 and 200 / 40 000.
        Assert.Equal(("Banco de precios", PriceTraceStatus.OK, "1.1", 0.0163m + 0.005m), (trace.Origen, trace.Estado, trace.UsadoEn, trace.PrecioUf));
        var search = backend.Get<IMaterialSearchService>();
        // The lowercase query matches the same code through the search index.
        Assert.Equal("CAB-NYA-2.5", search.FindMatches("nya 2,5", session.Materiales, search.BuildIndex(session.Materiales)).First().Codigo);

        // The traceability rows are rebuilt on each call, so they reflect the latest state.
        PriceTraceabilityRow Trace() => traceability.Build(session.Materiales, session.Cubicacion, session.Apus, session.ProjectInfo).Single(t => t.Codigo == "CAB-NYA-2.5");
    }

    [Fact]
    public void ImportedCsv_ReadsPesoPricesWrittenWithThousandsDots()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mileto-prices-").FullName, "lista.csv");
        // A semicolon-separated list with a header, where dots are thousands separators and the
        // comma is the decimal mark.
        File.WriteAllText(path, "Código;Descripción;UN;Precio CLP;Familia;MO\nCAB-6;Cable NYA 6 mm2;m;1.250;Conductores;2.350,50\n");

        var entry = Assert.Single(PriceBankSeeder.ParseFile(path));
        // "1.250" reads as 1 250, and "2.350,50" reads as 2 350.50.
        Assert.Equal((1250m, 2350.50m), (entry.MatClp, entry.MoClp));
    }
}
