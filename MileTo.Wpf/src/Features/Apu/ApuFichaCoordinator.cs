/*
 * Shows a technical sheet for an APU item in a dialog and builds a boxed, fixed-width text version
 * of it. The text builder derives direct cost, overhead, subtotal, profit, unit sale price and
 * line total as CLP amounts. It converts each one to UF by dividing by the session parity. It then
 * lists material and labour/equipment resources with their subtotals, followed by tools, optional
 * transport and the closing breakdown. The two static methods are independent, and the display
 * method passes the same arguments on to the dialog.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace MileTo.Wpf.Features.Apu;

public static class ApuFichaCoordinator
{
    /// <summary>
    /// Does nothing when session or apu is null; otherwise opens the sheet modally, owned by the
    /// main window when there is one, and blocks until it closes.
    /// </summary>
    public static void MostrarFicha(BudgetProjectSession session, ApuRow apu, ApuPartidaVm? partida, decimal ventaUnit, decimal totalVentaPartida)
    {
        if (session is null || apu is null) return;
        var w = System.Windows.Application.Current?.MainWindow;
        var dialog = new ApuFichaDialog(session, apu, partida, ventaUnit, totalVentaPartida)
        {
            Owner = w
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Expects non-null session and apu, since unlike MostrarFicha it does not check them before
    /// reading their properties.
    /// </summary>
    public static string GenerarTextoFicha(BudgetProjectSession session, ApuRow apu, ApuPartidaVm? partida, decimal ventaUnit, decimal totalVentaPartida)
    {
        var info = session.ProjectInfo ?? new ProjectInfoRow();
        // A non-positive session parity falls back to the default; every later UF figure is
        // guarded by ufPar > 0 and becomes zero otherwise.
        var ufPar = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        var code = partida?.CodigoItem ?? "—";
        var desc = apu.Descripcion;
        // Unit comes from the APU, then the partida, then "UD"; quantity is the APU's if positive,
        // else the partida's, else 1.
        var unit = string.IsNullOrWhiteSpace(apu.Unidad) ? (partida?.Unidad ?? "UD") : apu.Unidad;
        var qty = apu.CantidadPartida > 0 ? apu.CantidadPartida : (partida?.Cantidad ?? 1m);

        // CD
        decimal cdClp = apu.CostoDirectoUf;
        // CostoDirectoUf is used as the CLP amount and UF is obtained by dividing by parity, e.g.
        // 100000 / 40000 = 2.5 UF.
        decimal cdUf = ufPar > 0 ? cdClp / ufPar : 0m;

        // GG
        decimal ggPct = info.GastosGeneralesPct;
        // Overhead is a percentage of direct cost: 10% of 100000 gives 10000, so the subtotal is
        // 110000.
        decimal ggClp = cdClp * (ggPct / 100m);
        decimal ggUf = ufPar > 0 ? ggClp / ufPar : 0m;

        // Sub-Total
        decimal subClp = cdClp + ggClp;
        decimal subUf = cdUf + ggUf;

        // Utilidad (derived from ventaUnit or info)
        decimal utPct = info.UtilidadPct;
        // Without a positive ventaUnit the price is the subtotal marked up by the profit percent,
        // e.g. 110000 × 1.15 = 126500, leaving 16500 profit; a given price below the subtotal
        // yields zero profit.
        decimal venUnit = ventaUnit > 0 ? ventaUnit : (cdClp + ggClp) * (1 + utPct / 100m);
        decimal utClp = Math.Max(0m, venUnit - subClp);
        decimal utUf = ufPar > 0 ? utClp / ufPar : 0m;

        // Venta Final
        decimal venUf = ufPar > 0 ? venUnit / ufPar : 0m;

        // Total
        decimal totVenPart = totalVentaPartida > 0 ? totalVentaPartida : venUnit * qty;
        // A positive totalVentaPartida is shown as given; otherwise the total is unit price times
        // quantity.
        decimal totUfPart = ufPar > 0 ? totVenPart / ufPar : 0m;

        var sb = new StringBuilder();
        sb.AppendLine("┌─────────────────────────────────────────────────────────────────────────────┐");
        // The description is padded to 43 characters but not truncated, so longer text widens this
        // row.
        sb.AppendLine($"│ FICHA TÉCNICA APU: {code} - {desc,-43} │");
        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");
        sb.AppendLine($"│ PROYECTO: {info.Nombre ?? "Presupuesto",-35} FECHA: {DateTime.Today:dd/MM/yyyy,-17} │");
        sb.AppendLine($"│ UNIDAD  : {unit,-8} CANTIDAD: {qty:N2} {unit,-12} PARIDAD: ${ufPar:N0} CLP/UF        │");
        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");

        // Desglose Materiales
        sb.AppendLine("│ 1. MATERIALES                                                               │");
        decimal matLabs = 0m;
        // Each material's CostoUnitUf is shown as its CLP cost, and the running sum also feeds the
        // transport fallback.
        foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.Material))
        {
            decimal cal = r.CostoUnitUf;
            matLabs += cal;
            decimal calUf = ufPar > 0 ? cal / ufPar : 0m;
            var shortDesc = r.Descripcion.Length > 32 ? r.Descripcion.Substring(0, 32) : r.Descripcion;
            sb.AppendLine($"│   • {r.CodigoMaterial,-10} {shortDesc,-32} {r.Rendimiento,6:N3} {r.Unidad,-3} : {calUf,6:N3} UF ($ {cal,6:N0}) │");
        }
        decimal totalMatUf = ufPar > 0 ? matLabs / ufPar : 0m;
        sb.AppendLine($"│   SUBTOTAL MATERIALES                                     : {totalMatUf,6:N3} UF ($ {matLabs,6:N0}) │");
        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");

        // Desglose Mano de Obra
        sb.AppendLine("│ 2. MANO DE OBRA DIRECTA                                                     │");
        decimal labLabs = 0m;
        // Labour and equipment share one section, costed by ApuLaborEngine under the APU's labour
        // conditions, with the crew name preferred over the description.
        foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.ManoObra || x.Tipo == ApuTipoRecurso.Equipo))
        {
            decimal cal = ApuLaborEngine.CostoUnitLabor(r, apu.CondicionesLaborales);
            labLabs += cal;
            decimal calUf = ufPar > 0 ? cal / ufPar : 0m;
            var shortDesc = string.IsNullOrWhiteSpace(r.Cuadrilla) ? r.Descripcion : r.Cuadrilla;
            if (shortDesc.Length > 32) shortDesc = shortDesc.Substring(0, 32);
            sb.AppendLine($"│   • {r.CodigoMaterial,-10} {shortDesc,-32} {r.Rendimiento,6:N4} HH  : {calUf,6:N3} UF ($ {cal,6:N0}) │");
        }
        decimal totalLabUf = ufPar > 0 ? labLabs / ufPar : 0m;
        sb.AppendLine($"│   SUBTOTAL MANO DE OBRA                                   : {totalLabUf,6:N3} UF ($ {labLabs,6:N0}) │");
        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");

        // Herramientas
        decimal herrClp = apu.HerramientasCalculadoUf;
        decimal herrUf = ufPar > 0 ? herrClp / ufPar : 0m;
        // The tools amount is taken precomputed from the APU; the percentage is only displayed.
        sb.AppendLine($"│ 3. HERRAMIENTAS MENORES ({apu.HerramientasPct:N1}% sobre Mano de Obra)            : {herrUf,6:N3} UF ($ {herrClp,6:N0}) │");

        // Transporte
        decimal trnsClp = apu.CostoTransporteRecursoUf > 0 ? apu.CostoTransporteRecursoUf : (matLabs + apu.CostoEquipoUf) * (apu.TransportePct / 100m);
        // Transport uses the APU's explicit amount when positive, else a percentage of materials
        // plus equipment cost; the section is omitted when the result is zero.
        if (trnsClp > 0)
        {
            decimal trnsUf = ufPar > 0 ? trnsClp / ufPar : 0m;
            sb.AppendLine($"│ 4. TRANSPORTE Y FLETES ({apu.TransportePct:N1}%)                              : {trnsUf,6:N3} UF ($ {trnsClp,6:N0}) │");
        }

        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");
        // The closing block reports the APU's direct cost, not a sum of the section subtotals
        // above.
        sb.AppendLine($"│ (=) TOTAL COSTO DIRECTO (CD)                              : {cdUf,6:N3} UF ($ {cdClp,6:N0}) │");
        sb.AppendLine($"│ (+) Gastos Generales ({ggPct:N1}% sobre CD)                         : {ggUf,6:N3} UF ($ {ggClp,6:N0}) │");
        sb.AppendLine($"│ (=) SUB-TOTAL (CD + GG)                                   : {subUf,6:N3} UF ($ {subClp,6:N0}) │");
        sb.AppendLine($"│ (+) Utilidad Empresa ({utPct:N1}% sobre Venta)                    : {utUf,6:N3} UF ($ {utClp,6:N0}) │");
        sb.AppendLine("├─────────────────────────────────────────────────────────────────────────────┤");
        sb.AppendLine($"│ (★) PRECIO UNITARIO DE VENTA OFERTADO                     : {venUf,6:N3} UF ($ {venUnit,6:N0}) ✓ │");
        sb.AppendLine($"│ (x) Cantidad Total de Partida                             : {qty,8:N2} {unit,-12} │");
        sb.AppendLine($"│ (★) VALOR TOTAL OFERTADO PARTIDA                          : {totUfPart,6:N3} UF ($ {totVenPart,6:N0}) ✓ │");
        sb.AppendLine("└─────────────────────────────────────────────────────────────────────────────┘");

        return sb.ToString();
    }
}
