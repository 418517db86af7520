/*
 * Runs budget version comparisons and turns the engine's summary into a display-ready result.
 * CompareInternal compares a saved version against either a fresh session snapshot or a second
 * saved version. CompareWithExcel asks for a spreadsheet, imports it as an itemized list and
 * compares it, as an addenda, with the live snapshot. Both wrap each engine row in a row view
 * model and share the totals and variation formatters, which switch between UF and pesos. The
 * reader and importer fall back to new default instances, and addenda failures are reported in
 * dialogs and yield null.
 */
using System;
using System.IO;
using System.Linq;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Versions
{
    /// <summary>
    /// Coordinador para lógica de comparación de versiones y aclaraciones (Addenda).
    /// El diálogo de archivo se inyecta como servicio o como delegate.
    /// </summary>
    public sealed class VersionsComparisonCoordinator
    {
        /// <summary>
        /// Used by both comparison paths; the constructor stores it without a null check.
        /// </summary>
        private readonly IVersionComparisonService versionComparison;
        private readonly IItemizadoSpreadsheetReader spreadsheetReader;
        private readonly ImportarItemizadoUseCase importItemizadoUseCase;
        /// <summary>
        /// When null, CompareWithExcel relies on the delegate it is given to pick a file.
        /// </summary>
        private readonly IFileDialogService fileDialog;

        public VersionsComparisonCoordinator(
            IVersionComparisonService versionComparison,
            IItemizadoSpreadsheetReader spreadsheetReader = null,
            ImportarItemizadoUseCase importItemizadoUseCase = null,
            IFileDialogService fileDialog = null)
        {
            this.versionComparison = versionComparison;
            this.spreadsheetReader = spreadsheetReader;
            this.importItemizadoUseCase = importItemizadoUseCase;
            this.fileDialog = fileDialog;
        }

        /// <summary>Regla de texto para Totales Comparativos, parametrizada por moneda (UF/CLP).</summary>
        public string BuildTotalsText(BudgetVersionComparisonSummary summary, string currentVerb, bool muestraUf)
        {
            // Both forms show DeltaPct with two decimals. The UF form uses three-decimal amounts
            // and the peso form uses whole pesos from the summary's CLP fields, so the two may
            // differ by rounding.
            return muestraUf
                ? $"Base {summary.BaselineUf:N3} UF · {currentVerb} {summary.CurrentUf:N3} UF · Delta {summary.DeltaUf:N3} UF ({summary.DeltaPct:N2}%)"
                : $"Base $ {summary.BaselineClp:N0} · {currentVerb} $ {summary.CurrentClp:N0} · Delta $ {summary.DeltaClp:N0} ({summary.DeltaPct:N2}%)";
        }

        /// <summary>Formateo estandarizado de la variación líquida (Adicionales vs Deductivos), parametrizado por moneda (UF/CLP).</summary>
        public (string Ad, string De, string Neto) BuildVariationTexts(BudgetVersionComparisonSummary summary, bool muestraUf)
        {
            // Peso mode forces the signs from absolute values, so deductions always read "- $"
            // whatever sign the summary stores; the net uses its own sign, so -1200 gives "-$
            // 1,200".
            if (!muestraUf)
            {
                string ad = $"+$ {Math.Abs(summary.TotalAdicionalesClp):N0}";
                string de = $"- $ {Math.Abs(summary.TotalDeductivosClp):N0}";
                string neto = $"{(summary.NetVariationClp >= 0 ? "+" : "-")}$ {Math.Abs(summary.NetVariationClp):N0}";
                return (ad, de, neto);
            }
            else
            {
                // UF mode prints deductions with their stored sign and no forced prefix, while
                // additions always get "+"; a net of zero or more gets "+".
                string ad = $"+{summary.TotalAdicionalesUf:N3} UF";
                string de = $"{summary.TotalDeductivosUf:N3} UF";
                string neto = $"{(summary.NetVariationUf >= 0 ? "+" : "")}{summary.NetVariationUf:N3} UF";
                return (ad, de, neto);
            }
        }

        /// <summary>Realiza comparación interna (Versión A vs Versión B o Estado Actual).</summary>
        public VersionComparisonExecutionResult CompareInternal(
            VersionRowVm selectedVersion,
            bool compareAgainstCurrent,
            VersionRowVm selectedComparisonVersion,
            BudgetProjectSession session,
            bool muestraUf,
            VersionsCurrencyFormat currencyFormat)
        {
            var result = new VersionComparisonExecutionResult();
            // A null selection and a row without a source both lead to the empty state below.
            var version = selectedVersion?.Source;

            // Early returns leave Summary null and the default count texts in place, but set
            // zero-valued variation texts in the chosen currency.
            if (version is null)
            {
                result.SummaryText = "Sin comparación";
                result.StatusText = "Selecciona una versión para comparar con el estado actual.";
                result.AdicionalesText = muestraUf ? "+0.000 UF" : "+$ 0";
                result.DeductivosText = muestraUf ? "0.000 UF" : "- $ 0";
                result.NetVariationText = muestraUf ? "0.000 UF" : "$ 0";
                result.ModeHint = "Selecciona una versión para comparar.";
                return result;
            }

            var baselineLabel = $"{version.Codigo} · {version.Nombre}";
            BudgetVersionComparisonSummary comparison;

            if (compareAgainstCurrent)
            {
                // The current state is a snapshot taken from the session at call time, so the
                // session must be non-null in this mode.
                comparison = versionComparison.Compare(version.Snapshot, session.CreateSnapshot(), baselineLabel, "Estado actual");
            }
            else
            {
                // A/B mode needs a second version; without one, the engine is not called.
                var comparisonVersion = selectedComparisonVersion?.Source;
                if (comparisonVersion is null)
                {
                    result.SummaryText = "Sin comparación";
                    result.StatusText = "Selecciona una segunda versión para comparar.";
                    result.AdicionalesText = muestraUf ? "+0.000 UF" : "+$ 0";
                    result.DeductivosText = muestraUf ? "0.000 UF" : "- $ 0";
                    result.NetVariationText = muestraUf ? "0.000 UF" : "$ 0";
                    result.ModeHint = "Selecciona la versión B para comparar A vs B.";
                    return result;
                }

                comparison = versionComparison.Compare(
                    version.Snapshot,
                    comparisonVersion.Snapshot,
                    baselineLabel,
                    $"{comparisonVersion.Codigo} · {comparisonVersion.Nombre}");
            }

            // Keeps the engine result so callers can reach the raw rows and totals alongside the
            // formatted texts.
            result.Summary = comparison;
            foreach (var item in comparison.Rows)
            {
                result.Rows.Add(new VersionComparisonRowVm(item, currencyFormat));
            }

            result.SummaryText = $"{comparison.Rows.Count:N0} partidas comparadas";
            // The "no differences" message is chosen only when the engine returns no rows at all;
            // rows marked as unchanged still count as compared.
            result.StatusText = comparison.Rows.Count == 0
                ? "No hay diferencias entre la versión seleccionada y el estado actual."
                : $"Comparando {comparison.BaselineLabel} contra {comparison.CurrentLabel}.";
            // Version B is labelled "Actual" in the totals text in both modes.
            result.TotalsText = BuildTotalsText(comparison, "Actual", muestraUf);
            result.AddedText = $"{comparison.AddedCount:N0} nuevas";
            result.ChangedText = $"{comparison.ChangedCount:N0} modificadas";
            result.RemovedText = $"{comparison.RemovedCount:N0} eliminadas";
            result.UnchangedText = $"{comparison.UnchangedCount:N0} sin cambio";

            var (ad, de, neto) = BuildVariationTexts(comparison, muestraUf);
            result.AdicionalesText = ad;
            result.DeductivosText = de;
            result.NetVariationText = neto;
            result.DeltaUf = comparison.DeltaUf;
            result.DeltaPct = comparison.DeltaPct;
            result.ModeHint = compareAgainstCurrent
                ? $"Versión A = {comparison.BaselineLabel} · Versión B = estado actual"
                : $"Versión A = {comparison.BaselineLabel} · Versión B = {comparison.CurrentLabel}";

            return result;
        }

        // muestraUf permite que el resumen post-importación muestre los Totales Comparativos
        // en la moneda adaptable del proyecto (CLP o UF).
        public VersionComparisonExecutionResult CompareWithExcel(BudgetProjectSession session, Func<string> promptOpenFileDirect, bool muestraUf, VersionsCurrencyFormat currencyFormat)
        {
            // The dialog service takes priority; the delegate runs only when there is no service
            // or the service returns null.
            var file = fileDialog?.PromptOpenFile("Libros de Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Todos los archivos (*.*)|*.*")
                        ?? promptOpenFileDirect();

            // A cancelled or missing file returns null without any dialog, so callers must treat
            // null as nothing to show.
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                return null;

            try
            {
                // When nothing was injected, a new reader and a new importer are created on each
                // call.
                var reader = spreadsheetReader ?? new ItemizadoSpreadsheetReader();
                var importer = importItemizadoUseCase ?? new ImportarItemizadoUseCase();

                var worksheet = reader.ReadFirstWorksheet(file);
                // Each rejection from here on shows a modal message and returns null, before any
                // comparison runs.
                if (worksheet is null || worksheet.Count == 0)
                {
                    WpfDialogService.InfoModal("Archivo sin datos", "El archivo seleccionado no contiene filas o datos legibles.");
                    return null;
                }

                // Copies each worksheet row into its own list, the shape the import use case
                // takes.
                var excelRows = worksheet.Select(r => r.ToList()).ToList();
                var importResult = importer.Execute(excelRows);

                // An import error takes precedence over any rows the import may also have
                // returned.
                if (!string.IsNullOrWhiteSpace(importResult.Error))
                {
                    WpfDialogService.InfoModal("Error al importar Addenda", "No se pudo leer la estructura del itemizado:\n" + importResult.Error);
                    return null;
                }

                if (importResult.Rows.Count == 0)
                {
                    WpfDialogService.InfoModal("Sin partidas", "No se encontraron partidas válidas en el archivo de la Addenda.");
                    return null;
                }

                var fileName = Path.GetFileName(file);
                var current = session.CreateSnapshot();

                // The imported rows are compared with the live snapshot; the labels name the
                // addenda file and the current budget.
                BudgetVersionComparisonSummary comparison = versionComparison.CompareWithIncomingItemizado(
                    importResult.Rows,
                    current,
                    incomingLabel: $"Addenda ({fileName})",
                    currentLabel: "Presupuesto Base");

                // Addenda mode rewords the counts: added rows read as adicionales, changed rows as
                // quantity changes and removed rows as deductivos. The raw incoming rows and the
                // file name are kept with the result, and IsAddenda is set.
                var result = new VersionComparisonExecutionResult
                {
                    Summary = comparison,
                    IncomingAddendaItems = importResult.Rows,
                    AddendaFileName = fileName,
                    IsAddenda = true,
                    SummaryText = $"{comparison.Rows.Count:N0} partidas analizadas",
                    StatusText = $"Semáforo de Aclaración / Addenda: {comparison.BaselineLabel} vs {comparison.CurrentLabel}",
                    TotalsText = BuildTotalsText(comparison, "Addenda", muestraUf),
                    AddedText = $"{comparison.AddedCount:N0} adicionales",
                    ChangedText = $"{comparison.ChangedCount:N0} con cambio de metraje",
                    RemovedText = $"{comparison.RemovedCount:N0} deductivos",
                    UnchangedText = $"{comparison.UnchangedCount:N0} sin cambio",
                    DeltaUf = comparison.DeltaUf,
                    DeltaPct = comparison.DeltaPct,
                    ModeHint = $"Addenda entrante: «{fileName}» · Semáforo activado"
                };

                foreach (var src in comparison.Rows)
                {
                    result.Rows.Add(new VersionComparisonRowVm(src, currencyFormat));
                }

                var (ad, de, neto) = BuildVariationTexts(comparison, muestraUf);
                result.AdicionalesText = ad;
                result.DeductivosText = de;
                result.NetVariationText = neto;
                // Splits modified rows by the sign of their quantity change for the dialog;
                // modified rows with no quantity change fall in neither count.
                int nAumentos = comparison.Rows.Count(r => r.DiffKind == RevisionDiffKind.Modificado && r.DeltaCantidad > 0);
                int nReducciones = comparison.Rows.Count(r => r.DiffKind == RevisionDiffKind.Modificado && r.DeltaCantidad < 0);
                string title = "Addenda Analizada con Éxito";
                // currencyFormat is called directly in the net line, so it must be non-null here;
                // otherwise the catch below reports the failure and returns null.
                string msg =
                    $"Se ha cargado y contrastado «{fileName}» contra el presupuesto activo:\n\n" +
                    $"• 🟢 Partidas Nuevas / Adicionales: {comparison.AddedCount} partidas\n" +
                    $"• 🟢 Aumentos de Metraje: {nAumentos} partidas\n" +
                    $"• 🔴 Deductivos / Omitidas: {comparison.RemovedCount} partidas\n" +
                    $"• 🔴 Reducciones de Metraje: {nReducciones} partidas\n" +
                    $"• ⚡ Saldo Neto Variación: {currencyFormat.FromUfSigned(comparison.NetVariationUf)} ({(comparison.NetVariationClp >= 0 ? "+$ " : "$ ")}{comparison.NetVariationClp:N0})\n\n" +
                    $"Use los filtros del semáforo para auditar los cambios o presione «⚡ Aplicar Cantidades de Addenda» para incorporar las modificaciones al proyecto.";
                // On success the summary is shown with the non-modal Info call, unlike the modal
                // messages used for rejections.
                WpfDialogService.Info(title, msg);

                return result;
            }
            catch (Exception ex)
            {
                WpfDialogService.ErrorModal("Error al procesar Addenda", "Ocurrió una excepción al leer o comparar la Addenda:\n" + ex.Message);
                return null;
            }
        }
    }
}
