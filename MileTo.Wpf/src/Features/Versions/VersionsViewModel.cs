using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;
using MileTo.Wpf.Shell;

using ProjectRepository = MileTo.Infrastructure.ProjectRepository;

namespace MileTo.Wpf.Features.Versions;

/// <summary>
/// Gestión de versiones/hitos del mismo proyecto Electrical: crear, comparar y restaurar snapshots
/// con deltas UF/CLP para seguimiento de licitaciones y adicionales.
/// </summary>
public sealed class VersionsViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    /// <summary>
    /// Called with the delete message, and DeleteVersion goes on only when it returns true. By
    /// default it shows a destructive confirmation dialog; because the property is settable,
    /// another callback can be assigned that decides without a dialog.
    /// </summary>
    public Func<string, bool> ConfirmDeleteVersion { get; set; } =
        msg => WpfDialogService.Confirm("Eliminar versión", msg, destructive: true);

    /// <summary>
    /// Row wrappers that Refresh builds from session.Versiones, newest first. versionsView filters
    /// and sorts this collection for display, and both ComparisonVersionOptions and
    /// targetVersionOptions are rebuilt from it.
    /// </summary>
    private readonly ObservableCollection<VersionRowVm> versions = [];
    /// <summary>
    /// Rows of the comparison on screen, replaced as a whole by ApplyComparisonResult or
    /// CompareWithProjectFile. comparisonRowsView applies the filter mode and search text over it,
    /// and the export and change-order commands stay disabled while it is empty.
    /// </summary>
    private readonly ObservableCollection<VersionComparisonRowVm> comparisonRows = [];

    // Opciones compartidas para combos y swap bidireccional (history o baseline-current).
    private readonly ObservableCollection<ComparisonTargetOption> targetVersionOptions = [InitialCurrentStateOption];
    /// <summary>
    /// Starts on the shared initial current-state option so the target combo has a selection before
    /// the first rebuild; UpdateTargetVersionOptions later replaces it with an option from the
    /// rebuilt list.
    /// </summary>
    private ComparisonTargetOption? selectedTargetOption = InitialCurrentStateOption;
    /// <summary>
    /// Re-entrancy guard, set while the three target fields are aligned by hand, so that the
    /// SelectedTargetOption setter and the On...Changed helpers return early instead of calling
    /// each other in a loop and running extra comparisons. Every method that sets it clears it in a
    /// finally block.
    /// </summary>
    private bool isSyncingTargetOptions;
    private RelayCommand? swapVersionsCommand;

    /// <summary>
    /// Versions that can be the second side of a comparison: every loaded version except the
    /// selected baseline. UpdateComparisonVersionOptions rebuilds it whenever the baseline or the
    /// mode changes.
    /// </summary>
    public ObservableCollection<VersionRowVm> ComparisonVersionOptions { get; } = [];

    public ObservableCollection<ComparisonTargetOption> TargetVersionOptions => targetVersionOptions;

    /// <summary>
    /// The one combo value for the comparison target, either the live budget or a stored version.
    /// Setting it writes compareAgainstCurrent and selectedComparisonVersion directly and then
    /// recomputes the comparison once.
    /// </summary>
    public ComparisonTargetOption? SelectedTargetOption
    {
        get => selectedTargetOption;
        set
        {
            // Ignored while a sync runs, when unchanged, and when null. A null pushed back by a
            // binding, for instance while the option list is cleared and refilled, therefore does
            // not wipe the current target.
            if (isSyncingTargetOptions || Equals(selectedTargetOption, value) || value is null)
                return;

            selectedTargetOption = value;
            OnPropertyChanged(nameof(SelectedTargetOption));

            // The backing fields are assigned instead of the public setters, because those setters
            // would rebuild option lists and run their own comparison; the notifications below
            // stand in for what the setters would have raised.
            if (value.IsCurrentState)
            {
                compareAgainstCurrent = true;
                selectedComparisonVersion = null;
            }
            else
            {
                compareAgainstCurrent = false;
                selectedComparisonVersion = value.Version;
            }

            // ShowComparisonVersionSelector is derived from CompareAgainstCurrent, so both are
            // announced together.
            OnPropertyChanged(nameof(CompareAgainstCurrent));
            OnPropertyChanged(nameof(ShowComparisonVersionSelector));
            OnPropertyChanged(nameof(SelectedComparisonVersion));
            NotifyTargetPropertiesChanged();
            RefreshComparison();
        }
    }

    /// <summary>
    /// Swapping needs two distinct stored versions. It is false in current-state mode, when either
    /// side is missing, or when both sides carry the same Id, compared ignoring case.
    /// </summary>
    public bool CanSwapVersions =>
        !CompareAgainstCurrent &&
        SelectedVersion is not null &&
        SelectedComparisonVersion is not null &&
        !string.Equals(SelectedVersion.Source.Id, SelectedComparisonVersion.Source.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Created on first access. Its CanExecute re-reads CanSwapVersions, and
    /// NotifyTargetPropertiesChanged raises CanExecuteChanged so the button follows selection
    /// changes.
    /// </summary>
    public ICommand SwapVersionsCommand => swapVersionsCommand ??= new RelayCommand(SwapVersions, () => CanSwapVersions);

    /// <summary>
    /// Header for side A, built from the selected baseline as code and name; an em dash is shown
    /// when nothing is selected.
    /// </summary>
    public string ComparisonBaselineVersionLabel => SelectedVersion is null
        ? "—"
        : $"{SelectedVersion.Codigo} · {SelectedVersion.Nombre}";

    /// <summary>
    /// Second header line: modification time as day/month/year and 24-hour time, followed by the
    /// creator; empty when there is no baseline.
    /// </summary>
    public string ComparisonBaselineVersionSub => SelectedVersion is null
        ? ""
        : $"{SelectedVersion.FechaModificacion:dd/MM/yyyy HH:mm} · {SelectedVersion.CreadoPor}";

    /// <summary>
    /// Header for side B: a fixed text in current-state mode, otherwise the comparison version's
    /// code and name, or an em dash when none is chosen.
    /// </summary>
    public string ComparisonTargetVersionLabel => CompareAgainstCurrent
        ? "Estado actual"
        : (SelectedComparisonVersion is null
            ? "—"
            : $"{SelectedComparisonVersion.Codigo} · {SelectedComparisonVersion.Nombre}");

    public string ComparisonTargetVersionSub => CompareAgainstCurrent
        ? "Presupuesto activo en curso"
        : (SelectedComparisonVersion is null
            ? ""
            : $"{SelectedComparisonVersion.FechaModificacion:dd/MM/yyyy HH:mm} · {SelectedComparisonVersion.CreadoPor}");

    /// <summary>
    /// Side B totals reuse the current-side texts of currentSummary, which already describe
    /// whichever target the last comparison used, so no separate calculation is kept for them.
    /// </summary>
    public string ComparisonTargetTotalText => ComparisonCurrentTotalText;
    public string ComparisonTargetCountText => ComparisonCurrentCountText;

    /// <summary>
    /// Exchanges baseline and target in place. Example: with baseline V2 and target V1, afterwards
    /// V1 is the baseline, V2 is the target, and the comparison runs again with the sides reversed.
    /// </summary>
    private void SwapVersions()
    {
        // The guard is repeated because the method can be reached without the command's CanExecute
        // check. The null test below also gives non-null locals for the rest of the method.
        if (!CanSwapVersions)
            return;

        var oldA = SelectedVersion;
        var b = SelectedComparisonVersion;
        if (oldA is null || b is null)
            return;

        isSyncingTargetOptions = true;
        try
        {
            // Backing fields are written so the SelectedVersion and SelectedComparisonVersion
            // setters do not each rebuild options and rerun the comparison in the middle of the
            // swap.
            selectedVersion = b;
            selectedComparisonVersion = oldA;
            OnPropertyChanged(nameof(SelectedVersion));
            OnPropertyChanged(nameof(SelectedComparisonVersion));

            // The option lists must be rebuilt because ComparisonVersionOptions excludes the
            // baseline, which has just changed. UpdateTargetVersionOptions creates new option
            // objects, so the target option is then looked up by the old baseline's Id in the
            // rebuilt list rather than reused.
            UpdateComparisonVersionOptions();
            selectedTargetOption = targetVersionOptions.FirstOrDefault(o =>
                !o.IsCurrentState && string.Equals(o.Version?.Source.Id, oldA.Source.Id, StringComparison.OrdinalIgnoreCase));
            OnPropertyChanged(nameof(SelectedTargetOption));
        }
        finally
        {
            isSyncingTargetOptions = false;
        }

        // Runs after the guard is released, so the comparison and the dependent header texts
        // reflect the swapped pair.
        RefreshComparison();
        NotifyTargetPropertiesChanged();
    }

    /// <summary>
    /// Raises change notifications for every property derived from the baseline and target pair,
    /// plus the swap command's CanExecute. Callers invoke it after any of the three target fields
    /// changes.
    /// </summary>
    private void NotifyTargetPropertiesChanged()
    {
        swapVersionsCommand?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanSwapVersions));
        OnPropertyChanged(nameof(ComparisonBaselineVersionLabel));
        OnPropertyChanged(nameof(ComparisonBaselineVersionSub));
        OnPropertyChanged(nameof(ComparisonTargetVersionLabel));
        OnPropertyChanged(nameof(ComparisonTargetVersionSub));
        OnPropertyChanged(nameof(ComparisonTargetTotalText));
        OnPropertyChanged(nameof(ComparisonTargetCountText));
    }

    /// <summary>
    /// Rebuilds the target combo with the current-state option first and then one option per loaded
    /// version, the baseline included. It then picks the target in this order: current state if
    /// that was the mode; else the option with the previous version Id; else the first version
    /// other than the baseline; else any version; and finally current state when no versions exist.
    /// </summary>
    private void UpdateTargetVersionOptions()
    {
        isSyncingTargetOptions = true;
        try
        {
            var previousVersionId = selectedComparisonVersion?.Source.Id;
            // Also true when selectedTargetOption is null, because null != false, so a view model
            // with no option selected falls back to current-state mode.
            var wasCurrent = compareAgainstCurrent || selectedTargetOption?.IsCurrentState != false;

            // Clearing can make a bound combo push null or stale values back; the flag set above
            // makes the SelectedTargetOption setter ignore them.
            targetVersionOptions.Clear();
            var currentOption = ComparisonTargetOption.CreateCurrentState();
            targetVersionOptions.Add(currentOption);
            foreach (var v in versions)
                targetVersionOptions.Add(ComparisonTargetOption.FromVersion(v));

            if (wasCurrent)
            {
                selectedTargetOption = currentOption;
                compareAgainstCurrent = true;
                selectedComparisonVersion = null;
            }
            else
            {
                // Ids are matched ignoring case, so the previous choice survives the rebuild even
                // though its option is a new object.
                var match = targetVersionOptions.FirstOrDefault(o =>
                    !o.IsCurrentState && string.Equals(o.Version?.Source.Id, previousVersionId, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    selectedTargetOption = match;
                    selectedComparisonVersion = match.Version;
                    compareAgainstCurrent = false;
                }
                else
                {
                    // Fallback example: if the previously compared version was deleted and the
                    // list holds V3 as baseline and V1, then V1 is chosen. If only V3 is left, the
                    // second query takes V3 itself.
                    var fallback = targetVersionOptions.FirstOrDefault(o =>
                        !o.IsCurrentState && o.Version?.Source.Id != SelectedVersion?.Source.Id)
                        ?? targetVersionOptions.FirstOrDefault(o => !o.IsCurrentState);

                    if (fallback is not null)
                    {
                        selectedTargetOption = fallback;
                        selectedComparisonVersion = fallback.Version;
                        compareAgainstCurrent = false;
                    }
                    else
                    {
                        // No stored versions at all, so the target falls back to the live budget.
                        selectedTargetOption = currentOption;
                        compareAgainstCurrent = true;
                        selectedComparisonVersion = null;
                    }
                }
            }

            // Notifications are raised inside the guard, so any value a binding echoes back into
            // the setter is ignored.
            OnPropertyChanged(nameof(SelectedTargetOption));
            OnPropertyChanged(nameof(CompareAgainstCurrent));
            OnPropertyChanged(nameof(ShowComparisonVersionSelector));
            OnPropertyChanged(nameof(SelectedComparisonVersion));
        }
        finally
        {
            isSyncingTargetOptions = false;
        }

        // Raised after the guard is released, because it includes command state that the UI may
        // query right away.
        NotifyTargetPropertiesChanged();
    }

    /// <summary>Alinea el combo comparativo cuando el consolidado cambia de listado.</summary>
    private void OnComparisonVersionOptionsUpdated()
    {
        UpdateTargetVersionOptions();
    }

    private void OnComparisonSummaryChangedExtra()
    {
        // Called at the end of NotifyComparisonSummaryChanged, so the side B totals, counts and
        // headers that depend on currentSummary are announced with the rest.
        NotifyTargetPropertiesChanged();
    }

    /// <summary>
    /// Aligns the target option with a new CompareAgainstCurrent value. It returns early during a
    /// sync, because the caller is already setting the fields by hand.
    /// </summary>
    private void OnCompareAgainstCurrentChanged()
    {
        if (isSyncingTargetOptions)
            return;

        isSyncingTargetOptions = true;
        try
        {
            if (compareAgainstCurrent)
            {
                selectedTargetOption = targetVersionOptions.FirstOrDefault(o => o.IsCurrentState);
                selectedComparisonVersion = null;
            }
            else
            {
                // Picks the first version other than the baseline, else any version. The result
                // can still be null when there are no versions, which leaves
                // selectedComparisonVersion null in version mode.
                selectedTargetOption = targetVersionOptions.FirstOrDefault(o =>
                    !o.IsCurrentState && o.Version?.Source.Id != SelectedVersion?.Source.Id)
                    ?? targetVersionOptions.FirstOrDefault(o => !o.IsCurrentState);

                selectedComparisonVersion = selectedTargetOption?.Version;
            }

            OnPropertyChanged(nameof(SelectedTargetOption));
            OnPropertyChanged(nameof(SelectedComparisonVersion));
        }
        finally
        {
            isSyncingTargetOptions = false;
        }

        NotifyTargetPropertiesChanged();
    }

    /// <summary>
    /// Makes selectedTargetOption follow selectedComparisonVersion, matched by Id ignoring case,
    /// with the first version option used when the Id is not found. Current-state mode or a null
    /// version selects the current-state option.
    /// </summary>
    private void OnSelectedComparisonVersionChanged()
    {
        if (isSyncingTargetOptions)
            return;

        isSyncingTargetOptions = true;
        try
        {
            if (compareAgainstCurrent || selectedComparisonVersion is null)
            {
                selectedTargetOption = targetVersionOptions.FirstOrDefault(o => o.IsCurrentState);
            }
            else
            {
                selectedTargetOption = targetVersionOptions.FirstOrDefault(o =>
                    !o.IsCurrentState && string.Equals(o.Version?.Source.Id, selectedComparisonVersion.Source.Id, StringComparison.OrdinalIgnoreCase))
                    ?? targetVersionOptions.FirstOrDefault(o => !o.IsCurrentState);
            }

            OnPropertyChanged(nameof(SelectedTargetOption));
        }
        finally
        {
            isSyncingTargetOptions = false;
        }

        NotifyTargetPropertiesChanged();
    }

    /// <summary>
    /// Compares another project file, as side A, with the live budget, as side B, and can then
    /// record the file's contents as an imported historical version. The result is written straight
    /// into the comparison properties instead of going through the coordinator.
    /// </summary>
    public void CompareWithProjectFile()
    {
        if (!HasProject) return;
        // fileDialog is optional; without it the path is null and the method ends here, the same
        // as a cancelled dialog.
        string? path = fileDialog?.PromptOpenFile("Proyectos QubiCost (*.qce)|*.qce|Todos los archivos (*.*)|*.*");
        if (string.IsNullOrWhiteSpace(path)) return;

        // Plain case-insensitive comparison of the two path strings; a file is rejected here when
        // its path text is identical to the open project's.
        if (string.Equals(path, session.CurrentProjectPath, StringComparison.OrdinalIgnoreCase))
        {
            WpfDialogService.Warning(
                "Mismo archivo",
                "El archivo seleccionado es el mismo que está actualmente abierto en la aplicación. Seleccione una versión anterior u otro proyecto para comparar.");
            return;
        }

        try
        {
            // Uses the injected repository when there is one, otherwise a new ProjectRepository
            // instance.
            var repo = projectRepository ?? new ProjectRepository();
            var compareData = repo.LoadSQLiteSnapshot(path);
            // A file with neither itemized rows nor takeoff rows is rejected, and a null result
            // from the loader is treated the same way.
            if (compareData == null || (compareData.Itemizado.Count == 0 && compareData.Cubicacion.Count == 0))
            {
                WpfDialogService.Warning("Sin datos", "El archivo de proyecto seleccionado no contiene partidas legibles.");
                return;
            }

            string externalName = Path.GetFileNameWithoutExtension(path);
            // The side B label falls back to a fixed text when the session has no saved path.
            string currentName  = !string.IsNullOrWhiteSpace(session.CurrentProjectPath)
                ? Path.GetFileNameWithoutExtension(session.CurrentProjectPath)
                : "Presupuesto Actual";

            var externalSnapshot = BudgetVersionData.FromProjectFileData(compareData);
            var currentSnapshot = session.CreateSnapshot();
            // The argument order makes the file side A and the live budget side B, which matches
            // the mode hint set below.
            var summary = versionComparison.Compare(externalSnapshot, currentSnapshot, externalName, currentName);

            // These values stay on screen only until the next RefreshComparison. Any selection
            // change or Refresh triggers it and overwrites them with the selection-based
            // comparison.
            currentSummary = summary;
            comparisonRows.Clear();
            foreach (var row in summary.Rows)
                comparisonRows.Add(new VersionComparisonRowVm(row, CurrencyFormat));
            SelectedComparisonRow = comparisonRows.FirstOrDefault();

            ComparisonSummaryText   = $"{summary.Rows.Count:N0} partidas comparadas";
            ComparisonStatusText    = $"Comparando archivo «{externalName}» contra «{currentName}».";
            ComparisonTotalsText    = BuildTotalsText(summary, "Actual");
            ComparisonAddedText     = $"{summary.AddedCount:N0} nuevas";
            ComparisonChangedText   = $"{summary.ChangedCount:N0} modificadas";
            ComparisonRemovedText   = $"{summary.RemovedCount:N0} eliminadas";
            ComparisonUnchangedText = $"{summary.UnchangedCount:N0} sin cambio";
            var variation = BuildVariationTexts(summary);
            ComparisonAdicionalesText = variation.Adicionales;
            ComparisonDeductivosText  = variation.Deductivos;
            ComparisonNetVariationText = variation.NetVariation;
            ComparisonDeltaUf           = summary.DeltaUf;
            ComparisonDeltaPct          = summary.DeltaPct;
            ComparisonModeHint          = $"Archivo externo A = «{externalName}» · Archivo actual B = «{currentName}»";

            // ComparisonDeltaText and ComparisonDeltaPctText are computed properties, so they have
            // to be announced by hand after their inputs change.
            OnPropertyChanged(nameof(ComparisonDeltaText));
            OnPropertyChanged(nameof(ComparisonDeltaPctText));
            NotifyComparisonSummaryChanged();

            // The export and change-order commands depend on currentSummary and the row count, and
            // both changed above.
            exportPdfCommand.RaiseCanExecuteChanged();
            exportExcelCommand.RaiseCanExecuteChanged();
            createChangeOrderFromDiffCommand.RaiseCanExecuteChanged();
            comparisonRowsView.Refresh();

            // Calcular contadores de modificados para el mensaje final
            int modIncrease = summary.Rows.Count(r => r.DiffKind == RevisionDiffKind.Modificado && r.DeltaCantidad > 0m);
            int modDecrease = summary.Rows.Count(r => r.DiffKind == RevisionDiffKind.Modificado && r.DeltaCantidad < 0m);
            int modPriceChange = summary.Rows.Count(r => r.DiffKind == RevisionDiffKind.Modificado && r.DeltaPuUf != 0m);

            string msgTitle = "Comparación de Versiones Exitosa";
            string msgBody = $"Se ha comparado «{externalName}» contra el proyecto actual:\n\n" +
                             $"• 🟢 Partidas Nuevas: {summary.AddedCount} partidas\n" +
                             $"• 🟡 Partidas Modificadas: {summary.ChangedCount} partidas ({modIncrease} con aumento metraje, {modDecrease} con reducción, {modPriceChange} con cambio P.U.)\n" +
                             $"• 🔴 Partidas Eliminadas: {summary.RemovedCount} partidas\n" +
                             $"• ⚪ Partidas Sin Cambio: {summary.UnchangedCount} partidas\n" +
                             $"• ⚡ Variación Neta: {CurrencyFormat.FromUfSigned(summary.NetVariationUf)} ({(summary.NetVariationClp >= 0m ? "+$ " : "$ ")}{summary.NetVariationClp:N0})\n\n" +
                             $"¿Deseas agregar también «{externalName}» a la lista de versiones históricas de este proyecto?";

            // The confirmation also offers the import; answering no keeps only the comparison.
            if (WpfDialogService.Confirm(msgTitle, msgBody, destructive: false))
            {
                // Read-only sessions still see the comparison, but nothing is added.
                if (session.IsReadOnly) return;

                // Registrar el proyecto comparado como una versión histórica
                string shortCode = externalName.Length > 12 ? externalName[..12] : externalName;
                // Estado "Congelada" is one of the states that ToggleLockVersion treats as locked.
                // Creator and date come from the file's project info when present, otherwise from
                // a fixed label and the current time.
                var comparedRow = new BudgetVersionRow
                {
                    Codigo = shortCode,
                    Nombre = "Importada: " + externalName,
                    Estado = "Congelada",
                    CreadoPor = compareData.Proyecto?.UsuarioNombre ?? "Archivo externo",
                    FechaCreacion = compareData.Proyecto?.FechaModificacion ?? AppClock.Now,
                    MontoVentaUf = summary.BaselineClp,
                    Snapshot = externalSnapshot
                };
                session.Versiones.Add(comparedRow);
                session.MarkDirty(ProjectDirtyScope.Versiones);
                // Refresh rebuilds the list so the imported row appears, and in doing so it reruns
                // the selection-based comparison.
                Refresh();
            }
        }
        catch (Exception ex)
        {
            // Failures while loading, comparing or building the rows end up here, and the dialog
            // shows the exception message.
            WpfDialogService.ErrorModal("Error al comparar archivo",
                $"No se pudo leer o comparar el proyecto seleccionado:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Creates the next revision file. It makes sure a baseline version exists for the current
    /// revision code, adds a working version for the next code, renames the project when its name
    /// contains the current code, and then saves the project under a new path that the user
    /// chooses.
    /// </summary>
    public void SaveAsNewVersion()
    {
        if (!HasProject || session.IsReadOnly) return;

        // The suggestion is derived from the current file path, so a project that was never saved
        // cannot get one.
        if (string.IsNullOrWhiteSpace(session.CurrentProjectPath))
        {
            WpfDialogService.Warning("Guardar versión", "Guarde el proyecto antes de generar una nueva versión.");
            return;
        }

        var suggestion = RevisionNamingHelper.SuggestNextRevision(session.CurrentProjectPath);

        // 1. Congelar el estado actual como línea base si no existe
        bool existsLbase = session.Versiones.Any(v => string.Equals(v.Codigo, suggestion.CurrentRevisionCode, StringComparison.OrdinalIgnoreCase));
        if (!existsLbase)
        {
            var lbaseSnapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
            // The total comes from the dashboard's current computation, so it describes the same
            // live state as the snapshot above.
            decimal currentUf = dashboard.BuildPageState().Cost.TotalVentaUf;

            var baselineRow = new BudgetVersionRow
            {
                Codigo = suggestion.CurrentRevisionCode,
                Nombre = "Línea Base " + suggestion.CurrentRevisionCode,
                Estado = "Aprobada",
                CreadoPor = session.ProjectInfo.UsuarioNombre,
                FechaCreacion = AppClock.Now,
                FechaModificacion = AppClock.Now,
                MontoVentaUf = currentUf,
                Snapshot = lbaseSnapshot
            };
            session.Versiones.Add(baselineRow);
        }

        // 2. Solicitar guardar el nuevo archivo
        string? targetPath = fileDialog?.PromptSaveFile(
            "Guardar como nueva versión",
            suggestion.NextSuggestedFileName,
            "Proyectos QubiCost (*.qce)|*.qce");

        if (string.IsNullOrWhiteSpace(targetPath))
            return;

        try
        {
            // 3. Registrar la nueva revisión en la lista de versiones antes del "save as"
            var newSnapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
            decimal newUf = dashboard.BuildPageState().Cost.TotalVentaUf;

            var newRow = new BudgetVersionRow
            {
                Codigo = suggestion.NextRevisionCode,
                Nombre = "Versión " + suggestion.NextRevisionCode,
                Estado = "En elaboración",
                CreadoPor = session.ProjectInfo.UsuarioNombre,
                FechaCreacion = AppClock.Now,
                FechaModificacion = AppClock.Now,
                MontoVentaUf = newUf,
                Snapshot = newSnapshot
            };
            session.Versiones.Add(newRow);
            // The new version becomes the active one, which Refresh then marks in the list.
            session.ActiveVersionId = newRow.Id;

            // Actualizar el nombre interno del proyecto titular si contiene el código entero
            if (!string.IsNullOrWhiteSpace(session.ProjectInfo.Nombre) &&
                session.ProjectInfo.Nombre.Contains(suggestion.CurrentRevisionCode, StringComparison.OrdinalIgnoreCase))
            {
                session.ProjectInfo.Nombre = session.ProjectInfo.Nombre.Replace(
                    suggestion.CurrentRevisionCode, suggestion.NextRevisionCode, StringComparison.OrdinalIgnoreCase);
            }

            session.MarkDirty(ProjectDirtyScope.Versiones);
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);

            // 4. Ejecutar guardado como
            Task performSaveAs()
            {
                return PerformSaveAsAsync(targetPath!, suggestion);
            }

            // The save is moved to the UI dispatcher when this runs on another thread. On the UI
            // thread, or when there is no WPF application, it runs directly and the returned task
            // is discarded, so its errors are handled only by the try/catch inside
            // PerformSaveAsAsync.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(performSaveAs);
            }
            else
            {
                _ = performSaveAs();
            }
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal("Error al guardar versión",
                $"Ocurrió un error al generar la nueva versión:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Saves the workspace to the new path and reloads the list. It then selects the baseline by
    /// the current revision code, or the first row if none matches, so the comparison starts from
    /// that baseline.
    /// </summary>
    private async Task PerformSaveAsAsync(string targetPath, RevisionSuggestion suggestion)
    {
        try
        {
            await workspace.SaveAsAsync(targetPath);
            Refresh();

            SelectedVersion = versions.FirstOrDefault(v => string.Equals(v.Codigo, suggestion.CurrentRevisionCode, StringComparison.OrdinalIgnoreCase)) 
                              ?? versions.FirstOrDefault();

            WpfDialogService.Info(
                "Nueva Versión Creada",
                $"El proyecto ha sido guardado exitosamente como:\n«{Path.GetFileName(targetPath)}»\n\n" +
                $"• Línea base congelada: {suggestion.CurrentRevisionCode}\n" +
                $"• Versión activa en edición: {suggestion.NextRevisionCode}\n\n" +
                $"Ahora puedes realizar modificaciones en el itemizado, cubicación y precios. Los cambios respecto a {suggestion.CurrentRevisionCode} se verán reflejados en el Comparador.");
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal("Error al guardar archivo",
                $"No se pudo guardar la nueva versión:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Convenience constructor that takes every dependency from the app host and forwards them to
    /// the main constructor.
    /// </summary>
    public VersionsViewModel(IShellNavigationHost shell, WpfAppHost host)
        : this(
            shell,
            host.Session,
            host.ProjectWorkspace,
            host.Dashboard,
            host.VersionComparison,
            host.RevisionDiffPdfExporter,
            host.RevisionDiffExcelExporter,
            host.FileDialog,
            host.FileOpener,
            host.ItemizadoSpreadsheet,
            host.ImportItemizado,
            host.ProjectRepository,
            host.UndoService)
    {
    }

    /// <summary>
    /// ActivatorUtilitiesConstructor makes ActivatorUtilities pick this constructor. Optional
    /// services default to null: without a file dialog there are no file prompts, without exporters
    /// default exporters are created, and without an undo service no undo points are recorded.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public VersionsViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        DashboardPresenter dashboard,
        IVersionComparisonService versionComparison,
        IBudgetRevisionDiffPdfExporter? pdfExporter = null,
        IBudgetRevisionDiffExcelExporter? excelExporter = null,
        IFileDialogService? fileDialog = null,
        IFileOpenService? fileOpener = null,
        IItemizadoSpreadsheetReader? spreadsheetReader = null,
        ImportarItemizadoUseCase? importItemizadoUseCase = null,
        IProjectRepository? projectRepository = null,
        WpfUndoService? undo = null) : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.dashboard = dashboard;
        this.versionComparison = versionComparison;
        this.pdfExporter = pdfExporter;
        this.excelExporter = excelExporter;
        this.fileDialog = fileDialog;
        this.fileOpener = fileOpener;
        this.spreadsheetReader = spreadsheetReader;
        this.importItemizadoUseCase = importItemizadoUseCase;
        this.projectRepository = projectRepository;
        this.undo = undo;

        // The coordinator gets the same services and performs the internal, Excel and addenda
        // comparisons and the text building whose results this class applies.
        this.comparisonCoordinator = new VersionsComparisonCoordinator(
            versionComparison, spreadsheetReader, importItemizadoUseCase, fileDialog);

        // Each command's CanExecute reads live state, so RaiseCanExecuteChanged must be called
        // after that state changes; Refresh, the selection setters and ApplyComparisonResult do
        // this.
        refreshCommand = new RelayCommand(Refresh);
        newCommand = new RelayCommand(CreateVersion, () => HasProject && !session.IsReadOnly);
        activateCommand = new RelayCommand(ActivateVersion, () => HasProject && !session.IsReadOnly && selectedVersion is not null);
        restoreVersionCommand = new RelayCommand(RestoreVersion, () => HasProject && !session.IsReadOnly && selectedVersion?.Source?.Snapshot is not null);
        toggleLockCommand = new RelayCommand(ToggleLockVersion, () => HasProject && !session.IsReadOnly && selectedVersion is not null);
        renameCommand = new RelayCommand(RenameVersion, () => HasProject && !session.IsReadOnly && selectedVersion is not null);
        deleteCommand = new RelayCommand(DeleteVersion, () => HasProject && !session.IsReadOnly && selectedVersion is not null);
        refreshComparisonCommand = new RelayCommand(RefreshComparison);
        goToItemCommand = new RelayCommand(GoToItem, () => selectedComparisonRow is not null);
        exportPdfCommand = new RelayCommand(ExportPdf, () => HasProject && currentSummary is not null && comparisonRows.Count > 0);
        exportExcelCommand = new RelayCommand(ExportExcel, () => HasProject && currentSummary is not null && comparisonRows.Count > 0);
        createChangeOrderFromDiffCommand = new RelayCommand(CreateChangeOrderFromDiff, () => HasProject && currentSummary is not null && comparisonRows.Count > 0 && !session.IsReadOnly);
        compareWithExcelCommand = new RelayCommand(CompareWithExcel, () => HasProject);
        compareWithProjectFileCommand = new RelayCommand(CompareWithProjectFile, () => HasProject);
        saveAsNewVersionCommand = new RelayCommand(SaveAsNewVersion, () => HasProject && !session.IsReadOnly);
        // Both addenda commands require the last comparison to be an addenda one, and applying
        // also needs the incoming rows that ApplyComparisonResult stored.
        applyAddendaQuantitiesCommand = new RelayCommand(ApplyAddendaQuantities, () => HasProject && !session.IsReadOnly && isAddendaComparison && lastIncomingAddendaItems is not null);
        saveAddendaAsVersionCommand = new RelayCommand(SaveAddendaAsVersion, () => HasProject && !session.IsReadOnly && isAddendaComparison && currentSummary is not null);
        clearSearchCommand = new RelayCommand(ClearSearch, () => HasSearchText);
        OpenProjectCommand = new RelayCommand(() => _ = shell.OpenProjectAsync());

        // The default views filter by the search text and sort like Refresh does: newest creation
        // date first, then code.
        versionsView = CollectionViewSource.GetDefaultView(versions);
        versionsView.Filter = FilterVersionRow;
        versionsView.SortDescriptions.Add(new SortDescription(nameof(VersionRowVm.FechaCreacion), ListSortDirection.Descending));
        versionsView.SortDescriptions.Add(new SortDescription(nameof(VersionRowVm.Codigo), ListSortDirection.Ascending));

        comparisonRowsView = CollectionViewSource.GetDefaultView(comparisonRows);
        comparisonRowsView.Filter = FilterComparisonRow;
        // Comparison rows show the largest DeltaUf first, with ties ordered by item code.
        comparisonRowsView.SortDescriptions.Add(new SortDescription(nameof(VersionComparisonRowVm.DeltaUf), ListSortDirection.Descending));
        comparisonRowsView.SortDescriptions.Add(new SortDescription(nameof(VersionComparisonRowVm.Item), ListSortDirection.Ascending));

        // Initial load, so the page is filled before any session event arrives.
        Refresh();
    }

    /// <summary>
    /// Session events can arrive off the UI thread, so the refresh is queued on the dispatcher;
    /// nothing runs when there is no WPF application.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            Refresh();
            NotifyMonedaChanged();
        });
    }

    /// <summary>
    /// Whether a project is open comes from the workspace, not from the session.
    /// </summary>
    public bool HasProject => workspace.HasOpenProject;
    /// <summary>
    /// Any budget currency other than CLP, an empty one included, shows amounts in UF.
    /// </summary>
    public bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to the default UF value when the session rate is zero or negative, so a missing
    /// rate is never used for conversion.
    /// </summary>
    private decimal UfRate => session.ValorUfClp > 0m ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

    /// <summary>
    /// A new formatter is built on every access, so it always follows the current currency and
    /// rate.
    /// </summary>
    internal VersionsCurrencyFormat CurrencyFormat => new(MuestraUf, UfRate);

    private void NotifyMonedaChanged()
    {
        OnPropertyChanged(nameof(MuestraUf));
    }

    public bool IsReadOnly => session.IsReadOnly;
    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }
    public bool IsLoading
    {
        get => isLoading;
        private set => SetProperty(ref isLoading, value);
    }
    public string EmptyStateTitle => !HasProject ? "Sin proyecto abierto" : "Sin versiones";
    public string EmptyStateDescription => !HasProject
        ? "Abra un proyecto para gestionar versiones y comparar hitos del presupuesto."
        : "Cree una versión para congelar un hito del presupuesto y comparar cambios.";

    public ObservableCollection<VersionRowVm> Versions => versions;
    public ICollectionView FilteredVersions => versionsView;
    public ObservableCollection<VersionComparisonRowVm> ComparisonRows => comparisonRows;
    public ICollectionView FilteredComparisonRows => comparisonRowsView;
    /// <summary>
    /// Changing the baseline rebuilds the comparison options, which exclude the baseline, realigns
    /// the target option, reruns the comparison, and refreshes the commands that need a selection.
    /// </summary>
    public VersionRowVm? SelectedVersion
    {
        get => selectedVersion;
        set
        {
            if (!SetProperty(ref selectedVersion, value)) return;
            UpdateComparisonVersionOptions();
            OnSelectedComparisonVersionChanged();
            RefreshComparison();
            activateCommand.RaiseCanExecuteChanged();
            restoreVersionCommand.RaiseCanExecuteChanged();
            toggleLockCommand.RaiseCanExecuteChanged();
            renameCommand.RaiseCanExecuteChanged();
            deleteCommand.RaiseCanExecuteChanged();
            goToItemCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Order matters: the target option is aligned first, then the comparison options are rebuilt
    /// and realigned, and only then does the comparison run.
    /// </summary>
    public bool CompareAgainstCurrent
    {
        get => compareAgainstCurrent;
        set
        {
            if (!SetProperty(ref compareAgainstCurrent, value)) return;
            OnPropertyChanged(nameof(ShowComparisonVersionSelector));
            OnCompareAgainstCurrentChanged();
            UpdateComparisonVersionOptions();
            OnSelectedComparisonVersionChanged();
            RefreshComparison();
        }
    }

    public bool ShowComparisonVersionSelector => !CompareAgainstCurrent;

    /// <summary>
    /// Setting a version here realigns the target combo and reruns the comparison;
    /// UpdateComparisonVersionOptions also goes through this setter.
    /// </summary>
    public VersionRowVm? SelectedComparisonVersion
    {
        get => selectedComparisonVersion;
        set
        {
            if (!SetProperty(ref selectedComparisonVersion, value)) return;
            OnSelectedComparisonVersionChanged();
            RefreshComparison();
        }
    }
    public VersionComparisonRowVm? SelectedComparisonRow
    {
        get => selectedComparisonRow;
        set
        {
            if (!SetProperty(ref selectedComparisonRow, value)) return;
            goToItemCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(SelectedRowResourceDiffs));
            OnPropertyChanged(nameof(HasSelectedRowResourceDiffs));
        }
    }

    /// <summary>Cambios de materiales/mano de obra de la partida seleccionada.</summary>
    public IReadOnlyList<VersionsResourceDiffVm> SelectedRowResourceDiffs =>
        SelectedComparisonRow?.ResourceDiffs
            .Select(r => new VersionsResourceDiffVm(r, CurrencyFormat))
            .ToList()
        ?? (IReadOnlyList<VersionsResourceDiffVm>)[];

    public bool HasSelectedRowResourceDiffs => SelectedComparisonRow?.HasResourceDiffs == true;

    public BudgetVersionComparisonSummary? CurrentSummary => currentSummary;

    /// <summary>
    /// Changing the mode refilters the rows and announces every IsFilter flag, since each one is
    /// derived from the mode.
    /// </summary>
    public RevisionDiffFilterMode ActiveFilterMode
    {
        get => activeFilterMode;
        set
        {
            if (!SetProperty(ref activeFilterMode, value)) return;
            comparisonRowsView.Refresh();
            OnPropertyChanged(nameof(IsFilterTodos));
            OnPropertyChanged(nameof(IsFilterAdicionales));
            OnPropertyChanged(nameof(IsFilterModificados));
            OnPropertyChanged(nameof(IsFilterDeductivos));
            OnPropertyChanged(nameof(IsFilterSinCambios));
        }
    }

    /// <summary>
    /// Radio-style flag: setting it to true switches the mode. Setting it to false is ignored,
    /// because the flag that is newly checked sets the mode itself.
    /// </summary>
    public bool IsFilterTodos
    {
        get => activeFilterMode == RevisionDiffFilterMode.Todos;
        set { if (value) ActiveFilterMode = RevisionDiffFilterMode.Todos; }
    }

    public bool IsFilterAdicionales
    {
        get => activeFilterMode == RevisionDiffFilterMode.SoloAdicionales;
        set { if (value) ActiveFilterMode = RevisionDiffFilterMode.SoloAdicionales; }
    }

    public bool IsFilterModificados
    {
        get => activeFilterMode == RevisionDiffFilterMode.SoloModificados;
        set { if (value) ActiveFilterMode = RevisionDiffFilterMode.SoloModificados; }
    }

    public bool IsFilterDeductivos
    {
        get => activeFilterMode == RevisionDiffFilterMode.SoloDeductivos;
        set { if (value) ActiveFilterMode = RevisionDiffFilterMode.SoloDeductivos; }
    }

    public bool IsFilterSinCambios
    {
        get => activeFilterMode == RevisionDiffFilterMode.SoloSinCambios;
        set { if (value) ActiveFilterMode = RevisionDiffFilterMode.SoloSinCambios; }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null becomes an empty string. Both views refilter, since the same text searches
            // versions and comparison rows.
            if (!SetProperty(ref searchText, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(HasSearchText));
            clearSearchCommand.RaiseCanExecuteChanged();
            versionsView.Refresh();
            comparisonRowsView.Refresh();
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);

    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public string ActiveVersionText
    {
        get => activeVersionText;
        private set => SetProperty(ref activeVersionText, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public string ComparisonSummaryText
    {
        get => comparisonSummaryText;
        private set => SetProperty(ref comparisonSummaryText, value);
    }

    public string ComparisonStatusText
    {
        get => comparisonStatusText;
        private set => SetProperty(ref comparisonStatusText, value);
    }

    public string ComparisonTotalsText
    {
        get => comparisonTotalsText;
        private set => SetProperty(ref comparisonTotalsText, value);
    }

    public string ComparisonAddedText
    {
        get => comparisonAddedText;
        private set => SetProperty(ref comparisonAddedText, value);
    }

    public string ComparisonChangedText
    {
        get => comparisonChangedText;
        private set => SetProperty(ref comparisonChangedText, value);
    }

    public string ComparisonRemovedText
    {
        get => comparisonRemovedText;
        private set => SetProperty(ref comparisonRemovedText, value);
    }

    public string ComparisonUnchangedText
    {
        get => comparisonUnchangedText;
        private set => SetProperty(ref comparisonUnchangedText, value);
    }

    public string ComparisonAdicionalesText
    {
        get => comparisonAdicionalesText;
        private set => SetProperty(ref comparisonAdicionalesText, value);
    }

    public string ComparisonDeductivosText
    {
        get => comparisonDeductivosText;
        private set => SetProperty(ref comparisonDeductivosText, value);
    }

    public string ComparisonNetVariationText
    {
        get => comparisonNetVariationText;
        private set => SetProperty(ref comparisonNetVariationText, value);
    }

    public decimal ComparisonDeltaUf
    {
        get => comparisonDeltaUf;
        private set
        {
            if (!SetProperty(ref comparisonDeltaUf, value)) return;
            OnPropertyChanged(nameof(ComparisonDeltaKind));
        }
    }

    public decimal ComparisonDeltaPct
    {
        get => comparisonDeltaPct;
        private set => SetProperty(ref comparisonDeltaPct, value);
    }

    /// <summary>
    /// A zero delta shows an em dash instead of a signed zero.
    /// </summary>
    public string ComparisonDeltaText => ComparisonDeltaUf != 0m ? CurrencyFormat.FromUfSigned(ComparisonDeltaUf) : "—";
    /// <summary>
    /// Example: 3.456 shows as "+3.46%", -2 as "-2.00%", and 0 as an em dash.
    /// </summary>
    public string ComparisonDeltaPctText => ComparisonDeltaPct != 0m ? $"{(ComparisonDeltaPct > 0m ? "+" : string.Empty)}{ComparisonDeltaPct:N2}%" : "—";
    public string ComparisonDeltaKind => ComparisonDeltaUf > 0m ? "Aumenta" : ComparisonDeltaUf < 0m ? "Reduce" : "Neutro";
    /// <summary>
    /// Falls back to a generic side label when there is no summary or its label is blank.
    /// </summary>
    public string ComparisonBaselineLabel => !string.IsNullOrWhiteSpace(currentSummary?.BaselineLabel) ? currentSummary.BaselineLabel : "Versión A (Base)";
    public string ComparisonCurrentLabel => !string.IsNullOrWhiteSpace(currentSummary?.CurrentLabel) ? currentSummary.CurrentLabel : "Versión B (Actual)";
    public string ComparisonBaselineTotalText => currentSummary is null ? "—" : MuestraUf ? $"{currentSummary.BaselineUf:N3} UF" : $"$ {currentSummary.BaselineClp:N0}";
    public string ComparisonCurrentTotalText => currentSummary is null ? "—" : MuestraUf ? $"{currentSummary.CurrentUf:N3} UF" : $"$ {currentSummary.CurrentClp:N0}";
    /// <summary>
    /// The base count excludes added rows and the current count excludes removed rows. Example: 10
    /// rows with 2 Adicional and 3 Deductivo give 8 base and 7 current.
    /// </summary>
    public string ComparisonBaselineCountText => currentSummary is null ? "0 partidas" : $"{currentSummary.Rows.Count(r => r.DiffKind != RevisionDiffKind.Adicional):N0} partidas base";
    public string ComparisonCurrentCountText => currentSummary is null ? "0 partidas" : $"{currentSummary.Rows.Count(r => r.DiffKind != RevisionDiffKind.Deductivo):N0} partidas actuales";
    public int ComparisonAddedCount => currentSummary?.AddedCount ?? 0;
    public int ComparisonChangedCount => currentSummary?.ChangedCount ?? 0;
    public int ComparisonRemovedCount => currentSummary?.RemovedCount ?? 0;
    public int ComparisonUnchangedCount => currentSummary?.UnchangedCount ?? 0;
    public int ComparisonTotalCount => currentSummary?.Rows.Count ?? 0;

    /// <summary>
    /// Announces every property computed from currentSummary, and must run each time currentSummary
    /// is replaced.
    /// </summary>
    public void NotifyComparisonSummaryChanged()
    {
        OnPropertyChanged(nameof(ComparisonBaselineLabel));
        OnPropertyChanged(nameof(ComparisonCurrentLabel));
        OnPropertyChanged(nameof(ComparisonBaselineTotalText));
        OnPropertyChanged(nameof(ComparisonCurrentTotalText));
        OnPropertyChanged(nameof(ComparisonBaselineCountText));
        OnPropertyChanged(nameof(ComparisonCurrentCountText));
        OnPropertyChanged(nameof(ComparisonAddedCount));
        OnPropertyChanged(nameof(ComparisonChangedCount));
        OnPropertyChanged(nameof(ComparisonRemovedCount));
        OnPropertyChanged(nameof(ComparisonUnchangedCount));
        OnPropertyChanged(nameof(ComparisonTotalCount));
        OnComparisonSummaryChangedExtra();
    }

    public string ComparisonModeHint
    {
        get => comparisonModeHint;
        private set => SetProperty(ref comparisonModeHint, value);
    }

    public bool IsAddendaComparison
    {
        get => isAddendaComparison;
        private set => SetProperty(ref isAddendaComparison, value);
    }

    public string AddendaFileName
    {
        get => addendaFileName;
        private set => SetProperty(ref addendaFileName, value);
    }

    public ICommand RefreshCommand => refreshCommand;
    public ICommand NewCommand => newCommand;
    public ICommand ActivateCommand => activateCommand;
    public ICommand RestoreVersionCommand => restoreVersionCommand;
    public ICommand ToggleLockCommand => toggleLockCommand;
    public ICommand RenameCommand => renameCommand;
    public ICommand DeleteCommand => deleteCommand;
    public ICommand RefreshComparisonCommand => refreshComparisonCommand;
    public ICommand GoToItemCommand => goToItemCommand;
    public ICommand ExportPdfCommand => exportPdfCommand;
    public ICommand ExportExcelCommand => exportExcelCommand;
    public ICommand CreateChangeOrderFromDiffCommand => createChangeOrderFromDiffCommand;
    public ICommand CompareWithExcelCommand => compareWithExcelCommand;
    public ICommand CompareWithProjectFileCommand => compareWithProjectFileCommand;
    public ICommand SaveAsNewVersionCommand => saveAsNewVersionCommand;
    public ICommand ApplyAddendaQuantitiesCommand => applyAddendaQuantitiesCommand;
    public ICommand SaveAddendaAsVersionCommand => saveAddendaAsVersionCommand;
    public ICommand ClearSearchCommand => clearSearchCommand;
    public ICommand OpenProjectCommand { get; }

    /// <summary>
    /// Rebuilds the list from session.Versiones and everything that depends on it: selection,
    /// summary texts, comparison options, target option, comparison and command state. IsLoading is
    /// cleared in finally even when something throws.
    /// </summary>
    public void Refresh()
    {
        IsLoading = true;
        try
        {
            // With no project open, the lists and status texts are reset to their empty-state
            // values and the method returns early.
            if (!HasProject)
            {
                versions.Clear();
                SelectedVersion = null;
                comparisonRows.Clear();
                SelectedComparisonRow = null;
                ShowEmptyState = true;
                OnPropertyChanged(nameof(EmptyStateTitle));
                OnPropertyChanged(nameof(EmptyStateDescription));
                OnPropertyChanged(nameof(IsReadOnly));
                SummaryText = "Sin proyecto abierto";
                ActiveVersionText = "Sin versión activa";
                StatusMessage = "Abre o crea un proyecto para gestionar versiones.";
                ComparisonSummaryText = "Sin comparación";
                ComparisonStatusText = "Abre un proyecto para habilitar la comparación de versiones.";
                ComparisonTotalsText = "—";
                ComparisonAddedText = "0 nuevas";
                ComparisonChangedText = "0 modificadas";
                ComparisonRemovedText = "0 eliminadas";
                ComparisonDeltaUf = 0m;
                ComparisonDeltaPct = 0m;
                ComparisonModeHint = "Abre un proyecto para comparar versiones.";
                OnPropertyChanged(nameof(ComparisonDeltaText));
                OnPropertyChanged(nameof(ComparisonDeltaPctText));
                newCommand.RaiseCanExecuteChanged();
                activateCommand.RaiseCanExecuteChanged();
                renameCommand.RaiseCanExecuteChanged();
                deleteCommand.RaiseCanExecuteChanged();
                compareWithProjectFileCommand.RaiseCanExecuteChanged();
                saveAsNewVersionCommand.RaiseCanExecuteChanged();
                return;
            }

            // The selected Id is saved first because the rows are about to be recreated as new
            // objects.
            var selectedVersionId = SelectedVersion?.Source.Id;
            var sortedRows = session.Versiones
                .OrderByDescending(x => x.FechaCreacion)
                .ThenBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();

            versions.Clear();
            for (var i = 0; i < sortedRows.Count; i++)
            {
                var row = sortedRows[i];
                var isActive = string.Equals(row.Id, session.ActiveVersionId, StringComparison.OrdinalIgnoreCase);
                // Each row's delta is its amount minus the amount of the next older row, and the
                // oldest row gets 0. Example: V3 120, V2 100 and V1 90 UF, newest first, give
                // deltas of 20, 10 and 0.
                var deltaUf = i + 1 < sortedRows.Count ? row.MontoVentaUf - sortedRows[i + 1].MontoVentaUf : 0m;
                versions.Add(new VersionRowVm(row, isActive, deltaUf, CurrencyFormat));
            }

            // Selection prefers the previously selected Id, then the active version, then the
            // newest row.
            if (versions.Count == 0)
                SelectedVersion = null;
            else
                SelectedVersion = versions.FirstOrDefault(v => string.Equals(v.Source.Id, selectedVersionId, StringComparison.OrdinalIgnoreCase))
                    ?? versions.FirstOrDefault(v => v.IsActive)
                    ?? versions[0];

            ShowEmptyState = versions.Count == 0;
            OnPropertyChanged(nameof(EmptyStateTitle));
            OnPropertyChanged(nameof(EmptyStateDescription));
            OnPropertyChanged(nameof(IsReadOnly));
            UpdateSummary();
            UpdateComparisonVersionOptions();
            OnSelectedComparisonVersionChanged();
            RefreshComparison();
            newCommand.RaiseCanExecuteChanged();
            activateCommand.RaiseCanExecuteChanged();
            restoreVersionCommand.RaiseCanExecuteChanged();
            toggleLockCommand.RaiseCanExecuteChanged();
            renameCommand.RaiseCanExecuteChanged();
            deleteCommand.RaiseCanExecuteChanged();
            compareWithProjectFileCommand.RaiseCanExecuteChanged();
            saveAsNewVersionCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Summary texts come from the rebuilt rows; the active text uses the first row flagged
    /// IsActive.
    /// </summary>
    private void UpdateSummary()
    {
        SummaryText = versions.Count == 0
            ? "Sin versiones guardadas"
            : $"{versions.Count:N0} versiones · {versions.Count(v => v.IsActive):N0} activa(s)";

        var active = versions.FirstOrDefault(v => v.IsActive);
        ActiveVersionText = active is null
            ? "Sin versión activa"
            : "Activa: " + active.Codigo + " · " + active.Nombre;

        StatusMessage = versions.Count == 0
            ? "Este proyecto todavía no tiene versiones guardadas."
            : "Usa una versión para comparar, congelar o restaurar estados del proyecto.";
    }

    /// <summary>
    /// Rebuilds the list of versions other than the baseline. It keeps the previous comparison
    /// version while its Id is still in the list and otherwise takes the first one; going through
    /// the setter reruns the comparison when the choice changes, and the target combo is then
    /// rebuilt to match.
    /// </summary>
    private void UpdateComparisonVersionOptions()
    {
        var previousId = SelectedComparisonVersion?.Source.Id;

        ComparisonVersionOptions.Clear();
        foreach (var v in versions.Where(v => v.Source.Id != SelectedVersion?.Source.Id))
            ComparisonVersionOptions.Add(v);

        SelectedComparisonVersion = ComparisonVersionOptions.FirstOrDefault(v =>
            string.Equals(v.Source.Id, previousId, StringComparison.OrdinalIgnoreCase))
            ?? ComparisonVersionOptions.FirstOrDefault();

        OnComparisonVersionOptionsUpdated();
    }

    /// <summary>
    /// Formatting is delegated to the coordinator, so the internal, file and Excel comparisons
    /// share the same texts.
    /// </summary>
    private string BuildTotalsText(BudgetVersionComparisonSummary summary, string currentVerb)
    {
        return comparisonCoordinator.BuildTotalsText(summary, currentVerb, MuestraUf);
    }

    private (string Adicionales, string Deductivos, string NetVariation) BuildVariationTexts(BudgetVersionComparisonSummary summary)
    {
        return comparisonCoordinator.BuildVariationTexts(summary, MuestraUf);
    }

    /// <summary>
    /// Copies a coordinator result into the bound state (summary, rows, texts, deltas and addenda
    /// data), then raises the notifications and CanExecute changes that depend on it.
    /// </summary>
    private void ApplyComparisonResult(VersionComparisonExecutionResult res)
    {
        currentSummary = res.Summary;
        comparisonRows.Clear();
        foreach (var row in res.Rows)
            comparisonRows.Add(row);
        // The first row is selected so the resource-diff panel shows something; the selection is
        // null when the comparison is empty.
        SelectedComparisonRow = comparisonRows.FirstOrDefault();

        ComparisonSummaryText = res.SummaryText;
        ComparisonStatusText = res.StatusText;
        ComparisonTotalsText = res.TotalsText;
        ComparisonAddedText = res.AddedText;
        ComparisonChangedText = res.ChangedText;
        ComparisonRemovedText = res.RemovedText;
        ComparisonUnchangedText = res.UnchangedText;
        ComparisonAdicionalesText = res.AdicionalesText;
        ComparisonDeductivosText = res.DeductivosText;
        ComparisonNetVariationText = res.NetVariationText;
        ComparisonDeltaUf = res.DeltaUf;
        ComparisonDeltaPct = res.DeltaPct;
        ComparisonModeHint = res.ModeHint;
        IsAddendaComparison = res.IsAddenda;
        AddendaFileName = res.AddendaFileName;
        lastIncomingAddendaItems = res.IncomingAddendaItems;

        OnPropertyChanged(nameof(ComparisonDeltaText));
        OnPropertyChanged(nameof(ComparisonDeltaPctText));
        NotifyComparisonSummaryChanged();
        exportPdfCommand.RaiseCanExecuteChanged();
        exportExcelCommand.RaiseCanExecuteChanged();
        createChangeOrderFromDiffCommand.RaiseCanExecuteChanged();
        applyAddendaQuantitiesCommand.RaiseCanExecuteChanged();
        saveAddendaAsVersionCommand.RaiseCanExecuteChanged();
        comparisonRowsView.Refresh();
    }

    /// <summary>
    /// Recomputes the comparison from the current baseline, mode and target; the selection setters,
    /// Refresh and the swap all call it.
    /// </summary>
    private void RefreshComparison()
    {
        var res = comparisonCoordinator.CompareInternal(
            SelectedVersion,
            CompareAgainstCurrent,
            SelectedComparisonVersion,
            session,
            MuestraUf,
            CurrencyFormat);

        ApplyComparisonResult(res);
    }

    /// <summary>
    /// Freezes the live budget as a new preliminary version after asking for code and name, makes
    /// it active, and records an undo point before the session changes.
    /// </summary>
    private void CreateVersion()
    {
        // Calcular la siguiente revisión sugerida para guiar la baseline
        var suggestion = RevisionNamingHelper.SuggestNextRevision(session.CurrentProjectPath);
        int n = session.Versiones.Count + 1;

        // The first version gets the current revision code and later ones get the next code,
        // offered as a default that the user can change.
        string baselineCode = session.Versiones.Count == 0 ? suggestion.CurrentRevisionCode : suggestion.NextRevisionCode;
        var codigo = baselineCode;
        var nombre = "Versión " + baselineCode;

        if (!PromptVersionDialog("Nueva versión", ref codigo, ref nombre))
            return;

        var snapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
        decimal currentUf = dashboard.BuildPageState().Cost.TotalVentaUf;

        // Blank answers fall back to numbered defaults; with two existing versions, an empty code
        // becomes "V3".
        var row = new BudgetVersionRow
        {
            Codigo = string.IsNullOrWhiteSpace(codigo) ? $"V{n}" : codigo.Trim(),
            Nombre = string.IsNullOrWhiteSpace(nombre) ? $"Versión {n}" : nombre.Trim(),
            Estado = "Preliminar",
            CreadoPor = session.ProjectInfo.UsuarioNombre,
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            MontoVentaUf = currentUf,
            Snapshot = snapshot
        };

        undo?.PushUndoPoint(session, "Nueva versión");
        session.Versiones.Add(row);
        session.ActiveVersionId = row.Id;
        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();
    }

    /// <summary>
    /// Only ActiveVersionId changes; the budget data itself is not touched.
    /// </summary>
    private void ActivateVersion()
    {
        var selected = SelectedVersion?.Source;
        if (selected is null) return;
        session.ActiveVersionId = selected.Id;
        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();
    }

    /// <summary>
    /// Replaces the live budget with the selected version's snapshot after confirmation. A backup
    /// version of the live state is added first, so the replaced state stays in the history.
    /// </summary>
    private void RestoreVersion()
    {
        var selected = SelectedVersion?.Source;
        if (selected is null || selected.Snapshot is null)
            return;

        if (!WpfDialogService.Confirm(
            "Restaurar versión",
            $"¿Desea restaurar el presupuesto activo al estado de la versión «{selected.Codigo} — {selected.Nombre}»?\n\n" +
            $"Se creará un respaldo automático del estado actual antes de aplicar la restauración.",
            destructive: true))
            return;

        // Guardar respaldo antes de restaurar
        var backupSnapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
        // The backup code is "Resp-" followed by the two-digit year, month, day, hour and minute
        // of the current time.
        var backupVersion = new BudgetVersionRow
        {
            Codigo = $"Resp-{AppClock.Now:yyMMddHHmm}",
            Nombre = "Respaldo antes de restaurar " + selected.Codigo,
            Estado = "Respaldo",
            CreadoPor = session.ProjectInfo.UsuarioNombre,
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            MontoVentaUf = dashboard.BuildPageState().Cost.TotalVentaUf,
            Snapshot = backupSnapshot
        };
        session.Versiones.Add(backupVersion);

        // Cargar datos de restauración
        var restoredData = selected.Snapshot.ToProjectFileData(session.Versiones, selected.Id);
        undo?.PushUndoPoint(session, "Restaurar a versión " + selected.Codigo);
        session.ApplySnapshot(restoredData, null, true);
        session.ActiveVersionId = selected.Id;
        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();

        WpfDialogService.Info(
            "Versión restaurada",
            $"El presupuesto ha sido restaurado con éxito al estado de «{selected.Codigo} — {selected.Nombre}».");
    }

    /// <summary>
    /// Toggles between locked and editable. Emitida, Aprobada and Congelada (ignoring case) unlock
    /// to "En elaboración", while any other state, such as Preliminar, Respaldo or Addenda, is
    /// issued as "Emitida"; each direction asks for confirmation and records an undo point.
    /// </summary>
    private void ToggleLockVersion()
    {
        var selected = SelectedVersion?.Source;
        if (selected is null) return;

        if (string.Equals(selected.Estado, "Emitida", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(selected.Estado, "Aprobada", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(selected.Estado, "Congelada", StringComparison.OrdinalIgnoreCase))
        {
            if (!WpfDialogService.Confirm("Desbloquear versión",
                $"La versión «{selected.Codigo}» está marcada como '{selected.Estado}'.\n¿Desea pasar su estado a 'En elaboración' para permitir modificaciones?",
                destructive: true))
                return;

            undo?.PushUndoPoint(session, "Desbloquear versión " + selected.Codigo);
            selected.Estado = "En elaboración";
            selected.FechaModificacion = AppClock.Now;
        }
        else
        {
            if (!WpfDialogService.Confirm("Emitir y congelar versión",
                $"¿Marcar la versión «{selected.Codigo} — {selected.Nombre}» como EMITIDA / CONGELADA 🔒?\n\n" +
                $"Esto certifica que la versión fue entregada formalmente al cliente o mandante.",
                destructive: false))
                return;

            undo?.PushUndoPoint(session, "Emitir versión " + selected.Codigo);
            selected.Estado = "Emitida";
            selected.FechaModificacion = AppClock.Now;
        }

        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();
    }

    /// <summary>
    /// Blank answers keep the old code or name, and accepted values are trimmed.
    /// </summary>
    private void RenameVersion()
    {
        var selected = SelectedVersion?.Source;
        if (selected is null) return;

        var codigo = selected.Codigo;
        var nombre = selected.Nombre;
        if (!PromptVersionDialog("Renombrar versión", ref codigo, ref nombre))
            return;

        undo?.PushUndoPoint(session, "Renombrar versión");
        selected.Codigo = string.IsNullOrWhiteSpace(codigo) ? selected.Codigo : codigo.Trim();
        selected.Nombre = string.IsNullOrWhiteSpace(nombre) ? selected.Nombre : nombre.Trim();
        selected.FechaModificacion = AppClock.Now;
        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();
    }

    /// <summary>
    /// If the deleted version was active, the last remaining version in list order becomes active,
    /// or the Id becomes empty when the list is empty.
    /// </summary>
    private void DeleteVersion()
    {
        var selected = SelectedVersion?.Source;
        if (selected is null) return;
        if (!ConfirmDeleteVersion($"¿Eliminar la versión «{selected.Codigo} — {selected.Nombre}»?")) return;

        undo?.PushUndoPoint(session, "Eliminar versión " + selected.Codigo);
        session.Versiones.Remove(selected);
        if (string.Equals(session.ActiveVersionId, selected.Id, StringComparison.OrdinalIgnoreCase))
            session.ActiveVersionId = session.Versiones.LastOrDefault()?.Id ?? string.Empty;

        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();
    }

    /// <summary>
    /// Opens the takeoff page focused on the item of the selected comparison row.
    /// </summary>
    private void GoToItem()
    {
        if (selectedComparisonRow is null) return;
        shell.RequestNavigate(ShellRoute.Takeoff, new TakeoffNavigationContext(
            ItemId: selectedComparisonRow.ItemId,
            ItemCode: selectedComparisonRow.Item,
            Description: selectedComparisonRow.Descripcion), false);
    }

    /// <summary>
    /// Returns false when either prompt is cancelled (null). The ref values change only when both
    /// answers are given, so callers keep their defaults on cancel.
    /// </summary>
    private static bool PromptVersionDialog(string title, ref string codigo, ref string nombre)
    {
        var newCode = WpfDialogService.PromptText(title, "Código de versión", codigo);
        if (newCode is null) return false;
        var newName = WpfDialogService.PromptText(title, "Nombre de versión", nombre);
        if (newName is null) return false;
        codigo = newCode;
        nombre = newName;
        return true;
    }

    /// <summary>
    /// An empty search shows every version; otherwise the code, name, creator or state must contain
    /// the trimmed text.
    /// </summary>
    private bool FilterVersionRow(object obj)
    {
        if (obj is not VersionRowVm row) return false;
        if (string.IsNullOrWhiteSpace(searchText)) return true;

        var query = searchText.Trim();
        return Contains(row.Codigo, query) || Contains(row.Nombre, query) || Contains(row.CreadoPor, query) || Contains(row.Estado, query);
    }

    /// <summary>
    /// The mode filter applies first; the search text then has to match the item Id, code,
    /// description or change detail.
    /// </summary>
    private bool FilterComparisonRow(object obj)
    {
        if (obj is not VersionComparisonRowVm row) return false;

        var matchesMode = activeFilterMode switch
        {
            RevisionDiffFilterMode.SoloAdicionales => row.DiffKind == RevisionDiffKind.Adicional,
            RevisionDiffFilterMode.SoloModificados => row.DiffKind == RevisionDiffKind.Modificado,
            RevisionDiffFilterMode.SoloDeductivos => row.DiffKind == RevisionDiffKind.Deductivo,
            RevisionDiffFilterMode.SoloSinCambios => row.DiffKind == RevisionDiffKind.SinCambio,
            _ => true
        };
        if (!matchesMode) return false;
        if (string.IsNullOrWhiteSpace(searchText)) return true;

        var query = searchText.Trim();
        return Contains(row.ItemId, query) || Contains(row.Item, query) || Contains(row.Descripcion, query) || Contains(row.DetalleCambio, query);
    }

    /// <summary>
    /// Culture-aware, case-insensitive substring test; a blank source never matches.
    /// </summary>
    private static bool Contains(string source, string query)
    {
        return !string.IsNullOrWhiteSpace(source) && source.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Exports the current comparison to PDF. It builds a default file name, asks for a path,
    /// refuses a file that another program holds open, and exports with the injected exporter or a
    /// default one.
    /// </summary>
    private void ExportPdf()
    {
        if (currentSummary is null)
        {
            WpfDialogService.Warning("Exportar Informe", "No hay datos de comparación disponibles para exportar.");
            return;
        }

        var fileName = $"Informe_Adicionales_{Sanitize(currentSummary.ProjectTitle)}_{Sanitize(currentSummary.BaselineLabel)}_vs_{Sanitize(currentSummary.CurrentLabel)}.pdf";
        // Falls back to the static save dialog when no file dialog service was injected.
        var path = fileDialog?.PromptSaveFile("Exportar Informe de Adicionales para Constructora (PDF)", fileName, "Documento PDF (*.pdf)|*.pdf")
            ?? WpfDialogService.PromptSaveFile(fileName);
        if (string.IsNullOrWhiteSpace(path)) return;

        if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(path))
        {
            WpfDialogService.ErrorModal("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
            return;
        }

        try
        {
            if (pdfExporter is not null)
                pdfExporter.Export(currentSummary!, path);
            else
                new MileTo.Infrastructure.BudgetRevisionDiffPdfExporter().Export(currentSummary!, path);

            if (WpfDialogService.Confirm("Informe Exportado", "El informe PDF fue generado exitosamente:\n" + path + "\n\n¿Desea abrir el archivo ahora?", false))
                fileOpener?.OpenFile(path);
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal(
                "Error al exportar",
                MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Same flow as ExportPdf, but it writes an Excel workbook.
    /// </summary>
    private void ExportExcel()
    {
        if (currentSummary is null)
        {
            WpfDialogService.Warning("Exportar Excel", "No hay datos de comparación disponibles para exportar.");
            return;
        }

        var fileName = $"Comparativo_Revisiones_{Sanitize(currentSummary.ProjectTitle)}_{Sanitize(currentSummary.BaselineLabel)}_vs_{Sanitize(currentSummary.CurrentLabel)}.xlsx";
        var path = fileDialog?.PromptSaveFile("Exportar Comparativo de Revisiones (Excel)", fileName, "Libro de Excel (*.xlsx)|*.xlsx")
            ?? WpfDialogService.PromptSaveFile(fileName);
        if (string.IsNullOrWhiteSpace(path)) return;

        if (MileTo.Infrastructure.OperationFailureMessages.IsFileLocked(path))
        {
            WpfDialogService.ErrorModal("Archivo en uso", "No se pudo guardar el archivo porque está abierto en otra aplicación (por ejemplo Excel o Adobe Reader) o bloqueado por sincronización en la nube.\n\nQué hacer ahora: Cierra el archivo en la otra aplicación y vuelve a intentar.");
            return;
        }

        try
        {
            if (excelExporter is not null)
                excelExporter.Export(currentSummary!, path);
            else
                new MileTo.Infrastructure.BudgetRevisionDiffExcelExporter().Export(currentSummary!, path);

            if (WpfDialogService.Confirm("Excel Exportado", "El libro Excel con fórmulas vivas fue generado exitosamente:\n" + path + "\n\n¿Desea abrir el archivo ahora?", false))
                fileOpener?.OpenFile(path);
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal(
                "Error al exportar",
                MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// Turns the current comparison into a change order using the project's overhead and profit
    /// percentages. A null result means no rows vary, and nothing is added.
    /// </summary>
    private void CreateChangeOrderFromDiff()
    {
        if (!HasProject || currentSummary is null || session.IsReadOnly)
            return;

        var res = ChangeOrderDiffGenerator.CreateFromDiff(
            currentSummary,
            session.OrdenesCambio,
            session.ProjectInfo.GastosGeneralesPct,
            session.ProjectInfo.UtilidadPct,
            session.ProjectInfo.UsuarioNombre);

        if (res is null)
        {
            WpfDialogService.Info(
                "Sin variaciones",
                "No se detectaron partidas con variaciones (adicionales, deductivos o modificaciones) en esta comparación.");
            return;
        }

        session.OrdenesCambio.Add(res);
        session.MarkDirty(ProjectDirtyScope.OrdenesCambio);

        WpfDialogService.Info(
            "Orden de Cambio Generada",
            $"Se ha creado exitosamente la orden «{res.Numero} — {res.Titulo}» con {res.Lineas.Count} partidas afectadas y un impacto de venta estimado de {CurrencyFormat.FromUfSigned(res.DeltaVentaUf)}.\n\n" +
            "A continuación se abrirá el módulo de Órdenes de Cambio.");


        // Navigates only after the order has been stored and marked dirty.
        shell.RequestNavigate(ShellRoute.ChangeOrders);
    }

    /// <summary>
    /// Builds a file name fragment by dropping invalid file name characters, spaces and '·'.
    /// Example: "Obra · Torre A" becomes "ObraTorreA"; null or blank text gives "Proyecto", and
    /// text that is removed entirely gives "Revision".
    /// </summary>
    private static string Sanitize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Proyecto";
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(text.Where(c => !invalid.Contains(c) && c != ' ' && c != '·').ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "Revision" : sanitized;
    }

    /// <summary>
    /// A null result leaves the comparison on screen unchanged.
    /// </summary>
    private void CompareWithExcel()
    {
        if (!HasProject) return;
        var res = comparisonCoordinator.CompareWithExcel(session, PromptOpenFileDirect, MuestraUf, CurrencyFormat);
        if (res is not null)
            ApplyComparisonResult(res);
    }

    /// <summary>
    /// Writes the last addenda's quantities into the live itemized list after storing a frozen
    /// backup version. Rows matched by item code or by normalized description get new quantities,
    /// and unmatched rows are added.
    /// </summary>
    private void ApplyAddendaQuantities()
    {
        if (!HasProject || session.IsReadOnly || lastIncomingAddendaItems is null || currentSummary is null) return;

        if (!WpfDialogService.Confirm("Aplicar Cantidades de Addenda",
            $"¿Desea aplicar las cantidades de la Addenda «{AddendaFileName}» al presupuesto activo?\n\n" +
            $"• Se actualizarán los metrajes de las partidas coincidentes.\n" +
            $"• Se añadirán al itemizado las partidas nuevas.\n" +
            $"• Se creará automáticamente una versión de respaldo previa.",
            destructive: true))
        {
            return;
        }

        try
        {
            // 1. Respaldar versión vigente antes de inyectar cambios
            var nextN = session.Versiones.Count + 1;
            var backupSnapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
            var backupVersion = new BudgetVersionRow
            {
                Codigo = $"V{nextN}",
                Nombre = "Pre-Addenda (" + AddendaFileName + ")",
                Estado = "Congelada",
                CreadoPor = session.ProjectInfo.UsuarioNombre,
                FechaCreacion = AppClock.Now,
                FechaModificacion = AppClock.Now,
                MontoVentaUf = dashboard.BuildPageState().Cost.TotalVentaUf,
                Snapshot = backupSnapshot
            };
            session.Versiones.Add(backupVersion);

            // 2. Emparejamiento e inyección de cantidades
            var currentGrouped = session.Itemizado
                .Where(x => !string.IsNullOrWhiteSpace(x.Item))
                .GroupBy(x => x.Item!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Second lookup by normalized description; for duplicate keys the first row wins.
            var currentNormalizedDesc = new Dictionary<string, ItemizadoRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in session.Itemizado)
            {
                var key = NormalizeText(row.Descripcion);
                if (!string.IsNullOrWhiteSpace(key) && !currentNormalizedDesc.ContainsKey(key))
                    currentNormalizedDesc[key] = row;
            }

            int updatedCount = 0;
            int addedCount = 0;

            var sourceRows = lastIncomingAddendaItems;

            foreach (var inc in sourceRows)
            {
                // Title rows are skipped, and so are rows with neither code nor description.
                if (inc.EsTitulo) continue;

                string incId = inc.Item?.Trim() ?? string.Empty;
                string incDesc = inc.Descripcion?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(incId) && string.IsNullOrWhiteSpace(incDesc)) continue;

                // Quantity rule: Cantidad when positive, else CantidadOriginal when positive, else
                // 1. Example: 0 and 5 give 5, and 0 and 0 give 1.
                decimal incQty = inc.Cantidad > 0m ? inc.Cantidad : (inc.CantidadOriginal > 0m ? inc.CantidadOriginal : 1m);

                ItemizadoRow? match = null;

                // 1. Emparejar por ID exacto
                if (!string.IsNullOrWhiteSpace(incId) && currentGrouped.TryGetValue(incId, out var rowItemMatch))
                {
                    match = rowItemMatch;
                }
                else
                {
                    // 2. Emparejar por descripción normalizada
                    string normDesc = NormalizeText(incDesc);
                    if (!string.IsNullOrWhiteSpace(normDesc) && currentNormalizedDesc.TryGetValue(normDesc, out var rowDescMatch))
                    {
                        match = rowDescMatch;
                    }
                }

                // Both quantity fields of the matched row are overwritten with the addenda value.
                if (match is not null)
                {
                    // Actualizar metraje
                    match.CantidadOriginal = incQty;
                    match.Cantidad = incQty;
                    updatedCount++;
                }
                else
                {
                    // Añadir partida nueva completa
                    var newRow = new ItemizadoRow
                    {
                        Id = Guid.NewGuid().ToString(),
                        PartidaId = Guid.NewGuid(),
                        Item = !string.IsNullOrWhiteSpace(incId) ? incId : ((session.Itemizado.Count + 1).ToString()),
                        Descripcion = !string.IsNullOrWhiteSpace(incDesc) ? incDesc : "Partida nueva Addenda",
                        Unidad = !string.IsNullOrWhiteSpace(inc.Unidad) ? inc.Unidad : "GL",
                        CantidadOriginal = incQty,
                        Cantidad = incQty,
                        Observaciones = "Incorporada desde Addenda " + AddendaFileName
                    };
                    // New rows get new Ids. A missing code becomes the row count plus one, "41"
                    // with 40 rows, and a missing description or unit gets a fixed default.
                    session.Itemizado.Add(newRow);
                    addedCount++;
                }
            }

            // Both the itemized list and the versions changed (the backup was added), so both
            // scopes are marked.
            session.MarkDirty(ProjectDirtyScope.Itemizado, ProjectDirtyScope.Versiones);

            WpfDialogService.Info(
                "Cantidades de Addenda Aplicadas",
                $"Se han aplicado exitosamente los cambios de la Addenda:\n\n" +
                $"• Partidas actualizadas: {updatedCount}\n" +
                $"• Partidas nuevas incorporadas: {addedCount}\n" +
                $"• Respaldo creado: «{backupVersion.Codigo} — {backupVersion.Nombre}»");

            Refresh();
        }
        catch (Exception ex)
        {
            WpfDialogService.ErrorModal("Error al aplicar Addenda",
                $"No se pudieron aplicar las cantidades de la Addenda:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Stores the live budget, not the addenda file, as a version with Estado "Addenda" and makes
    /// it active. The default code is "V{n}_ADD", for example "V4_ADD" when three versions exist.
    /// </summary>
    private void SaveAddendaAsVersion()
    {
        if (!HasProject || session.IsReadOnly || currentSummary is null) return;

        int n = session.Versiones.Count + 1;
        var codigo = $"V{n}_ADD";
        var nombre = "Addenda " + AddendaFileName;

        if (!PromptVersionDialog("Guardar Addenda como Versión", ref codigo, ref nombre))
            return;

        var snapshot = BudgetVersionData.FromProjectFileData(session.CreateSnapshot());
        decimal currentUf = dashboard.BuildPageState().Cost.TotalVentaUf;

        var row = new BudgetVersionRow
        {
            Codigo = string.IsNullOrWhiteSpace(codigo) ? $"V{n}_ADD" : codigo.Trim(),
            Nombre = string.IsNullOrWhiteSpace(nombre) ? "Addenda " + AddendaFileName : nombre.Trim(),
            Estado = "Addenda",
            CreadoPor = session.ProjectInfo.UsuarioNombre,
            FechaCreacion = AppClock.Now,
            FechaModificacion = AppClock.Now,
            MontoVentaUf = currentUf,
            Snapshot = snapshot
        };

        session.Versiones.Add(row);
        session.ActiveVersionId = row.Id;
        session.MarkDirty(ProjectDirtyScope.Versiones);
        Refresh();

        WpfDialogService.Info("Versión de Addenda guardada",
            $"La versión «{row.Codigo} — {row.Nombre}» ha sido registrada en el historial.");
    }

    /// <summary>
    /// Shows the Excel open dialog directly, bypassing the injected file dialog service, and
    /// returns null when it is cancelled.
    /// </summary>
    private static string? PromptOpenFileDirect()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Cargar Aclaración o Addenda de Licitación (Excel)",
            Filter = "Libros de Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Todos los archivos (*.*)|*.*"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Lower-cases the text and keeps only letters and digits, so spacing and punctuation do not
    /// prevent a match. Example: " Excavación 1-A " becomes "excavación1a".
    /// </summary>
    private static string NormalizeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        return new string(text.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// One static current-state option shared by all instances as the initial combo state; each
    /// instance replaces it on its first rebuild.
    /// </summary>
    private static readonly ComparisonTargetOption InitialCurrentStateOption = ComparisonTargetOption.CreateCurrentState();

    #region Private Fields
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly DashboardPresenter dashboard;
    private readonly IVersionComparisonService versionComparison;
    private readonly VersionsComparisonCoordinator comparisonCoordinator;
    private readonly IBudgetRevisionDiffPdfExporter? pdfExporter;
    private readonly IBudgetRevisionDiffExcelExporter? excelExporter;
    private readonly IFileDialogService? fileDialog;
    private readonly IFileOpenService? fileOpener;
    private readonly IItemizadoSpreadsheetReader? spreadsheetReader;
    private readonly ImportarItemizadoUseCase? importItemizadoUseCase;
    private readonly IProjectRepository? projectRepository;
    private readonly WpfUndoService? undo;

    private readonly ICollectionView versionsView;
    private readonly ICollectionView comparisonRowsView;
    private readonly RelayCommand refreshCommand;
    private readonly RelayCommand newCommand;
    private readonly RelayCommand activateCommand;
    private readonly RelayCommand restoreVersionCommand;
    private readonly RelayCommand toggleLockCommand;
    private readonly RelayCommand renameCommand;
    private readonly RelayCommand deleteCommand;
    private readonly RelayCommand refreshComparisonCommand;
    private readonly RelayCommand goToItemCommand;
    private readonly RelayCommand exportPdfCommand;
    private readonly RelayCommand exportExcelCommand;
    private readonly RelayCommand createChangeOrderFromDiffCommand;
    private readonly RelayCommand compareWithExcelCommand;
    private readonly RelayCommand compareWithProjectFileCommand;
    private readonly RelayCommand saveAsNewVersionCommand;
    private readonly RelayCommand applyAddendaQuantitiesCommand;
    private readonly RelayCommand saveAddendaAsVersionCommand;
    private readonly RelayCommand clearSearchCommand;
    private VersionRowVm? selectedVersion;
    private VersionRowVm? selectedComparisonVersion;
    private VersionComparisonRowVm? selectedComparisonRow;
    /// <summary>
    /// The comparison on screen; while it is null, the export, change-order and addenda commands
    /// are disabled.
    /// </summary>
    private BudgetVersionComparisonSummary? currentSummary;
    private RevisionDiffFilterMode activeFilterMode = RevisionDiffFilterMode.Todos;
    private bool isAddendaComparison;
    /// <summary>
    /// Incoming addenda rows from the last comparison result, which ApplyAddendaQuantities reads.
    /// </summary>
    private IReadOnlyList<ItemizadoRow>? lastIncomingAddendaItems;
    /// <summary>
    /// Defaults to comparing against the live budget.
    /// </summary>
    private bool compareAgainstCurrent = true;
    private string addendaFileName = "";
    private bool showEmptyState = true;
    private bool isLoading;
    private string summaryText = "0 versiones";
    private string activeVersionText = "Sin versión activa";
    private string statusMessage = "Gestión de versiones no calculada.";
    private string comparisonSummaryText = "Sin comparación";
    private string comparisonStatusText = "Selecciona una versión para comparar con el estado actual.";
    private string comparisonTotalsText = "—";
    private string comparisonAddedText = "0 nuevas";
    private string comparisonChangedText = "0 modificadas";
    private string comparisonRemovedText = "0 eliminadas";
    private string comparisonUnchangedText = "0 sin cambio";
    private string comparisonAdicionalesText = "+0.000 UF";
    private string comparisonDeductivosText = "0.000 UF";
    private string comparisonNetVariationText = "0.000 UF";
    private string comparisonModeHint = "Versión A = seleccionada · Versión B = estado actual";
    private decimal comparisonDeltaUf;
    private decimal comparisonDeltaPct;
    private string searchText = "";
    #endregion
}
