/*
 * Covers settings services on fresh backends. It tests currency conversions between UF, CLP and
 * USD, and parsing of UF rate answers. It saves user preferences to a redirected file, loads them,
 * and uses them as a new project's defaults. A project template replaces the itemizado, and a
 * stored electrical assembly is applied to one partida, writing takeoff rows and an APU scaled by
 * the partida's quantity.
 */
using Xunit;

namespace MileTo.Tests;

/// <summary>Currency, preferences and templates.</summary>
public class JobsSettingsTests
{
    [Fact]
    public void Currency_ConvertsBetweenUfClpAndUsd_AndTheUfAnswerIsParsed()
    {
        using var backend = JobsKit.Backend();
        var currency = backend.Get<ICurrencyConversionService>();

        // 2 UF × 38 500 = 77 000 CLP, and back again.
        Assert.Equal(77_000m, currency.ConvertUfToClp(2m, 38_500m));
        Assert.Equal(2m, currency.ConvertClpToUf(77_000m, 38_500m));
        // 77 000 / 962.5 = 80 USD, and the currency can be named "dólar" or "USD".
        Assert.Equal(80m, currency.ConvertClpToCurrency(77_000m, "dólar", 38_500m, 962.5m));
        // 80 × 962.5 = 77 000 CLP, which is 2 UF at 38 500.
        Assert.Equal(2m, currency.ConvertCurrencyToUf(80m, "USD", 38_500m, 962.5m));

        // A series as the indicators service answers it: the newest valid value wins, Chilean decimal comma accepted.
        var uf = UfRateService.Parse("""{"codigo":"uf","serie":[{"fecha":"2026-03-01T03:00:00.000Z","valor":"38.512,34"},{"fecha":"2026-03-02T03:00:00.000Z","valor":38520.11},{"fecha":"2026-03-03T03:00:00.000Z","valor":0}]}""");
        // The third entry is newest, but its zero value is skipped, so the second entry, given as
        // a number, wins over the first entry's string. The date is compared as a UTC day because
        // the timestamps carry a UTC time.
        Assert.Equal((38_520.11m, new DateTime(2026, 3, 2)), (uf.ValorClp, uf.Fecha.ToUniversalTime().Date));
        // A single "uf" object with a comma-decimal string also parses.
        Assert.Equal(38_512.34m, UfRateService.Parse("""{"uf":{"valor":"38.512,34","fecha":"2026-03-01"}}""").ValorClp);
        // A series with no values throws instead of giving a rate.
        Assert.Throws<InvalidDataException>(() => UfRateService.Parse("""{"serie":[]}"""));
    }

    [Fact]
    public void Preferences_SavedAndLoaded_GiveTheNewProjectItsDefaults()
    {
        using var backend = JobsKit.Backend();
        var store = backend.Get<IUserPreferencesStore>();
        // Preferences are read and written at a temporary path in this test, and the returned
        // handle is disposed when the test ends.
        using var _ = store.UsePreferencesFilePathForTests(JobsKit.TempPath("preferencias.json"));
        var prefs = store.Load();
        prefs.DefaultGastosGeneralesPct = 12m;
        prefs.DefaultUtilidadPct = 15m;
        prefs.DefaultMoneda = "UF";
        prefs.LetterheadCompanyName = "Electro Sur SpA";
        prefs.RecentFiles.Add("/obras/los-aromos.qce");

        store.Save(prefs);
        var loaded = store.Load();

        Assert.Equal((12m, 15m, "UF", "Electro Sur SpA"), (loaded.DefaultGastosGeneralesPct, loaded.DefaultUtilidadPct, loaded.DefaultMoneda, loaded.LetterheadCompanyName));
        // The recent-files list survives the round trip.
        Assert.Equal(new[] { "/obras/los-aromos.qce" }, loaded.RecentFiles);
        var session = backend.Get<BudgetProjectSession>();
        // The loaded defaults are passed to NewProject, which sets them on the session.
        session.NewProject("Ana Pérez", "Admin", loaded.DefaultGastosGeneralesPct, loaded.DefaultUtilidadPct, loaded.DefaultMermasPct, loaded.DefaultHerramientasPct, loaded.DefaultMoneda);
        Assert.Equal((12m, 15m, "UF"), (session.GastosGeneralesPct, session.UtilidadPct, session.ProjectCurrency));
    }

    [Fact]
    public void ProjectTemplate_StartsTheItemizado_AndAStoredAssemblyTemplateFillsAPartidasTakeoff()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        // Takes the first template that is not the blank one.
        var template = ProjectTemplateCatalog.All.First(t => !t.EsEnBlanco);

        // Reinitialising with the template's rows replaces the small project's itemizado.
        session.InitializeProjectParameters("Torre Norte", "Inmobiliaria Sur", "Temuco", "CLP", new ClosingPolicySelection(), template.CreateInstanceRows());

        Assert.Equal(template.Filas.Select(f => (f.Item, f.Descripcion)), session.Itemizado.Select(r => (r.Item, r.Descripcion)));

        var store = backend.Get<IConjuntoTemplateStore>();
        store.Save(new ConjuntoElectricoRow
        {
            Codigo = "PE-01", Nombre = "Punto de enchufe doble", TipoConjunto = ConjuntoTipo.PuntoEnchufe,
            Recursos =
            [
                new ConjuntoRecursoRow { Tipo = ApuTipoRecurso.Material, Codigo = "TAB-12", Rendimiento = 0.1m },
                new ConjuntoRecursoRow { Tipo = ApuTipoRecurso.Material, Codigo = "CAB-25", Rendimiento = 8m },
                new ConjuntoRecursoRow { Tipo = ApuTipoRecurso.ManoObra, Descripcion = "Maestro eléctrico", Unidad = "HH", PrecioUf = 0.2m },
            ],
        });
        var assembly = Assert.Single(store.GetAll(), c => c.Codigo == "PE-01");
        var partida = session.Itemizado.First(r => !r.EsTitulo);
        // Resource quantities scale from this partida quantity.
        partida.Cantidad = 10m;

        // Replace mode on the takeoff, writing both takeoff rows and an APU.
        var applied = new ConjuntoElectricoService().ApplyBulk(assembly, [partida], session.Cubicacion, session.Apus, session.Materiales, ConjuntoApplyMode.CubicacionYApu, replaceCubicacion: true);

        Assert.Equal((1, 3, 1), (applied.PartidasProcesadas, applied.FilasCubicacion, applied.ApusActualizados));
        // Each Rendimiento is multiplied by 10: 0.1 gives 1 board and 8 gives 80 m of cable, both
        // priced from the session's materials. The labour resource gives a row with no code, a
        // quantity of 10 and no material price.
        Assert.Equal(new[] { ("TAB-12", 1m, 45_000m), ("CAB-25", 80m, 850m), ("", 10m, 0m) },
            session.Cubicacion.Where(c => c.ItemId == partida.Id).Select(c => (c.Codigo, c.Cantidad, c.MatClp)));
        // A single APU is created, tied to the partida.
        Assert.Equal(partida.Id, session.Apus.Single().ItemId);
    }
}
