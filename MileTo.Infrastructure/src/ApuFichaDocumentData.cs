using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo.Infrastructure;

/// <summary>
/// Immutable snapshot of one APU cost sheet, filled by Create. Each cost level holds a pair of
/// amounts: the ...Clp property receives the amount as summed or read, and the ...Uf property
/// receives that amount divided by ValorUf.
/// </summary>
public sealed class ApuFichaDocumentData
{
    public string ProyectoNombre { get; init; } = "";
    public string ClienteNombre { get; init; } = "";
    public string EmpresaNombre { get; init; } = "MileTo";
    public string Fecha { get; init; } = "";
    public string Moneda { get; init; } = "UF";
    /// <summary>
    /// This default applies only when an instance is built directly; Create always sets ValorUf
    /// from the session value or from PriceConversion.DefaultValorUfClp.
    /// </summary>
    public decimal ValorUf { get; init; } = 40000m;

    public string ItemCodigo { get; init; } = "";
    public string ItemDescripcion { get; init; } = "";
    public string Unidad { get; init; } = "UD";
    public decimal Cantidad { get; init; } = 1m;

    /// <summary>
    /// The row lists start empty rather than null for instances built without Create.
    /// </summary>
    public List<ApuFichaItemRow> Materiales { get; init; } = new();
    public decimal SubtotalMatClp { get; init; }
    public decimal SubtotalMatUf { get; init; }

    public List<ApuFichaItemRow> ManoObra { get; init; } = new();
    /// <summary>
    /// Sum of Rendimiento over every labour row.
    /// </summary>
    public decimal TotalRendHh { get; init; }
    public decimal SubtotalMoClp { get; init; }
    public decimal SubtotalMoUf { get; init; }

    public List<ApuFichaItemRow> OtrosEquipos { get; init; } = new();
    public decimal SubtotalOtrosClp { get; init; }
    public decimal SubtotalOtrosUf { get; init; }

    public decimal CostoDirectoClp { get; init; }
    public decimal CostoDirectoUf { get; init; }

    public decimal GastosGeneralesPct { get; init; }
    public decimal GastosGeneralesClp { get; init; }
    public decimal GastosGeneralesUf { get; init; }

    public decimal UtilidadPct { get; init; }
    public decimal UtilidadClp { get; init; }
    public decimal UtilidadUf { get; init; }

    public decimal VentaUnitClp { get; init; }
    public decimal VentaUnitUf { get; init; }

    public decimal TotalPartidaClp { get; init; }
    public decimal TotalPartidaUf { get; init; }

    /// <summary>
    /// Create reads the header and UF value from the session and splits apu.Recursos by type into
    /// three row groups. It then builds general expenses and profit on apu.CostoDirectoUf. A
    /// positive ventaUnitClp or totalVentaPartidaClp replaces the computed sale price or total.
    /// </summary>
    public static ApuFichaDocumentData Create(
        BudgetProjectSession session,
        ApuRow apu,
        string itemCode,
        string itemDesc,
        string unidad,
        decimal cantidad,
        decimal ventaUnitClp,
        decimal totalVentaPartidaClp)
    {
        // A missing ProjectInfo falls back to a fresh ProjectInfoRow, so the header text and the
        // percentages come from its defaults.
        var proj = session.ProjectInfo ?? new ProjectInfoRow();

        // A zero or negative session value is replaced by the default, and every later division
        // still guards ufBase > 0, yielding 0 otherwise.
        decimal ufBase = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // Unit precedence is the APU unit, then the unit argument, then "UD". Quantity takes
        // CantidadPartida, then cantidad, then 1; for example, CantidadPartida 0 with cantidad
        // 12.5 gives 12.5.
        string u = string.IsNullOrWhiteSpace(apu.Unidad) ? (string.IsNullOrWhiteSpace(unidad) ? "UD" : unidad) : apu.Unidad;
        decimal qty = apu.CantidadPartida > 0 ? apu.CantidadPartida : (cantidad > 0 ? cantidad : 1m);

        // --- 1. Materiales ---
        var matRows = new List<ApuFichaItemRow>();
        decimal subtotalMatUf = 0m;
        // Material CostoUnitUf values are summed as given, with no multiplication by quantity
        // here.
        foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.Material))
        {
            decimal costUf = r.CostoUnitUf;
            subtotalMatUf += costUf;

            decimal precioUnitUf = ufBase > 0 ? costUf / ufBase : 0m;
            // Resolver precio base UF de forma segura
            decimal baseTextUf = r.PrecioBaseUf;
            // The row keeps both the raw PrecioBaseUf and its value divided by ufBase.
            decimal baseUf = ufBase > 0 ? baseTextUf / ufBase : 0m;

            matRows.Add(new ApuFichaItemRow(
                "MAT", r.CodigoMaterial, r.Descripcion, r.Unidad, r.Rendimiento, baseTextUf, baseUf, costUf, precioUnitUf));
        }
        // For example, a sum of 1,200,000 with ufBase 40,000 gives 30.
        decimal subtotalMatClp = ufBase > 0 ? subtotalMatUf / ufBase : 0m;

        // --- 2. Mano de Obra (MO, MOE) ---
        var moRows = new List<ApuFichaItemRow>();
        decimal subtotalMoUf = 0m;
        decimal totalHh = 0m;
        // Both ManoObra and HH resources count as labour. Their cost comes from
        // ApuLaborEngine.CostoUnitLabor with the APU's labour conditions, not from CostoUnitUf.
        foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.ManoObra || x.Tipo == ApuTipoRecurso.HH))
        {
            decimal labUf = ApuLaborEngine.CostoUnitLabor(r, apu.CondicionesLaborales);
            subtotalMoUf += labUf;
            totalHh += r.Rendimiento;

            decimal precioUnitUf = ufBase > 0 ? labUf / ufBase : 0m;
            decimal baseTextUf = r.PrecioBaseUf;
            decimal baseUf = ufBase > 0 ? baseTextUf / ufBase : 0m;

            // A crew name, when present, is appended in parentheses, and the unit is fixed to
            // "HH".
            string descR = !string.IsNullOrWhiteSpace(r.Cuadrilla) ? $"{r.Descripcion} ({r.Cuadrilla})" : r.Descripcion;
            moRows.Add(new ApuFichaItemRow(
                "MO", r.CodigoMaterial, descR, "HH", r.Rendimiento, baseTextUf, baseUf, labUf, precioUnitUf));
        }
        decimal subtotalMoClp = ufBase > 0 ? subtotalMoUf / ufBase : 0m;

        // --- 3. Otros / Equipos / Herramientas ---
        var othRows = new List<ApuFichaItemRow>();

        // Herramientas menores (motor estándar fichas: % sobre MO)
        decimal herrUf = apu.HerramientasCalculadoUf;
        decimal herrClp = ufBase > 0 ? herrUf / ufBase : 0m;
        // The tools row is always added, even at zero, whereas the equipment, transport and
        // subcontract rows appear only when their amount is positive.
        othRows.Add(new ApuFichaItemRow(
            "HERRAMIENTAS", "HERR-MENOR", $"Herramientas Menores ({apu.HerramientasPct:N1}% sobre Mano de Obra)", "GL", 1m, herrUf, herrClp, herrUf, herrClp));

        // Equipos y Máquinas explícitas
        decimal maqUf = apu.CostoEquipoUf;
        if (maqUf > 0)
        {
            decimal maqClp = ufBase > 0 ? maqUf / ufBase : 0m;
            othRows.Add(new ApuFichaItemRow(
                "EQUIPOS", "EQ-MAQ", "Equipos y Maquinarias directas", "GL", 1m, maqUf, maqClp, maqUf, maqClp));
        }

        // Transporte
        decimal transUf = apu.CostoTransporteRecursoUf > 0
            ? apu.CostoTransporteRecursoUf
            : (subtotalMatUf + maqUf) * (apu.TransportePct / 100m);
        // An explicit transport cost wins when positive. Otherwise transport is TransportePct of
        // materials plus equipment; for example, 1,000 + 500 at 4% gives 60.
        if (transUf > 0)
        {
            decimal transClp = ufBase > 0 ? transUf / ufBase : 0m;
            othRows.Add(new ApuFichaItemRow(
                "TRANSPORTE", "FLETE-OBRA", $"Transporte e Insumos ({apu.TransportePct:N1}%)", "GL", 1m, transUf, transClp, transUf, transClp));
        }

        // Subcontratos
        decimal scUf = apu.CostoScUf;
        if (scUf > 0)
        {
            decimal scClp = ufBase > 0 ? scUf / ufBase : 0m;
            othRows.Add(new ApuFichaItemRow(
                "SUBCONTRATO", "SC-ESPEC", "Subcontrato de especialidad", "GL", 1m, scUf, scClp, scUf, scClp));
        }

        // The four amounts are summed directly, whichever rows were added.
        decimal subtotalOtrosUf = herrUf + maqUf + transUf + scUf;
        decimal subtotalOtrosClp = ufBase > 0 ? subtotalOtrosUf / ufBase : 0m;

        // --- 4. Niveles Superiores ---
        decimal cdUf = apu.CostoDirectoUf;
        // Direct cost is taken as given from apu.CostoDirectoUf rather than summed from the
        // sections above.
        decimal cdClp = ufBase > 0 ? cdUf / ufBase : 0m;

        decimal gg_pct = proj.GastosGeneralesPct;
        // General expenses are a percentage of direct cost; for example, 100 at 15% gives 15.
        decimal ggUf = cdUf * (gg_pct / 100m);
        decimal ggClp = ufBase > 0 ? ggUf / ufBase : 0m;

        decimal util_pct = proj.UtilidadPct;
        // Utilidad calculada para que el total de la partida coincida exactamente con la venta presentada
        decimal totalCostoBase = cdUf + ggUf;
        // A positive ventaUnitClp is used as the sale price; otherwise the price is the cost base
        // times (1 + util%). Profit is the gap between price and cost base, floored at zero. For
        // example, cost 100 plus expenses 15 at 10% gives 126.5 and profit 11.5, and a supplied
        // price below 115 shows profit 0.
        decimal vUnitUf = ventaUnitClp > 0 ? ventaUnitClp : totalCostoBase * (1m + (util_pct / 100m));
        decimal utilUf = Math.Max(0m, vUnitUf - totalCostoBase);
        decimal utilClp = ufBase > 0 ? utilUf / ufBase : 0m;

        decimal vUnitClp = ufBase > 0 ? vUnitUf / ufBase : 0m;

        // A positive totalVentaPartidaClp is used directly; otherwise the total is unit price
        // times quantity, for example 126.5 × 12.5 = 1,581.25.
        decimal vTotalUf = totalVentaPartidaClp > 0 ? totalVentaPartidaClp : vUnitUf * qty;
        decimal vTotalClp = ufBase > 0 ? vTotalUf / ufBase : 0m;

        return new ApuFichaDocumentData
        {
            ProyectoNombre = proj.Nombre ?? "Proyecto",
            ClienteNombre = proj.Cliente ?? "Mandante",
            EmpresaNombre = !string.IsNullOrWhiteSpace(proj.OfertaPdf?.CompanyName) ? proj.OfertaPdf.CompanyName : "Empresa Contratista",
            Fecha = DateTime.Today.ToString("dd/MM/yyyy"),
            Moneda = proj.MonedaPresupuesto ?? "UF",
            ValorUf = ufBase,

            ItemCodigo = itemCode,
            ItemDescripcion = string.IsNullOrWhiteSpace(itemDesc) ? apu.Descripcion : itemDesc,
            Unidad = u,
            Cantidad = qty,

            Materiales = matRows,
            SubtotalMatClp = subtotalMatUf,
            SubtotalMatUf = subtotalMatClp,

            ManoObra = moRows,
            TotalRendHh = totalHh,
            SubtotalMoClp = subtotalMoUf,
            SubtotalMoUf = subtotalMoClp,

            OtrosEquipos = othRows,
            SubtotalOtrosClp = subtotalOtrosUf,
            SubtotalOtrosUf = subtotalOtrosClp,

            CostoDirectoClp = cdUf,
            CostoDirectoUf = cdClp,

            GastosGeneralesPct = gg_pct,
            GastosGeneralesClp = ggUf,
            GastosGeneralesUf = ggClp,

            UtilidadPct = util_pct,
            UtilidadClp = utilUf,
            UtilidadUf = utilClp,

            VentaUnitClp = vUnitUf,
            VentaUnitUf = vUnitClp,

            TotalPartidaClp = vTotalUf,
            TotalPartidaUf = vTotalClp
        };
    }
}

/// <summary>
/// One printed line of a section, where Tipo tags the group ("MAT", "MO", "HERRAMIENTAS", and so
/// on). Create puts the amount as read into the ...Clp fields and that amount divided by the UF
/// value into the ...Uf fields.
/// </summary>
public sealed record ApuFichaItemRow(
    string Tipo,
    string Codigo,
    string Descripcion,
    string Unidad,
    decimal Rendimiento,
    decimal PrecioUnitarioClp,
    decimal PrecioUnitarioUf,
    decimal CostoTotalClp,
    decimal CostoTotalUf);
