/*
 * Sizes the labour (mano de obra) row of APU cost breakdowns by choosing hours per unit so that a
 * crew's hourly price produces a target labour amount. ResolverTarifaHhProyecto turns the
 * project's direct-labour payroll into an hourly rate. ResolverCuadrillaParaItem picks a crew and
 * a rate multiplier from keywords in the item description, and every tuning method multiplies the
 * two to get the crew price per HH. The target amount comes either from material cost × 0.025 × FA
 * (SintonizarConFa, SintonizarTodosLosApus) or from the offered unit price with utility, overheads
 * and minor tools removed (SintonizarConOferta, CalibrarApuDirecto, both reading the price through
 * ObtenerPrecioOfertaItem). Results go into the APU's first labour or minor-equipment resource, or
 * into a new labour row, and only methods given view-model collections or callbacks touch the UI
 * side.
 */
using System;
using System.Linq;

namespace MileTo.Wpf.Features.Apu;

public static class ApuCuadrillaCoordinator
{
    /// Calcula la tarifa proyectada por HH para el proyecto (CLP/HH) con carga social, redondeada a la centena (si queda bajo $5.000 se usa $10.000).
    public static decimal ResolverTarifaHhProyecto(ProjectFileData? data, ProjectInfoRow project)
    {
        // The session's project is used when none is passed, and a blank ProjectInfoRow is used
        // when there is neither, so the rate can always be computed.
        if (project == null) project = data?.Proyecto ?? new ProjectInfoRow();
        // A social-charge percentage of zero or less is replaced by 30%.
        decimal cargaSocial = project.LeyesSocialesMoPct > 0 ? project.LeyesSocialesMoPct : 30m;
        if (data?.MoDirecta != null && data.MoDirecta.Count > 0)
        {
            // Wages are weighted by headcount, and a Dotacion of zero or less counts as one
            // person, so no payroll row drops out and sumDot is at least the number of rows.
            decimal sumSueldos = data.MoDirecta.Sum(r => r.SueldoMensualClp * Math.Max(1, r.Dotacion));
            int sumDot = data.MoDirecta.Sum(r => Math.Max(1, r.Dotacion));
            if (sumDot > 0 && sumSueldos > 0)
            {
                // Example: wages 900000 × 2 and 600000 × 1 give 2400000 over 3 people, an average
                // of 800000; × 1.3 = 1040000, / 180 = 5777.78, / 100 = 57.78.
                decimal tarifaRaw = (sumSueldos / sumDot) * (1 + cargaSocial / 100m) / 180m / 100m;
                // The rate is rounded in hundreds, so the result is a multiple of 100: 57.78 → 58
                // → 5800. Math.Round with no mode sends an exact .5 to the even hundred.
                decimal tarifaRedondeada = Math.Round(tarifaRaw, 0) * 100m;
                // A rounded rate under 5000 is discarded in favour of the default below.
                if (tarifaRedondeada >= 5000m) return tarifaRedondeada;
            }
        }
        // Reached when there is no payroll, when the wage total is not positive, or when the
        // rounded rate is under 5000.
        return 10000m; // Tarifa por defecto sana del mercado ($10.000 CLP/HH)
    }

    /// <summary>
    /// Picks a crew preset by substring tests on the upper-cased description. The groups are tried
    /// in order and the first hit wins, so "BANDEJA TABLERO" yields CUAD-CANAL. Short keys such as
    /// TG or TDA match inside any longer word. CantHH is the multiplier that callers apply to the
    /// project HH rate.
    /// </summary>
    public static (string Cod, string Cuad, string Desc, decimal CantHH) ResolverCuadrillaParaItem(string descripcionItem)
    {
        // A null description becomes empty and falls through to the general cabling and lighting
        // crew.
        string desc = (descripcionItem ?? "").ToUpperInvariant();
        // 1) Canalización / bandeja / conduit / EPC
        if (desc.Contains("BANDEJA") || desc.Contains("ESCALERILLA") || desc.Contains("CONDUIT") || desc.Contains("CANALETA") || desc.Contains("TUBERIA") || desc.Contains("EPC") || desc.Contains("CANALIZAC"))
        {
            return ("CUAD-CANAL", "1 M1 + 1 Ayud. + 0.1 Cap.", "Cuadrilla Canalizaciones (1 M1 + 1 Ayudante + 0.1 Capataz)", 1.05m);
        }
        // 2) Tableros / gabinetes / celdas
        if (desc.Contains("TABLERO") || desc.Contains("TDF") || desc.Contains("TDA") || desc.Contains("GABINETE") || desc.Contains("CELDA") || desc.Contains("TG"))
        {
            return ("CUAD-TABL", "1 Espec. + 1 Ayud.", "Cuadrilla Montaje y Conexionado Tableros (1 Especialista + 1 Ayudante)", 1.25m);
        }
        // 3) Malla a tierra / puesta a tierra
        if (desc.Contains("MALLA") || desc.Contains("TIERRA") || desc.Contains("ELECTRODO") || desc.Contains("BARRA COBRE") || desc.Contains("SOLDADURA CADWELD"))
        {
            return ("CUAD-TIERRA", "1 M1 + 2 Jorn.", "Cuadrilla Malla Puesta a Tierra (1 M1 + 2 Jornales)", 1.15m);
        }
        // 4) General: Cableado / Alumbrado / Datos / CCTV / Puntos
        return ("CUAD-ALUMB", "1 M1 + 1 Ayud.", "Cuadrilla Cableado y Alumbrado (1 M1 + 1 Ayudante)", 1.00m);
    }

    /// <summary>
    /// Adds a fixed crew preset chosen by tipo to the APU and passes the new row to onRowCreated.
    /// Tipo is compared upper-cased, so "malla" matches MALLA, and a null or unknown tipo gives the
    /// general electrical crew. Prices here are fixed constants and do not come from
    /// ResolverTarifaHhProyecto.
    /// </summary>
    public static void InsertarCuadrilla(ApuRow? currentApu, string tipo, Action<ApuRecursoRow> onRowCreated)
    {
        // Without an active APU nothing is added and the callback is not called.
        if (currentApu == null) return;
        ApuRecursoRow row;
        switch (tipo?.ToUpperInvariant())
        {
            case "CANALIZACION":
                // Rendimiento is HH per unit of the item (0.40 HH per metre here), and PrecioUf
                // and ValorHHUf both carry the same HH price.
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-CANAL", Descripcion = "Cuadrilla Canalizaciones (1 M1 + 1 Ayudante + 0.1 Capataz)", Unidad = "HH", Cuadrilla = "1 M1 + 1 Ayud. + 0.1 Cap.", Rendimiento = 0.40m, PrecioUf = 10000m, ValorHHUf = 10000m, Nota = "Rendimiento base: 20 ML/día (0.40 HH/ML)" };
                break;
            case "ALUMBRADO":
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-ALUMB", Descripcion = "Cuadrilla Cableado / Alumbrado (1 M1 + 1 Ayudante)", Unidad = "HH", Cuadrilla = "1 M1 + 1 Ayud.", Rendimiento = 0.25m, PrecioUf = 9300m, ValorHHUf = 9300m, Nota = "Rendimiento base: 32 ML/día (0.25 HH/ML)" };
                break;
            case "TABLEROS":
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-TABL", Descripcion = "Cuadrilla Montaje y Conexionado Tableros (1 Especialista + 1 Ayudante)", Unidad = "HH", Cuadrilla = "1 Espec. + 1 Ayud.", Rendimiento = 4.00m, PrecioUf = 12500m, ValorHHUf = 12500m, Nota = "Rendimiento base: 2 tableros/día (4.00 HH/unidad)" };
                break;
            case "MALLA":
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-TIERRA", Descripcion = "Cuadrilla Malla Puesta a Tierra (1 M1 + 2 Jornales)", Unidad = "HH", Cuadrilla = "1 M1 + 2 Jorn.", Rendimiento = 1.60m, PrecioUf = 14200m, ValorHHUf = 14200m, Nota = "Rendimiento base: 5 puntos/día (1.60 HH/punto)" };
                break;
            case "RETAIL":
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-RETAIL", Descripcion = "Cuadrilla Mantención Retail (1 Maestro M1 + 1 Ayudante)", Unidad = "HH", Cuadrilla = "1 M1 + 1 Ayud.", Rendimiento = 0.50m, PrecioUf = 9500m, ValorHHUf = 9500m, Nota = "Cuadrilla mantención retail (Supervisión en Gastos Generales si GG > 0%)" };
                break;
            default:
                row = new ApuRecursoRow { Tipo = ApuTipoRecurso.ManoObra, CodigoMaterial = "CUAD-ELEC", Descripcion = "Cuadrilla Eléctrica General (1 Maestro + 1 Ayudante)", Unidad = "HH", Cuadrilla = "1 M1 + 1 Ayud.", Rendimiento = 0.35m, PrecioUf = 9800m, ValorHHUf = 9800m, Nota = "Cuadrilla eléctrica estándar" };
                break;
        }
        // The row is already in the APU's resource list when the callback receives it.
        currentApu.Recursos.Add(row);
        onRowCreated(row);
    }

    /// <summary>
    /// Sizes the APU's labour so that its cost equals 0.025 × FA of the material cost, keeps the HH
    /// price set by crew and project rate, and returns a user-facing summary. The early failure
    /// cases return messages instead of throwing.
    /// </summary>
    public static string SintonizarConFa(BudgetProjectSession session, ApuRow? currentApu, System.Collections.ObjectModel.ObservableCollection<ApuRecursoVm> recursos, Func<ApuRecursoRow, ApuRecursoVm> createVm, Action onUpdated)
    {
        if (currentApu == null) return "No hay APU activo para sintonizar.";
        decimal matBase = currentApu.CostoMaterialUf;
        // Without a positive material cost there is no base to scale, so the APU is left
        // unchanged.
        if (matBase <= 0m) return "El APU no tiene materiales registrados para calcular la base 0,025 × FA.";
        // FA falls back to 0.1 when the service returns null or a value of zero or less.
        decimal fa = FactorAjusteMoService.CalcularParaProyecto(session.Data, session.ProjectInfo)?.Fa ?? 0.1m;
        if (fa <= 0m) fa = 0.1m;
        // PriceConversion.DefaultValorUfClp is used when the session has no positive UF value.
        decimal ufVal = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // In a UF budget with a material base under 1000, the amount is one UF converted to CLP
        // and the material base is not used. Otherwise, for matBase 400000 and FA 0.2, montoMo =
        // 400000 × 0.025 × 0.2 = 2000.
        decimal montoMo = session.ProjectInfo.MonedaPresupuesto == "UF" && matBase < 1000m
            ? Math.Round(0.025m * fa * ufVal, 0)
            : Math.Round(matBase * 0.025m * fa, 0);
        decimal tarifaReal = ResolverTarifaHhProyecto(session.Data, session.ProjectInfo);
        var tupleCuad = ResolverCuadrillaParaItem(currentApu.Descripcion);
        // The crew price per HH is rate × CantHH rounded to the hundred: 5800 × 1.05 = 6090 →
        // 6100.
        decimal precioEquipo = Math.Round(tarifaReal * tupleCuad.CantHH / 100m, 0) * 100m;
        // Keeps the divisor of the hours calculation positive.
        if (precioEquipo <= 0m) precioEquipo = 10000m;
        // Hours per unit = amount / HH price, to four decimals: 2000 / 6100 = 0.3279.
        decimal cantHhReal = Math.Round(montoMo / precioEquipo, 4);
        // Units per 8-hour day: 8 / 0.3279 = 24.4. Zero hours gives 0 instead of a division by
        // zero.
        decimal avance = cantHhReal > 0 ? Math.Round(8 / cantHhReal, 1) : 0;
        // The unit label defaults to "ud" in notes and messages.
        string un = string.IsNullOrWhiteSpace(currentApu.Unidad) ? "ud" : currentApu.Unidad;
        // Only the first labour or minor-equipment row is tuned, and any further such rows keep
        // their old values.
        var existingMo = currentApu.Recursos.FirstOrDefault(r => r.Tipo == ApuTipoRecurso.ManoObra || r.Tipo == ApuTipoRecurso.EquipoMenor);
        if (existingMo != null)
        {
            // The row is edited in place and keeps its Tipo, code and description; only price,
            // yield, crew and note change.
            existingMo.PrecioUf = precioEquipo;
            existingMo.ValorHHUf = precioEquipo;
            existingMo.Rendimiento = cantHhReal;
            existingMo.RendHH = cantHhReal;
            existingMo.Cuadrilla = tupleCuad.Cuad;
            existingMo.Nota = $"Rend: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día) · Calibrado 0,025 × FA ({fa:N3})";
            // The view model wraps this same row, so it is found by reference and asked to
            // recompute its derived values.
            var vm = recursos.FirstOrDefault(v => v.Source == existingMo);
            if (vm != null) vm.RefreshCalculated();
            onUpdated();
            return $"Mano de Obra sintonizada formalmente:\n" +
                   $"• Partida: {currentApu.Descripcion}\n• Cuadrilla: {tupleCuad.Cuad}\n• Tarifa real planilla: ${precioEquipo:N0} CLP/HH\n" +
                   $"• Rendimiento justificado: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día)\n" +
                   $"• Monto MO: ${montoMo:N0} CLP (FA = {fa:N3}).";
        }
        else
        {
            // When no labour row exists, one is built from the crew preset and gets a new view
            // model through createVm, so the UI list matches the APU.
            var row = new ApuRecursoRow
            {
                Tipo = ApuTipoRecurso.ManoObra,
                CodigoMaterial = tupleCuad.Cod,
                Descripcion = tupleCuad.Desc,
                Unidad = "HH",
                Cuadrilla = tupleCuad.Cuad,
                Rendimiento = cantHhReal,
                RendHH = cantHhReal,
                PrecioUf = precioEquipo,
                ValorHHUf = precioEquipo,
                Nota = $"Rend: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día) · Calibrado 0,025 × FA ({fa:N3})"
            };
            currentApu.Recursos.Add(row);
            var vm = createVm(row);
            recursos.Add(vm);
            onUpdated();
            return $"Cuadrilla agregada y sintonizada formalmente:\n" +
                   $"• Partida: {currentApu.Descripcion}\n• Cuadrilla: {tupleCuad.Cuad}\n• Tarifa real planilla: ${precioEquipo:N0} CLP/HH\n" +
                   $"• Rendimiento justificado: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día)\n" +
                   $"• Monto MO: ${montoMo:N0} CLP (FA = {fa:N3}).";
        }
    }

    /// <summary>
    /// Applies the material × 0.025 × FA sizing to every APU in the session. FA and the project HH
    /// rate are computed once for all APUs, and no messages, callbacks or view models are involved.
    /// Unlike SintonizarConFa, there is no UF-specific branch. Returns how many APUs were updated
    /// or given a new labour row.
    /// </summary>
    public static int SintonizarTodosLosApus(BudgetProjectSession session)
    {
        // With no APUs it returns 0 at once, without computing FA.
        if (session.Apus == null || session.Apus.Count == 0) return 0;
        decimal fa = FactorAjusteMoService.CalcularParaProyecto(session.Data, session.ProjectInfo)?.Fa ?? 0.1m;
        if (fa <= 0m) fa = 0.1m;
        decimal tarifaReal = ResolverTarifaHhProyecto(session.Data, session.ProjectInfo);
        int ajustados = 0;
        foreach (var apu in session.Apus)
        {
            decimal matBase = apu.CostoMaterialUf;
            // APUs without a positive material cost are skipped and not counted.
            if (matBase <= 0m) continue;
            decimal montoMo = Math.Round(matBase * 0.025m * fa, 0);
            var tupleCuad = ResolverCuadrillaParaItem(apu.Descripcion);
            decimal precioEquipo = Math.Round(tarifaReal * tupleCuad.CantHH / 100m, 0) * 100m;
            if (precioEquipo <= 0m) precioEquipo = 10000m;
            decimal cantHhReal = Math.Round(montoMo / precioEquipo, 4);
            decimal avance = cantHhReal > 0 ? Math.Round(8 / cantHhReal, 1) : 0;
            string un = string.IsNullOrWhiteSpace(apu.Unidad) ? "ud" : apu.Unidad;
            // As in SintonizarConFa, only the first labour or minor-equipment row changes, in
            // place, and its code, description and Tipo are kept.
            var existingMo = apu.Recursos.FirstOrDefault(r => r.Tipo == ApuTipoRecurso.ManoObra || r.Tipo == ApuTipoRecurso.EquipoMenor);
            if (existingMo != null)
            {
                existingMo.PrecioUf = precioEquipo;
                existingMo.ValorHHUf = precioEquipo;
                existingMo.Rendimiento = cantHhReal;
                existingMo.RendHH = cantHhReal;
                existingMo.Cuadrilla = tupleCuad.Cuad;
                existingMo.Nota = $"Rend: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día) · Calibrado 0,025 × FA ({fa:N3})";
            }
            else
            {
                var row = new ApuRecursoRow
                {
                    Tipo = ApuTipoRecurso.ManoObra,
                    CodigoMaterial = tupleCuad.Cod,
                    Descripcion = tupleCuad.Desc,
                    Unidad = "HH",
                    Cuadrilla = tupleCuad.Cuad,
                    Rendimiento = cantHhReal,
                    RendHH = cantHhReal,
                    PrecioUf = precioEquipo,
                    ValorHHUf = precioEquipo,
                    Nota = $"Rend: {cantHhReal:N4} HH/{un} (Avance: {avance:N1} {un}/día) · Calibrado 0,025 × FA ({fa:N3})"
                };
                apu.Recursos.Add(row);
            }
            ajustados++;
        }
        return ajustados;
    }

    /// <summary>
    /// Returns the offered unit price of an itemizado line in the budget currency (UF to three
    /// decimals, otherwise whole CLP), or 0 when none is found; callers treat 0 or less as no
    /// price. Lines match by Id or by Item code, ignoring case, and a blank argument is not used
    /// for matching.
    /// </summary>
    public static decimal ObtenerPrecioOfertaItem(BudgetProjectSession session, string itemId, string itemCode)
    {
        if (session == null) return 0m;
        var row = session.Itemizado.FirstOrDefault(i =>
            (!string.IsNullOrWhiteSpace(itemId) && string.Equals(i.Id, itemId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(itemCode) && string.Equals(i.Item, itemCode, StringComparison.OrdinalIgnoreCase)));
        // A frozen sale price above zero is used first. Example: 3000000 CLP, Cantidad 10 and UF
        // 37500 give 3000000 / 37500 / 10 = 8.000 UF, or 300000 in a CLP budget. A Cantidad of
        // zero or less is treated as 1.
        if (row?.PrecioVentaCongeladoClp is > 0m)
        {
            decimal cant = row.Cantidad > 0m ? row.Cantidad : 1m;
            decimal uf = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
            // The budget currency is compared here ignoring case.
            return string.Equals(session.ProjectInfo?.MonedaPresupuesto, "UF", StringComparison.OrdinalIgnoreCase)
                ? Math.Round(row.PrecioVentaCongeladoClp.Value / uf / cant, 3)
                : Math.Round(row.PrecioVentaCongeladoClp.Value / cant, 0);
        }

        // Fallback: recalcular el presupuesto y buscar la partida en las filas de la oferta
        try
        {
            // Recomputes the whole budget from the session's current cubicación, APUs and
            // itemizado, so the result depends on the APUs as they stand at call time.
            var service = new BudgetCalculationService();
            var breakdown = service.CalculateBudget(
                session.Cubicacion,
                BudgetSettings.FromProject(session.ProjectInfo),
                session.Apus,
                session.Itemizado);
            
            // The net sale total is preferred, and the gross total is used only when the net is
            // not positive.
            decimal totalOferta = breakdown.TotalVentaNetoUf > 0m ? breakdown.TotalVentaNetoUf : breakdown.TotalVentaUf;
            var offerRows = OfferClienteRowBuilder.Build(session.Itemizado, breakdown, totalOferta, session.ProjectInfo?.Nombre ?? "Proyecto");
            
            // Title rows are skipped. The first matching line with Cantidad above zero supplies
            // TotalUf, which is divided by that quantity and, in a UF budget, also by the UF
            // value.
            var match = offerRows.FirstOrDefault(r => !r.EsTitulo && (
                (!string.IsNullOrWhiteSpace(itemId) && string.Equals(r.Id, itemId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(itemCode) && string.Equals(r.Item, itemCode, StringComparison.OrdinalIgnoreCase))));
            if (match != null && match.Cantidad > 0m)
            {
                decimal uf = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;
                return string.Equals(session.ProjectInfo?.MonedaPresupuesto, "UF", StringComparison.OrdinalIgnoreCase)
                    ? Math.Round(match.TotalUf / uf / match.Cantidad, 3)
                    : Math.Round(match.TotalUf / match.Cantidad, 0);
            }
        }
        catch { }

        // Any exception during the recalculation, and any line that was not found, ends here with
        // 0.
        return 0m;
    }

    /// <summary>
    /// Turns the offered unit price back into a direct-cost target, subtracts the APU's current
    /// non-labour costs, removes the minor-tools percentage, and sizes the labour hours so the APU
    /// matches the offer. Each failure returns an explanatory message before anything is written.
    /// On success onUpdated is called and a summary is returned.
    /// </summary>
    public static string SintonizarConOferta(BudgetProjectSession session, ApuRow? currentApu, string itemId, string itemCode, System.Collections.ObjectModel.ObservableCollection<ApuRecursoVm> recursos, Func<ApuRecursoRow, ApuRecursoVm> createVm, Action onUpdated)
    {
        if (currentApu == null) return "No hay APU activo para calibrar.";
        decimal precioOferta = ObtenerPrecioOfertaItem(session, itemId, itemCode);
        if (precioOferta <= 0m) return "No se encontró un precio unitario ofertado en el itemizado para esta partida. Verifique que la partida esté cubicada en el presupuesto.";
        var project = session.ProjectInfo;
        decimal gg = project.GastosGeneralesPct;
        decimal utilidad = project.UtilidadPct;
        // The MarkupMethod text is parsed ignoring case, and method 2 is assumed when it does not
        // parse. Only the value 2 changes the formula below.
        int metodo = Enum.TryParse<MarkupMethod>(project.MarkupMethod, true, out var m) ? (int)m : 2;

        // 1. Herramientas menores (% sobre costo directo o MO)
        decimal herrPct = currentApu.HerramientasPct > 0m ? currentApu.HerramientasPct : (project.HerramientasPct > 0m ? project.HerramientasPct : 3m);
        // Minor tools fall back from the APU's own percentage to the project's and then to 3%, and
        // the UF value falls back to the default UF value.
        decimal ufVal = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // 2. Desarmar el precio oferta → costo directo meta
        //    Método 2: costoDirecto = precioOferta × (1 - Utilidad/100) / (1 + GG/100)
        //    Otros métodos: costoDirecto = precioOferta / (1 + Utilidad/100) / (1 + GG/100)
        decimal costoDirectoMetaUf;
        // Example with an offer of 8 UF, utility 10% and GG 20%: method 2 gives 8 × 0.9 / 1.2 =
        // 6.000 UF, and other methods give 8 / 1.1 / 1.2 ≈ 6.061 UF. Method 2 also requires
        // utility under 100%, because from 100% upward the factor 1 − U/100 would make the target
        // zero or negative.
        if (metodo == 2 && utilidad < 100m)
            costoDirectoMetaUf = precioOferta * (1m - utilidad / 100m) / (1m + gg / 100m);
        else
            costoDirectoMetaUf = precioOferta / (1m + utilidad / 100m) / (1m + gg / 100m);
        //    En UF → convertir a CLP para comparar con CostoMaterialUf (queda en CLP)
        decimal costoDirectoMetaClp;
        // This is an exact, case-sensitive match on "UF". Example: 6 UF × 37500 = 225000 CLP.
        if (project.MonedaPresupuesto == "UF")
            costoDirectoMetaClp = costoDirectoMetaUf * ufVal;
        else
            costoDirectoMetaClp = costoDirectoMetaUf;

        // 3. Materiales actuales = costoMaterialUf + equipo + SC + transporte (todos en CLP)
        decimal matBaseClp = currentApu.CostoMaterialUf
            + currentApu.CostoEquipoUf
            + currentApu.CostoScUf
            + currentApu.CostoTransporteRecursoUf;

        // The labour share is what the target leaves after materials, equipment, subcontracts and
        // transport: 225000 − 150000 = 75000.
        decimal costoMoBruto = costoDirectoMetaClp - matBaseClp;
        // A share of zero or less leaves no room for labour, so nothing is written.
        if (costoMoBruto <= 0m)
            return $"Los materiales registrados (${matBaseClp:N0}) superan o igualan el costo directo meta (${costoDirectoMetaClp:N0}) deducido del precio ofertado ({precioOferta:N3} UF). Revise los precios de insumos.";

        // 4. Solo descontar la Herramienta Menor (%), manteniendo intactas las demás cargas sociales
        decimal montoMoAjustado = costoMoBruto / (1m + herrPct / 100m);

        // 5. Determinar cuadrilla y costo HH
        decimal tarifaReal = ResolverTarifaHhProyecto(session.Data, project);
        // Crew and HH price are derived the same way as in SintonizarConFa.
        var tupleCuad = ResolverCuadrillaParaItem(currentApu.Descripcion);
        decimal precioEquipo = Math.Round(tarifaReal * tupleCuad.CantHH / 100m, 0) * 100m;
        if (precioEquipo <= 0m) precioEquipo = 10000m;

        // Continuing the example: 75000 / 1.03 = 72815.53, and at 6100 per HH that gives 11.9370
        // HH per unit, about 0.7 units per 8-hour day.
        decimal cantHhReal = Math.Round(montoMoAjustado / precioEquipo, 4);
        // A floor of 0.001 keeps the hours positive when the share is tiny, so avance never
        // divides by zero.
        if (cantHhReal < 0.001m) cantHhReal = 0.001m;
        decimal avance = cantHhReal > 0 ? Math.Round(8 / cantHhReal, 1) : 0;
        string un = string.IsNullOrWhiteSpace(currentApu.Unidad) ? "ud" : currentApu.Unidad;

        // 6. Modificar o inyectar el recurso único de MO
        var existingMo = currentApu.Recursos.FirstOrDefault(r => r.Tipo == ApuTipoRecurso.ManoObra || r.Tipo == ApuTipoRecurso.EquipoMenor);
        // Unlike SintonizarConFa, the first labour or minor-equipment row is fully rewritten,
        // which turns a minor-equipment row into labour with the crew's code and description.
        if (existingMo != null)
        {
            existingMo.Tipo = ApuTipoRecurso.ManoObra;
            existingMo.CodigoMaterial = tupleCuad.Cod;
            existingMo.Descripcion = tupleCuad.Desc;
            existingMo.Cuadrilla = tupleCuad.Cuad;
            existingMo.Unidad = "HH";
            existingMo.Rendimiento = cantHhReal;
            existingMo.RendHH = cantHhReal;
            existingMo.PrecioUf = precioEquipo;
            existingMo.ValorHHUf = precioEquipo;
            existingMo.Nota = $"Calibrado con Oferta ({precioOferta:N3} UF) · Avance: {avance} {un}/día";
            // The matching view model is found by reference to the edited row and refreshed in
            // place.
            var vm = recursos.FirstOrDefault(v => v.Source == existingMo);
            if (vm != null) vm.RefreshCalculated();
        }
        else
        {
            var row = new ApuRecursoRow
            {
                Tipo = ApuTipoRecurso.ManoObra,
                CodigoMaterial = tupleCuad.Cod,
                Descripcion = tupleCuad.Desc,
                Cuadrilla = tupleCuad.Cuad,
                Unidad = "HH",
                Rendimiento = cantHhReal,
                RendHH = cantHhReal,
                PrecioUf = precioEquipo,
                ValorHHUf = precioEquipo,
                Nota = $"Calibrado con Oferta ({precioOferta:N3} UF) · Avance: {avance} {un}/día"
            };
            currentApu.Recursos.Add(row);
            // A new row goes both into the APU and, through createVm, into the view-model list.
            recursos.Add(createVm(row));
        }
        // Called on both paths, once the row and its view model are in place.
        onUpdated();

        return $"APU calibrado con el precio de oferta del itemizado ({precioOferta:N3} UF / ${precioOferta * ufVal:N0} CLP).\n\n" +
               $"• Cuadrilla: {tupleCuad.Cuad} (${precioEquipo:N0}/HH)\n" +
               $"• Rendimiento: {cantHhReal:N4} HH/{un}\n" +
               $"• Avance estimado: {avance:N1} {un}/día (jornada 8h)\n" +
               $"• Costo Directo: {costoDirectoMetaUf:N3} UF  |  GG: {gg:N1}%  |  Utilidad: {utilidad:N1}%\n\n" +
               $"El APU ahora cuadra 100% con la oferta enviada al cliente.";
    }

    /// <summary>
    /// Calibra el recurso de mano de obra de un APU para igualar su precio unitario
    /// al precio que aparece en el itemizado/oferta. Desarma los markups para obtener
    /// el costo directo meta y ajusta HH + conserva solo la Herramienta Menor.
    /// </summary>
    public static bool CalibrarApuDirecto(BudgetProjectSession session, ApuRow currentApu, string itemId, string itemCode)
    {
        // Returns false and leaves the APU untouched when there is no APU, no offered price, or no
        // room for labour after the other costs.
        if (currentApu == null) return false;
        decimal precioOferta = ObtenerPrecioOfertaItem(session, itemId, itemCode);
        if (precioOferta <= 0m) return false;

        var project = session.ProjectInfo;
        decimal gg = project.GastosGeneralesPct;
        decimal utilidad = project.UtilidadPct;
        // The markup method, tools percentage and UF value use the same fallbacks as
        // SintonizarConOferta.
        int metodo = Enum.TryParse<MarkupMethod>(project.MarkupMethod, true, out var m) ? (int)m : 2;
        decimal herrPct = currentApu.HerramientasPct > 0m ? currentApu.HerramientasPct : (project.HerramientasPct > 0m ? project.HerramientasPct : 3m);
        decimal ufVal = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // Desarmar precio oferta → costo directo meta (en CLP)
        decimal costoDirectoMetaUf;
        // Utility and GG are removed exactly as in SintonizarConOferta.
        if (metodo == 2 && utilidad < 100m)
            costoDirectoMetaUf = precioOferta * (1m - utilidad / 100m) / (1m + gg / 100m);
        else
            costoDirectoMetaUf = precioOferta / (1m + utilidad / 100m) / (1m + gg / 100m);

        decimal costoDirectoMetaClp = project.MonedaPresupuesto == "UF"
            ? costoDirectoMetaUf * ufVal
            : costoDirectoMetaUf;

        // Materiales ya existentes (excluyendo MO y Herramienta Menor para recalcularlo limpio)
        decimal matBaseClp = currentApu.Recursos
            .Where(r => r.Tipo != ApuTipoRecurso.ManoObra && r.Tipo != ApuTipoRecurso.EquipoMenor)
            .Sum(r => r.CostoUnitUf);

        // The non-labour cost here is the sum of CostoUnitUf over the remaining resource rows, not
        // the APU's aggregate cost properties that SintonizarConOferta reads.
        decimal costoMoBruto = costoDirectoMetaClp - matBaseClp;
        if (costoMoBruto <= 0m) return false;

        // Solo Herramienta Menor descontada, demás cargas sociales intactas
        decimal montoMoAjustado = costoMoBruto / (1m + herrPct / 100m);

        decimal tarifaReal = ResolverTarifaHhProyecto(session.Data, project);
        var tupleCuad = ResolverCuadrillaParaItem(currentApu.Descripcion);
        decimal precioEquipo = Math.Round(tarifaReal * tupleCuad.CantHH / 100m, 0) * 100m;
        if (precioEquipo <= 0m) precioEquipo = 10000m;

        // Hours per unit follow the same arithmetic and 0.001 floor as in SintonizarConOferta.
        decimal cantHhReal = Math.Round(montoMoAjustado / precioEquipo, 4);
        if (cantHhReal < 0.001m) cantHhReal = 0.001m;
        decimal avance = cantHhReal > 0 ? Math.Round(8 / cantHhReal, 1) : 0;
        string un = string.IsNullOrWhiteSpace(currentApu.Unidad) ? "ud" : currentApu.Unidad;

        // Remover antiguo MO y agregar el nuevo recurso calibrado honesto
        currentApu.Recursos.RemoveAll(r => r.Tipo == ApuTipoRecurso.ManoObra || r.Tipo == ApuTipoRecurso.EquipoMenor);
        // Every labour and minor-equipment row was removed just before this, so the APU ends with
        // exactly one labour row. No view models are touched here.
        currentApu.Recursos.Add(new ApuRecursoRow
        {
            Tipo = ApuTipoRecurso.ManoObra,
            CodigoMaterial = tupleCuad.Cod,
            Descripcion = tupleCuad.Desc,
            Cuadrilla = tupleCuad.Cuad,
            Unidad = "HH",
            Rendimiento = cantHhReal,
            RendHH = cantHhReal,
            PrecioUf = precioEquipo,
            ValorHHUf = precioEquipo,
            Nota = $"Calibrado con Oferta ({precioOferta:N3} UF) · Avance: {avance} {un}/día"
        });

        // Stores the tools percentage used as the divisor on the APU itself, so a project value or
        // the 3% fallback becomes the APU's own.
        currentApu.HerramientasPct = herrPct;
        return true;
    }


    /// <summary>
    /// Genera los APU automáticamente a partir del itemizado y cubicación actuales.
    /// ApuFromCubicacionService arma las filas base; CalibrarApuDirecto recalibra la MO con el precio de oferta.
    /// </summary>
    public static int GenerarTodosLosApusAutomatico(BudgetProjectSession session, IApuService apuService)
    {
        // Nothing is generated when either the itemizado or the cubicación is missing.
        if (session?.Itemizado is null || session.Cubicacion is null) return 0;
        int generados = 0;

        // Mapa rápido: ItemId → filas de cubicación
        var cubPorItem = session.Cubicacion
            .Where(c => !string.IsNullOrWhiteSpace(c.ItemId))
            .GroupBy(c => c.ItemId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Cubicación rows without an ItemId are dropped and the rest are grouped by ItemId
        // ignoring case. Title lines and lines whose quantity is zero or less are skipped.
        foreach (var item in session.Itemizado.Where(i => !i.EsTitulo && i.Cantidad > 0m))
        {
            // Items without cubicación rows get no APU and are not counted.
            if (!cubPorItem.TryGetValue(item.Id, out var filas) || filas.Count == 0) continue;

            // 1. Construir el APU base desde la cubicación (materiales POR UNIDAD)
            var apu = ApuFromCubicacionService.BuildFromCubicacion(item, filas, apuService, session.ProjectInfo);

            // 2. Calibrar MO con el precio de oferta del itemizado
            CalibrarApuDirecto(session, apu, item.Id, item.Item);

            // 3. Guardar en session.Apus (reemplazar si ya existe, o agregar)
            int idx = session.Apus.FindIndex(a => string.Equals(a.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
            // The result of CalibrarApuDirecto is ignored, so an APU whose calibration returned
            // false is still stored as built. An existing APU with the same ItemId, compared
            // ignoring case, is replaced; otherwise the new one is appended. When calibration
            // falls back to recalculating the budget from session.Apus, it sees the APUs already
            // replaced earlier in this loop, while the current item's previous APU, if any, is
            // still in the list.
            if (idx >= 0) session.Apus[idx] = apu;
            else session.Apus.Add(apu);

            // Counts every item that received an APU, whether or not its calibration succeeded.
            generados++;
        }
        return generados;
    }
}
