/*
 * Seeds the default APU (unit-price analysis) templates into an IApuTemplateStore once per store.
 * SeedIfNeeded checks for a marker row with a fixed id, saves every template built by
 * BuildTemplates, and then saves the marker row. BuildTemplates produces 14 templates through the
 * helpers T, Mat and Mo. Each template's resource list is stored as a JSON string rather than as
 * child rows.
 */
using System.Text.Json;

namespace MileTo.Infrastructure;

/// <summary>
/// Seeder de las 14 plantillas APU por defecto.
/// Idempotente: solo inserta si no existe ninguna plantilla con el sentinel ID.
/// </summary>
public static class ApuTemplateSeeder
{
    /// <summary>
    /// Id and Nombre of the marker row; its presence in the store is the only signal that seeding
    /// already ran.
    /// </summary>
    private const string SentinelId = "__seeded_v1";

    /// <summary>
    /// The store must return the marker row from GetAll for later calls to skip. A template save
    /// that throws stops the method before the marker is written, so the next call attempts the
    /// whole seed again.
    /// </summary>
    public static void SeedIfNeeded(IApuTemplateStore store)
    {
        var all = store.GetAll();
        // A match on the marker id alone is enough; the 14 template ids are not checked, so
        // deleting a seeded template does not bring it back.
        if (all.Any(t => t.Id == SentinelId)) return;

        // BuildTemplates is a lazy iterator, so each template is created just before its Save.
        foreach (var tpl in BuildTemplates())
            store.Save(tpl);

        // The marker is saved last, so it only exists after every template save has returned
        // without throwing. It has no Unidad or JsonRecursos, and its Categoria keeps it apart
        // from real categories.
        store.Save(new ApuTemplateRow
        {
            Id = SentinelId,
            Nombre = SentinelId,
            Categoria = "__system",
            CreadoEn = DateTime.UtcNow,
            ActualizadoEn = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Yields the templates in a fixed order. Material codes such as CAJA-2X4 are shared between
    /// templates, but every template id is distinct.
    /// </summary>
    private static IEnumerable<ApuTemplateRow> BuildTemplates()
    {
        // Captured once when enumeration starts, so all 14 templates share the same CreadoEn and
        // ActualizadoEn. The marker row takes its own later timestamps.
        var now = DateTime.UtcNow;

        // 1. Conductor THHN 2.5mm²
        yield return T("apu-cond-2-5", "Conductor Cu 2.5mm² THHN", "Conductores", "ml", now,
            Mat("COND-2.5", "Conductor Cu 2.5mm² THHN", "ml", 1.05m),
            Mo("Electricista", 0.05m));

        // 2. Conductor THHN 4mm²
        yield return T("apu-cond-4", "Conductor Cu 4mm² THHN", "Conductores", "ml", now,
            Mat("COND-4", "Conductor Cu 4mm² THHN", "ml", 1.05m),
            Mo("Electricista", 0.06m));

        // 3. Conductor THHN 6mm²
        yield return T("apu-cond-6", "Conductor Cu 6mm² THHN", "Conductores", "ml", now,
            Mat("COND-6", "Conductor Cu 6mm² THHN", "ml", 1.05m),
            Mo("Electricista", 0.07m));

        // 4. Conductor THHN 10mm²
        yield return T("apu-cond-10", "Conductor Cu 10mm² THHN", "Conductores", "ml", now,
            Mat("COND-10", "Conductor Cu 10mm² THHN", "ml", 1.05m),
            Mo("Electricista", 0.08m));

        // 5. Tubería PVC conduit 3/4"
        yield return T("apu-tubo-pvc-34", "Tubería PVC 3/4\"", "Tuberías", "ml", now,
            Mat("TUBO-PVC-34", "Tubo PVC conduit 3/4\"", "ml", 1.03m),
            Mat("UNION-PVC-34", "Unión PVC 3/4\"", "UN", 0.20m),
            Mo("Electricista", 0.04m));

        // 6. Tubería PVC conduit 1"
        yield return T("apu-tubo-pvc-1", "Tubería PVC 1\"", "Tuberías", "ml", now,
            Mat("TUBO-PVC-1", "Tubo PVC conduit 1\"", "ml", 1.03m),
            Mat("UNION-PVC-1", "Unión PVC 1\"", "UN", 0.20m),
            Mo("Electricista", 0.05m));

        // 7. Tomacorriente doble
        yield return T("apu-tomac-doble", "Tomacorriente doble", "Dispositivos", "UN", now,
            Mat("TOMAC-2P", "Tomacorriente doble 16A", "UN", 1m),
            Mat("CAJA-2X4", "Caja rectangular 2x4\"", "UN", 1m),
            Mat("PLACA-2P", "Placa tomacorriente", "UN", 1m),
            Mo("Electricista", 0.50m));

        // 8. Interruptor simple
        yield return T("apu-interrup-simple", "Interruptor simple", "Dispositivos", "UN", now,
            Mat("INTER-1P", "Interruptor simple 10A", "UN", 1m),
            Mat("CAJA-2X4", "Caja rectangular 2x4\"", "UN", 1m),
            Mat("PLACA-1P", "Placa interruptor simple", "UN", 1m),
            Mo("Electricista", 0.50m));

        // 9. Interruptor doble
        yield return T("apu-interrup-doble", "Interruptor doble", "Dispositivos", "UN", now,
            Mat("INTER-2P", "Interruptor doble 10A", "UN", 1m),
            Mat("CAJA-2X4", "Caja rectangular 2x4\"", "UN", 1m),
            Mat("PLACA-2P-I", "Placa interruptor doble", "UN", 1m),
            Mo("Electricista", 0.60m));

        // 10. Luminaria LED sobreponer
        yield return T("apu-luminaria-led-sob", "Luminaria LED sobreponer", "Luminarias", "UN", now,
            Mat("LUM-LED-SOB", "Luminaria LED sobreponer 18W", "UN", 1m),
            Mo("Electricista", 0.50m));

        // 11. Luminaria LED empotrada
        yield return T("apu-luminaria-emp", "Luminaria LED empotrada", "Luminarias", "UN", now,
            Mat("LUM-LED-EMP", "Downlight LED empotrado 12W", "UN", 1m),
            Mo("Electricista", 0.60m));

        // 12. Tablero eléctrico 12 circuitos
        yield return T("apu-tablero-12", "Tablero eléctrico 12 circuitos", "Tableros", "UN", now,
            Mat("TAB-12C", "Tablero eléctrico 12 circuitos", "UN", 1m),
            Mo("Electricista", 4.00m),
            Mo("Ayudante eléctrico", 2.00m));

        // 13. Breaker 1P
        yield return T("apu-breaker-1p", "Breaker 1P hasta 30A", "Tableros", "UN", now,
            Mat("BRK-1P", "Breaker 1P 10-30A", "UN", 1m),
            Mo("Electricista", 0.30m));

        // 14. Puesta a tierra
        yield return T("apu-puesta-tierra", "Puesta a tierra con varilla", "Puesta a Tierra", "GL", now,
            Mat("VARILLA-PT", "Varilla copperweld 5/8\"x1.8m", "UN", 1m),
            Mat("COND-PT", "Conductor Cu desnudo 16mm²", "ml", 5m),
            Mat("CONECTOR-PT", "Conector varilla a conductor", "UN", 1m),
            Mo("Electricista", 2.00m));
    }

    /// <summary>
    /// Serializes the resource array with JsonSerializer defaults, not with any shared options. For
    /// template 1 the JSON holds two resources: the 2.5mm² conductor at 1.05 and the electrician at
    /// 0.05.
    /// </summary>
    private static ApuTemplateRow T(string id, string nombre, string categoria, string unidad,
        DateTime now, params ApuRecursoRow[] recursos) => new()
        {
            Id = id,
            Nombre = nombre,
            Categoria = categoria,
            Unidad = unidad,
            JsonRecursos = JsonSerializer.Serialize(recursos),
            CreadoEn = now,
            ActualizadoEn = now,
        };

    /// <summary>
    /// A material resource: the rend value goes into Rendimiento, expressed in the material's own
    /// unit, which can differ from the template unit (e.g. "UN" unions inside an "ml" pipe
    /// template).
    /// </summary>
    private static ApuRecursoRow Mat(string codigo, string desc, string unidad, decimal rend) => new()
    {
        Tipo = ApuTipoRecurso.Material,
        CodigoMaterial = codigo,
        Descripcion = desc,
        Unidad = unidad,
        Rendimiento = rend,
    };

    /// <summary>
    /// A labour resource: no material code, unit fixed to "HH", and the hours value stored as
    /// Rendimiento; template 12 uses two of these.
    /// </summary>
    private static ApuRecursoRow Mo(string desc, decimal hh) => new()
    {
        Tipo = ApuTipoRecurso.ManoObra,
        Descripcion = desc,
        Unidad = "HH",
        Rendimiento = hh,
    };
}
