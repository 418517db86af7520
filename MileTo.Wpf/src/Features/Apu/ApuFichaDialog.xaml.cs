/*
 * Fills a read-only unit price analysis sheet for one budget item and lets the user change how
 * money is shown, export the sheet, or copy it as text. CargarDatos reads the session, the ApuRow
 * and the optional ApuPartidaVm, then builds new row lists for four grids (materials, labour,
 * other costs, economic close) plus the header and KPI texts. The currency toggle buttons only
 * change currencyMode and call CargarDatos again, so every amount is rebuilt through
 * FormatearCelda. The PDF and Excel exports and the clipboard copy build their own data from the
 * same constructor inputs instead of reading the grids.
 */
using System.Linq;
using MileTo.Infrastructure;
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Apu
{
    public partial class ApuFichaDialog : Window
    {
        private readonly BudgetProjectSession session;
        private readonly ApuRow apu;
        private readonly ApuPartidaVm? partida;
        private readonly decimal ventaUnit;
        private readonly decimal totalVentaPartida;
        /// <summary>
        /// Drives FormatearCelda: "UF" and "CLP" show one figure, and any other value, including
        /// the initial "PAR", shows both.
        /// </summary>
        private string currencyMode = "PAR";

        public ApuFichaDialog(BudgetProjectSession session, ApuRow apu, ApuPartidaVm? partida, decimal ventaUnit, decimal totalVentaPartida)
        {
            // Runs before CargarDatos because CargarDatos writes to the named controls this
            // creates.
            InitializeComponent();
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.apu = apu ?? throw new ArgumentNullException(nameof(apu));
            // partida may be null, and CargarDatos then falls back to "—" for the code, "UD" for
            // the unit and 1 for the quantity.
            this.partida = partida;
            this.ventaUnit = ventaUnit;
            this.totalVentaPartida = totalVentaPartida;

            CargarDatos();
        }

        private void CargarDatos()
        {
            var info = session.ProjectInfo ?? new ProjectInfoRow();
            // A non-positive session rate is replaced by the default. Every later division still
            // checks ufRate > 0m and yields 0 instead of throwing.
            var ufRate = session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

            // Encabezado de la ficha
            var itemCode = partida?.CodigoItem ?? "—";
            var itemDesc = apu.Descripcion;
            // The unit comes from the APU when it is not blank, then from the partida, and "UD"
            // only when both are missing. The export handlers repeat this rule and must stay in
            // step with it.
            var unidad = !string.IsNullOrWhiteSpace(apu.Unidad) ? apu.Unidad : partida?.Unidad ?? "UD";
            // A quantity of zero or less on the APU defers to the partida, and 1 is used when
            // there is no partida.
            var cantidadPresup = apu.CantidadPartida > 0m ? apu.CantidadPartida : (partida?.Cantidad ?? 1m);

            TxtItemCode.Text = $"ÍTEM {itemCode}";
            TxtDescripcion.Text = itemDesc;
            TxtDetalleProyecto.Text = $"Proyecto: {info.Nombre ?? "Presupuesto"} · Unidad: {unidad} · Cantidad Ofertada: {cantidadPresup:N2} {unidad} · Moneda: {info.MonedaPresupuesto} (UF = ${ufRate:N0} CLP)";

            // Precio unitario de venta y Total partida
            var precioVentaTxt = FormatearMontoPar(ventaUnit, ufRate, info.MonedaPresupuesto);
            // FormatearMontoPar ignores currencyMode, so these two header figures keep their
            // layout when the toggle changes. Only the budget currency decides which figure comes
            // first.
            var totalPartidaTxt = FormatearMontoPar(totalVentaPartida, ufRate, info.MonedaPresupuesto);
            TxtPrecioVenta.Text = precioVentaTxt;
            TxtTotalPartida.Text = "Total Partida Ofertada: " + totalPartidaTxt;

            // Sección 1: Materiales
            var itemMat = new List<FichaRecursoItem>();
            // Adds each material's CostoUnitUf as it stands. Rendimiento is only shown and is not
            // multiplied in here.
            decimal totalMatUf = 0m;
            foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.Material))
            {
                decimal rUf = r.CostoUnitUf;
                totalMatUf += rUf;
                // The amount divided by the rate is passed to FormatearCelda's first parameter,
                // which prints it with a UF suffix. The undivided amount goes to the second
                // parameter and is printed with "$". With a rate of 40000 and an amount of 400000,
                // PAR mode shows 10 UF next to $ 400000.
                decimal rClp = ufRate > 0m ? rUf / ufRate : 0m;
                itemMat.Add(new FichaRecursoItem(
                    "MAT",
                    r.CodigoMaterial,
                    r.Descripcion,
                    r.Unidad,
                    r.Rendimiento.ToString("N4"),
                    $"$ {r.PrecioBaseUf:N0}",
                    FormatearCelda(rClp, rUf)
                ));
            }
            GridMateriales.ItemsSource = itemMat;
            var subtotalMatUfLocal = ufRate > 0m ? totalMatUf / ufRate : 0m;
            TxtSubtotalMat.Text = "Subtotal: " + FormatearCelda(subtotalMatUfLocal, totalMatUf);

            // Sección 2: Mano de Obra
            var itemMo = new List<FichaRecursoItem>();
            decimal totalMoUf = 0m;
            decimal totalMoRend = 0m;
            // Both ManoObra and HH resources land in the labour section and in the
            // performance KPI.
            foreach (var r in apu.Recursos.Where(x => x.Tipo == ApuTipoRecurso.ManoObra || x.Tipo == ApuTipoRecurso.HH))
            {
                // Labour cost comes from ApuLaborEngine under the APU's labour conditions, not
                // from the resource's CostoUnitUf as it does for materials.
                decimal rUf = ApuLaborEngine.CostoUnitLabor(r, apu.CondicionesLaborales);
                totalMoUf += rUf;
                // Adds the yield of every labour row. The performance KPI below reads only this
                // total.
                totalMoRend += r.Rendimiento;
                decimal rClp = ufRate > 0m ? rUf / ufRate : 0m;
                string dsc = !string.IsNullOrWhiteSpace(r.Cuadrilla) ? r.Descripcion + " (" + r.Cuadrilla + ")" : r.Descripcion;
                // Every labour row is labelled with the unit "HH", whatever unit the resource
                // carries.
                itemMo.Add(new FichaRecursoItem(
                    "MO",
                    r.CodigoMaterial,
                    dsc,
                    "HH",
                    r.Rendimiento.ToString("N4"),
                    $"$ {r.PrecioBaseUf:N0}",
                    FormatearCelda(rClp, rUf)
                ));
            }
            GridManoObra.ItemsSource = itemMo;
            var subtotalMoUfLocal = ufRate > 0m ? totalMoUf / ufRate : 0m;
            TxtSubtotalMo.Text = "Subtotal: " + FormatearCelda(subtotalMoUfLocal, totalMoUf);

            // Sección 3: Otros Costos
            var itemOtros = new List<FichaRecursoItem>();
            decimal herrUf = apu.HerramientasCalculadoUf;
            decimal herrClp = ufRate > 0m ? herrUf / ufRate : 0m;
            // The hand tools row is always added, even when its amount is zero. The equipment,
            // transport and subcontract rows are added only when their amount is positive.
            itemOtros.Add(new FichaRecursoItem(
                "HERRAMIENTAS",
                "HERR-MENOR",
                $"Herramientas Menores ({apu.HerramientasPct:N1}% sobre Mano de Obra)",
                "GL",
                "1,0000",
                $"{apu.HerramientasPct:N1}%",
                FormatearCelda(herrClp, herrUf)
            ));

            decimal equipoUf = apu.CostoEquipoUf;
            if (equipoUf > 0m)
            {
                decimal equipoClp = ufRate > 0m ? equipoUf / ufRate : 0m;
                itemOtros.Add(new FichaRecursoItem(
                    "EQUIPOS",
                    "EQ-MAQ",
                    "Equipos y Maquinarias directas",
                    "GL",
                    "1,0000",
                    $"$ {equipoUf:N0}",
                    FormatearCelda(equipoClp, equipoUf)
                ));
            }

            // An explicit transport cost wins when it is positive. Otherwise transport is a
            // percentage of materials plus equipment: 1000 of materials, 200 of equipment and
            // TransportePct 5 give (1000 + 200) × 0.05 = 60.
            decimal transpUf = apu.CostoTransporteRecursoUf > 0m ? apu.CostoTransporteRecursoUf : (totalMatUf + equipoUf) * (apu.TransportePct / 100m);
            if (transpUf > 0m)
            {
                decimal transpClp = ufRate > 0m ? transpUf / ufRate : 0m;
                itemOtros.Add(new FichaRecursoItem(
                    "TRANSPORTE",
                    "FLETE-OBRA",
                    $"Transporte e Insumos ({apu.TransportePct:N1}%)",
                    "GL",
                    "1,0000",
                    $"$ {transpUf:N0}",
                    FormatearCelda(transpClp, transpUf)
                ));
            }

            decimal scUf = apu.CostoScUf;
            if (scUf > 0m)
            {
                decimal scClp = ufRate > 0m ? scUf / ufRate : 0m;
                itemOtros.Add(new FichaRecursoItem(
                    "SUBCONTRATO",
                    "SC-ESPEC",
                    $"Subcontrato de especialidad",
                    "GL",
                    "1,0000",
                    $"$ {scUf:N0}",
                    FormatearCelda(scClp, scUf)
                ));
            }
            GridOtrosCostos.ItemsSource = itemOtros;

            // Sección 4: Cierre Económico
            decimal cdUf = apu.CostoDirectoUf;
            decimal cdClp = ufRate > 0m ? cdUf / ufRate : 0m;

            decimal ggPct = info.GastosGeneralesPct;
            // General expenses are a percentage of direct cost only: a direct cost of 1000 at 10%
            // gives 100, so subtotalBase is 1100.
            decimal ggUf = cdUf * (ggPct / 100m);
            decimal ggClp = ufRate > 0m ? ggUf / ufRate : 0m;

            decimal subtotalBase = cdUf + ggUf;

            decimal util25Pct = info.UtilidadPct;
            // A positive ventaUnit passed in is used as the sale price. Otherwise the price is
            // rebuilt from the margin: subtotal 1100 at 25% gives 1375.
            decimal ventaUfBase = ventaUnit > 0m ? ventaUnit : subtotalBase * (1m + util25Pct / 100m);
            // The profit line is the gap between the sale price and subtotalBase, clamped at zero
            // when the supplied price is below the subtotal. In the example above it is 1375 -
            // 1100 = 275.
            decimal utilidadUf = Math.Max(0m, ventaUfBase - subtotalBase);
            decimal utilidadClp = ufRate > 0m ? utilidadUf / ufRate : 0m;

            decimal precioFinalClp = ufRate > 0m ? ventaUfBase / ufRate : 0m;
            // A positive total passed in is used as is. Otherwise the total is the unit sale price
            // times the offered quantity.
            decimal totalPartidaUf = totalVentaPartida > 0m ? totalVentaPartida : ventaUfBase * cantidadPresup;
            decimal totalPartidaClp = ufRate > 0m ? totalPartidaUf / ufRate : 0m;

            // Unlike the resource grids, these rows are formatted directly and always show both
            // figures, whatever currencyMode holds.
            var itemCierre = new List<FichaCierreItem>
            {
                new FichaCierreItem(
                    "1. TOTAL COSTO DIRECTO (CD)",
                    "100,0%",
                    $"$ {cdUf:N0}",
                    $"{cdClp:N3} UF"
                ),
                new FichaCierreItem(
                    "(+) Gastos Generales de Obra (GG)",
                    $"{ggPct:N1}% s/CD",
                    $"$ {ggUf:N0}",
                    $"{ggClp:N3} UF"
                ),
                new FichaCierreItem(
                    "(+) Margen de Utilidad Empresa",
                    $"{util25Pct:N1}%",
                    $"$ {utilidadUf:N0}",
                    $"{utilidadClp:N3} UF"
                ),
                new FichaCierreItem(
                    "(=) PRECIO UNITARIO DE VENTA OFERTA",
                    "100,0%",
                    $"$ {ventaUfBase:N0}",
                    $"{precioFinalClp:N3} UF ✓"
                ),
                new FichaCierreItem(
                    $"(x) Cantidad Presupuestada: {cantidadPresup:N2} {unidad}",
                    "—",
                    "—",
                    "—"
                ),
                new FichaCierreItem(
                    "(=) MONTO TOTAL OFERTADO DE LA PARTIDA",
                    "OFERTA",
                    $"$ {totalPartidaUf:N0}",
                    $"{totalPartidaClp:N3} UF ✓"
                )
            };
            GridCierreEconomico.ItemsSource = itemCierre;

            // Indicadores KPI
            decimal cdClpKpi = ufRate > 0m ? cdUf / ufRate : 0m;
            TxtKpiCd.Text = FormatearCelda(cdClpKpi, cdUf);

            decimal totalRend = totalMoRend;
            decimal jornadaEstandar = 8m;
            // Assumes an 8-hour day: a total yield of 0.5 HH per unit gives 8 / 0.5 = 16.0 units
            // per day, rounded to one decimal. Zero labour yield skips the division.
            decimal cantJornadaEst = totalRend > 0m ? Math.Round(jornadaEstandar / totalRend, 1) : 0m;
            TxtKpiRend.Text = totalRend > 0m ? $"{totalRend:N4} HH/{unidad} ({cantJornadaEst:N1} {unidad}/día)" : "Sin MO directa";

            decimal totalCostMatMo = totalMatUf + totalMoUf;
            if (totalCostMatMo > 0m)
            {
                // The material share is rounded to a whole percent and labour takes the remainder
                // so the two always add to 100. Material 300 and labour 100 give 75% MAT · 25% MO.
                decimal matPctVal = Math.Round((totalMatUf / totalCostMatMo) * 100m, 0);
                decimal moPctVal = 100m - matPctVal;
                TxtKpiRatio.Text = $"{matPctVal:N0}% MAT · {moPctVal:N0}% MO";
            }
            else
            {
                TxtKpiRatio.Text = "—";
            }

            decimal totalPartidaClpKpi = ufRate > 0m ? totalPartidaUf / ufRate : 0m;
            TxtKpiTotal.Text = FormatearCelda(totalPartidaClpKpi, totalPartidaUf);
        }

        /// <summary>
        /// The first argument is shown with the UF suffix and the second with "$". Callers pass the
        /// value divided by the rate first.
        /// </summary>
        private string FormatearCelda(decimal uf, decimal clp)
        {
            return currencyMode switch
            {
                "UF" => $"{uf:N3} UF",
                "CLP" => $"$ {clp:N0}",
                _ => $"{uf:N3} UF ($ {clp:N0})"
            };
        }

        /// <summary>
        /// The value is divided by the rate for the UF figure. moneda "UF" puts that figure first,
        /// and any other currency puts the "$" figure first.
        /// </summary>
        private static string FormatearMontoPar(decimal valorClp, decimal ufRate, string moneda)
        {
            decimal valorUf = ufRate > 0m ? valorClp / ufRate : 0m;
            if (moneda == "UF")
            {
                return $"{valorUf:N3} UF ($ {valorClp:N0})";
            }
            return $"$ {valorClp:N0} ({valorUf:N3} UF)";
        }

        /// <summary>
        /// Each toggle restyles the three buttons, then reruns the whole CargarDatos so every grid
        /// gets new rows in the chosen format.
        /// </summary>
        private void BtnModePar_Click(object sender, RoutedEventArgs e)
        {
            currencyMode = "PAR";
            UpdateCurrencyButtonStyles();
            CargarDatos();
        }

        private void BtnModeUf_Click(object sender, RoutedEventArgs e)
        {
            currencyMode = "UF";
            UpdateCurrencyButtonStyles();
            CargarDatos();
        }

        private void BtnModeClp_Click(object sender, RoutedEventArgs e)
        {
            currencyMode = "CLP";
            UpdateCurrencyButtonStyles();
            CargarDatos();
        }

        /// <summary>
        /// The selected mode's button gets "Button.Toolbar" and the others get "Button.Ghost".
        /// FindResource throws if either style key cannot be found from this window.
        /// </summary>
        private void UpdateCurrencyButtonStyles()
        {
            BtnModePar.Style = (Style)FindResource(currencyMode == "PAR" ? "Button.Toolbar" : "Button.Ghost");
            BtnModeUf.Style = (Style)FindResource(currencyMode == "UF" ? "Button.Toolbar" : "Button.Ghost");
            BtnModeClp.Style = (Style)FindResource(currencyMode == "CLP" ? "Button.Toolbar" : "Button.Ghost");
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The export paths take the description, unit and quantity in the same order as
                // the on-screen header.
                var data = ApuFichaDocumentData.Create(
                    session, apu, partida?.CodigoItem ?? "—", apu.Descripcion,
                    !string.IsNullOrWhiteSpace(apu.Unidad) ? apu.Unidad : partida?.Unidad ?? "UD", apu.CantidadPartida > 0m ? apu.CantidadPartida : (partida?.Cantidad ?? 1m),
                    ventaUnit, totalVentaPartida);

                // The file name joins the sanitized item code and description, each cut to at most
                // 30 characters.
                string defaultFileName = $"APU_{SanitizeFileName(data.ItemCodigo)}_{SanitizeFileName(data.ItemDescripcion)}.pdf";
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar Ficha Técnica APU a PDF",
                    Filter = "Documento PDF (*.pdf)|*.pdf",
                    FileName = defaultFileName
                };

                // ShowDialog returns a nullable bool, so cancelling or closing the dialog skips
                // the export silently.
                if (saveDialog.ShowDialog(this) == true)
                {
                    QuestPdfApuFichaExporter.Export(data, saveDialog.FileName);
                    ShowStatusNotice("✓ Ficha APU exportada a PDF correctamente");
                }
            }
            catch (Exception ex)
            {
                Controls.AppMessageDialog.Show("Error de Exportación", "Error al exportar a PDF: " + ex.Message);
            }
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var data = ApuFichaDocumentData.Create(
                    session, apu, partida?.CodigoItem ?? "—", apu.Descripcion,
                    !string.IsNullOrWhiteSpace(apu.Unidad) ? apu.Unidad : partida?.Unidad ?? "UD", apu.CantidadPartida > 0m ? apu.CantidadPartida : (partida?.Cantidad ?? 1m),
                    ventaUnit, totalVentaPartida);

                // Same naming rule as the PDF export, with an .xlsx extension.
                string defaultFileName = $"APU_{SanitizeFileName(data.ItemCodigo)}_{SanitizeFileName(data.ItemDescripcion)}.xlsx";
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar Ficha Técnica APU a Excel",
                    Filter = "Libro de Excel (*.xlsx)|*.xlsx",
                    FileName = defaultFileName
                };

                if (saveDialog.ShowDialog(this) == true)
                {
                    ApuFichaExcelExporter.Export(data, saveDialog.FileName);
                    ShowStatusNotice("✓ Ficha APU exportada a Excel correctamente");
                }
            }
            catch (Exception ex)
            {
                Controls.AppMessageDialog.Show("Error de Exportación", "Error al exportar a Excel: " + ex.Message);
            }
        }

        /// <summary>
        /// The notice stays visible until the window closes. A later call only replaces its text.
        /// </summary>
        private void ShowStatusNotice(string message)
        {
            TxtStatusNotice.Text = message;
            TxtStatusNotice.Visibility = Visibility.Visible;
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            // Removes every character the file system rejects in file names, then trims the ends.
            var clean = new string(name.Where(ch => !invalid.Contains(ch)).ToArray()).Trim();
            // Keep it short for file paths
            return clean.Length > 30 ? clean.Substring(0, 30) : (string.IsNullOrWhiteSpace(clean) ? "Partida" : clean);
        }

        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard text is generated from the constructor inputs, not from the grids on
            // screen.
            var text = ApuFichaCoordinator.GenerarTextoFicha(session, apu, partida, ventaUnit, totalVentaPartida);
            Clipboard.SetText(text);
            ShowStatusNotice("✓ Copiado al portapapeles");
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
