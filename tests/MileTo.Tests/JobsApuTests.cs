/*
 * Covers the APU workflow in the backend. An analysis is created from an itemizado row, validated,
 * priced from material and labour resources, and its resources are stored as a JSON template. A
 * second test checks that default templates exist as soon as the backend starts.
 */
using System.Text.Json;
using Xunit;

namespace MileTo.Tests;

public class JobsApuTests
{
    [Fact]
    public void UnitPriceAnalysis_IsPricedFromItsResources_AndStoredAsATemplate()
    {
        using var backend = JobsKit.Backend();
        var session = backend.SmallProject();
        var apuService = backend.Get<IApuService>();

        var apu = apuService.CrearDesdeItem(session.Itemizado.Single(i => i.Id == "1.1"));
        // A new analysis takes its item, unit and quantity from the row and reads "Falta precio"
        // until it has resources.
        Assert.Equal(("1.1", "m", 100m, "Falta precio"), (apu.ItemId, apu.Unidad, apu.CantidadPartida, apu.Estado));
        Assert.Contains("El APU debe tener al menos un recurso.", apuService.Validar(apu));

        apu.CondicionesLaborales.TrabajoNocturno = true;
        apu.CondicionesLaborales.RecargoNocturnoPct = 20m;
        apu.Recursos.Add(new ApuRecursoRow { Tipo = ApuTipoRecurso.Material, Descripcion = "Cable THHN 2,5 mm2", Unidad = "m", Rendimiento = 1.05m, PrecioUf = 0.02m });
        apu.Recursos.Add(new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, Descripcion = "Maestro eléctrico", Unidad = "HH", Rendimiento = 0.1m, ValorHHUf = 0.2m });
        session.Apus.Add(apu);

        Assert.Empty(apuService.Validar(apu));
        // Material 0.021; labour 0.02 with the 20 % night surcharge = 0.024; tools 3 % of labour; 2 % contingency.
        Assert.Equal((0.021m, 0.024m, 0.00072m), (apu.CostoMaterialUf, apu.CostoMoUf, apu.HerramientasCalculadoUf));
        // 0.021 + 0.024 + 0.00072 = 0.04572, and the 2 % contingency multiplies that by 1.02.
        Assert.Equal(0.04572m * 1.02m, apu.PrecioUnitUf);
        // The partida total is the unit price times the row's quantity of 100.
        Assert.Equal(0.04572m * 1.02m * 100m, apu.TotalPartidaUf);

        var templates = backend.Get<IApuTemplateStore>();
        templates.Save(new ApuTemplateRow { Nombre = "Tendido de cable", Categoria = "Electricidad", Unidad = apu.Unidad, JsonRecursos = JsonSerializer.Serialize(apu.Recursos) });
        // The lowercase "tendido" still finds "Tendido de cable", so the search does not depend on
        // case here.
        var stored = Assert.Single(templates.Search("tendido"));
        var recursos = JsonSerializer.Deserialize<List<ApuRecursoRow>>(stored.JsonRecursos)!;
        // The labour resource comes back with PrecioUf 0, and its hourly rate is kept separately
        // in ValorHHUf.
        Assert.Equal(new[] { ("Cable THHN 2,5 mm2", 1.05m, 0.02m), ("Maestro eléctrico", 0.1m, 0m) }, recursos.Select(r => (r.Descripcion, r.Rendimiento, r.PrecioUf)));
        Assert.Equal(0.2m, recursos[1].ValorHHUf);
    }

    [Fact]
    public void DefaultApuTemplates_AreSeededWhenTheBackendStarts()
    {
        using var backend = JobsKit.Backend();

        var seeded = backend.Get<IApuTemplateStore>().Search("THHN");
        // This test saves no template, so the match can only come from the templates seeded at
        // startup.
        Assert.Contains(seeded, t => t.Id == "apu-cond-2-5" && t.Unidad == "ml" && t.JsonRecursos.Contains("COND-2.5"));
    }
}
