/*
 * Creates APU rows from itemized rows, splits an APU's stored cost components into two totals for
 * cubicación, and validates an APU. The class holds no state, so each method depends only on its
 * argument. Validate returns messages instead of throwing.
 */
namespace MileTo;

public sealed class ApuEngine
{
    public ApuRow CreateFromItem(ItemizadoRow item)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));

        // A negative item quantity is clamped, so an itemized quantity of -3 gives CantidadPartida
        // 0; the price date is today's date and the state starts as "Falta precio".
        return new ApuRow
        {
            ItemId = item.Id,
            Descripcion = item.Descripcion,
            Unidad = item.Unidad,
            CantidadPartida = item.Cantidad < 0 ? 0m : item.Cantidad,
            FechaPrecio = DateTime.Today,
            FuentePrecio = "APU creado desde itemizado",
            Estado = "Falta precio",
            CondicionesLaborales = new ApuCondicionesLaboralesRow()
        };
    }

    public (decimal material, decimal equipo) GetPricesForCubicacion(ApuRow apu)
    {
        if (apu == null)
            return (0m, 0m);

        // The first total adds material, equipment, transport and waste; the second adds labor,
        // subcontract, HH, calculated tools and contingency.
        var material = apu.CostoMaterialUf + apu.CostoEquipoUf + apu.TransporteUf + apu.MermaUf;
        var equipo = apu.CostoMoUf + apu.CostoScUf + apu.CostoHhUf + apu.HerramientasCalculadoUf + apu.ImprevistosUf;

        return (material, equipo);
    }

    public IReadOnlyList<string> Validate(ApuRow apu)
    {
        var errores = new List<string>();
        // A null APU returns one message at once, because every later check reads its members.
        if (apu == null) { errores.Add("El APU no puede ser nulo."); return errores; }
        if (string.IsNullOrWhiteSpace(apu.Descripcion)) errores.Add("El APU debe tener descripción.");
        if (string.IsNullOrWhiteSpace(apu.Unidad)) errores.Add("El APU debe tener unidad.");
        // A null resource list is reported here and then treated as empty in the loop, so it
        // raises no exception.
        if (apu.Recursos == null || apu.Recursos.Count == 0) errores.Add("El APU debe tener al menos un recurso.");
        foreach (var r in apu.Recursos ?? Enumerable.Empty<ApuRecursoRow>())
        {
            if (string.IsNullOrWhiteSpace(r.Descripcion)) errores.Add($"Recurso sin descripción (tipo {r.Tipo}).");
            if (r.Rendimiento <= 0) errores.Add($"Recurso '{r.Descripcion}': el rendimiento debe ser mayor a 0.");
            if (r.PrecioUf < 0) errores.Add($"Recurso '{r.Descripcion}': el precio no puede ser negativo.");
        }
        if (apu.CantidadPartida < 0) errores.Add("La cantidad de partida no puede ser negativa.");
        // The ranges are inclusive: 0 and 30 pass, and 30.5 fails.
        if (apu.HerramientasPct < 0 || apu.HerramientasPct > 30) errores.Add("El % de herramientas debe estar entre 0 y 30.");
        if (apu.MermaPct < 0 || apu.MermaPct > 50) errores.Add("El % de merma debe estar entre 0 y 50.");
        if (apu.TransportePct < 0 || apu.TransportePct > 50) errores.Add("El % de transporte debe estar entre 0 y 50.");
        if (apu.ImprevistosAlzaPct < 0 || apu.ImprevistosAlzaPct > 20) errores.Add("El % de imprevistos debe estar entre 0 y 20.");
        if (apu.PrecioUnitUf <= 0) errores.Add("APU sin precio unitario de venta/costo técnico.");
        if (apu.Recursos != null)
        {
            // State matches ignore case, and each check adds one message however many resources
            // match.
            if (apu.Recursos.Any(r => string.Equals(r.Estado, "Falta precio", StringComparison.OrdinalIgnoreCase)))
                errores.Add("APU con recursos en estado Falta precio.");
            if (apu.Recursos.Any(r => string.Equals(r.Estado, "Revisar rendimiento", StringComparison.OrdinalIgnoreCase)))
                errores.Add("APU con recursos marcados para revisar rendimiento.");
        }
        return errores;
    }
}
