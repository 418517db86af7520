/*
 * View model for a week-based construction schedule whose rows live in the session's ProjectInfo.
 * It loads rows from the session, or generates them from the itemizado, and wraps each one in a
 * ScheduleChapterVm. Each wrapper gets a change callback plus live getters for the plan length and
 * start date. An edit flows through OnItemChanged, which shifts a title's children, recomputes
 * title spans and predecessor-driven starts, and then writes the row list back and marks the
 * session dirty. The plan length in weeks and the month count are kept in step (months = weeks /
 * 4, rounded). A shared flag stops these recalculation passes from re-entering each other.
 */
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Schedule;

public sealed class ScheduleViewModel : SessionAwareViewModelBase
{
    private readonly IShellNavigationHost _shell;
    private readonly BudgetProjectSession _session;

    private bool _hasNotification;

    public ObservableCollection<ScheduleChapterVm> Chapters { get; } = new();
    public ObservableCollection<int> WeeksHeader { get; } = new();

    private ScheduleChapterVm? _selectedChapter;
    /// <summary>
    /// True while a summary or predecessor pass runs. OnItemChanged and both Recalculate methods
    /// return early while it is set, so changes made during a pass cannot recurse.
    /// </summary>
    private bool _isRecalculating;
    private int _totalSemanas = 24;
    private DateTime _fechaInicio = DateTime.Today;
    private string _notificationMessage = string.Empty;

    public ScheduleViewModel(IShellNavigationHost shell, BudgetProjectSession session) : base(session)
    {
        _shell = shell;
        _session = session;

        AutoGenerateCommand = new RelayCommand(() => AutoGenerate());
        AddChapterCommand = new RelayCommand(() => AddChapter());
        DeleteChapterCommand = new RelayCommand(() => DeleteSelectedChapter(), () => SelectedChapter != null);
        ExportExcelCommand = new RelayCommand(() => ExportExcel());
        ExportMsProjectCommand = new RelayCommand(() => ExportMsProject());
        ClearNotificationCommand = new RelayCommand(() => HasNotification = false);

        // Called after the commands exist. It writes fields directly and may fill defaults into
        // ProjectInfo without marking the session dirty.
        LoadFromSession();
    }

    public ScheduleChapterVm? SelectedChapter
    {
        get => _selectedChapter;
        set
        {
            if (_selectedChapter == value) return;
            // The old chapter's flag is cleared first, so at most one chapter shows as selected.
            if (_selectedChapter != null) _selectedChapter.IsSelected = false;
            if (SetProperty(ref _selectedChapter, value))
            {
                if (_selectedChapter != null) _selectedChapter.IsSelected = true;
                // Re-queries Delete, whose can-execute depends on there being a selection.
                DeleteChapterCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public int TotalSemanas
    {
        get => _totalSemanas;
        set
        {
            // Range is 4 to 144 weeks, so 200 becomes 144. Months use Math.Round's default
            // banker's rounding: 10 weeks gives 2.5, which rounds to 2 months, and 14 weeks gives
            // 3.5, which rounds to 4.
            int clamped = Math.Clamp(value, 4, 144);
            if (SetProperty(ref _totalSemanas, clamped))
            {
                _session.ProjectInfo.CronogramaTotalSemanas = clamped;
                _session.ProjectInfo.MoDuracionMeses = Math.Max(1, (int)Math.Round(clamped / 4.0));
                _session.MarkDirty();
                RebuildWeeksHeader();
                RefreshTimelineBars();
                UpdateKpis();
                OnPropertyChanged(nameof(TotalMeses));
            }
        }
    }

    public int TotalMeses
    {
        get => Math.Max(1, (int)Math.Round(TotalSemanas / 4.0));
        set
        {
            int clamped = Math.Clamp(value, 1, 36);
            // The result is always a multiple of 4 within the 4–144 week range. For example, 36
            // months becomes 144 weeks.
            TotalSemanas = clamped * 4;
        }
    }

    /// <summary>
    /// Only ever grows the plan. It is handed to each chapter as a callback, and growth stops at
    /// 144 because of the setter's clamp.
    /// </summary>
    public void EnsureCapacityWeeks(int neededWeeks)
    {
        // El plazo crece hasta cubrir la última semana usada (el setter acota a 144 semanas).
        if (neededWeeks > TotalSemanas) TotalSemanas = neededWeeks;
    }

    public DateTime FechaInicio
    {
        get => _fechaInicio;
        set
        {
            // The week header is not rebuilt here, because the number of weeks does not change.
            if (SetProperty(ref _fechaInicio, value))
            {
                _session.ProjectInfo.CronogramaFechaInicio = value;
                _session.MarkDirty();
                RefreshTimelineBars();
                UpdateKpis();
            }
        }
    }

    public string NotificationMessage
    {
        get => _notificationMessage;
        set => SetProperty(ref _notificationMessage, value);
    }

    public bool HasNotification
    {
        get => _hasNotification;
        set => SetProperty(ref _hasNotification, value);
    }

    public string KpiPlazoMeses
    {
        get
        {
            double meses = TotalSemanas / 4.0;
            // 8 weeks shows "2 Meses" and 10 weeks shows "2.5 Meses", using the current culture's
            // decimal separator.
            return meses % 1 == 0 ? $"{meses:0} Meses" : $"{meses:0.0} Meses";
        }
    }

    public string KpiTotalCapitulos => $"{Chapters.Count} Partidas";

    public string KpiFechaTermino
    {
        get
        {
            // The end date is the start plus whole weeks. For example, 24 weeks lands 168 days
            // after FechaInicio.
            var targetDate = FechaInicio.AddDays(TotalSemanas * 7);
            return targetDate.ToString("dd-MM-yyyy");
        }
    }

    public ICommand AutoGenerateCommand { get; }
    public ICommand AddChapterCommand { get; }
    public RelayCommand DeleteChapterCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand ExportMsProjectCommand { get; }
    public ICommand ClearNotificationCommand { get; }

    /// <summary>
    /// Only Saved and Reset reload. The reload is queued on the UI dispatcher because Chapters is a
    /// bound collection, and nothing happens when there is no current Application.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        if (e.Kind is ProjectSessionChangeKind.Saved or ProjectSessionChangeKind.Reset)
        {
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(Refresh);
        }
    }

    public void Refresh()
    {
        LoadFromSession();
    }

    private void LoadFromSession()
    {
        var info = _session.ProjectInfo;
        
        // Stored schedules longer than 144 weeks are reset to 48 weeks and 12 months.
        if (info.CronogramaTotalSemanas > 144)
        {
            info.CronogramaTotalSemanas = 48;
            info.MoDuracionMeses = 12;
        }

        // With no month count, 12 months (48 weeks) is assumed.
        int totalMeses = info.MoDuracionMeses > 0 ? info.MoDuracionMeses : 12;
        int calculatedWeeks = totalMeses * 4;

        if (info.CronogramaTotalSemanas > 0)
        {
            // A stored week count wins over the month count; months are only repaired when they
            // are not positive. For example, 30 weeks with 0 months gives Round(7.5) = 8 months.
            _totalSemanas = info.CronogramaTotalSemanas;
            // Guaranteeing monthly sync duration matching project duration
            if (info.MoDuracionMeses <= 0)
            {
                info.MoDuracionMeses = Math.Max(1, (int)Math.Round(_totalSemanas / 4.0));
            }
        }
        else
        {
            // Initialize project schedule duration to 12 months (48 weeks) default and sync MO duration
            _totalSemanas = calculatedWeeks;
            info.CronogramaTotalSemanas = _totalSemanas;
            info.MoDuracionMeses = totalMeses;
        }

        // Backing fields are set directly, bypassing the setters' MarkDirty and side effects, so
        // the change notifications are raised by hand.
        _fechaInicio = info.CronogramaFechaInicio ?? DateTime.Today;
        OnPropertyChanged(nameof(TotalSemanas));
        OnPropertyChanged(nameof(TotalMeses));
        OnPropertyChanged(nameof(FechaInicio));

        Chapters.Clear();
        var rows = info.CronogramaCapitulos;

        // Limpiar capítulos huérfanos/residuales (sin itemizado) de versiones anteriores
        if (rows != null && rows.Count > 0)
        {
            if (_session.Itemizado == null || _session.Itemizado.Count == 0)
            {
                // Rows are wiped only when the itemizado is empty and some row's description
                // matches this text exactly and case-sensitively.
                if (rows.Any(r => r.Descripcion == "Obras Preliminares y Malla a Tierra"))
                {
                    rows.Clear();
                    info.CronogramaCapitulos = rows;
                }
            }
        }

        if (rows == null || rows.Count == 0)
        {
            if (_session.Itemizado != null && _session.Itemizado.Count > 0)
            {
                // Generation happens only when no rows survive and the itemizado has items.
                // Otherwise an empty list is stored so that later write-backs have a list.
                rows = ScheduleService.GenerateFromItemizado(_session.Itemizado, _totalSemanas);
                info.CronogramaCapitulos = rows;
            }
        }

        if (rows == null)
        {
            rows = new List<ScheduleChapterRow>();
            info.CronogramaCapitulos = rows;
        }

        foreach (var row in rows)
        {
            // The lambdas read TotalSemanas and FechaInicio at call time, so chapters always see
            // the current plan, not the values from load time.
            Chapters.Add(new ScheduleChapterVm(
                row,
                OnItemChanged,
                () => TotalSemanas,
                () => FechaInicio,
                EnsureCapacityWeeks));
        }

        // Title spans are settled before predecessors read SemanaFin. The header and KPIs come
        // last so they reflect any week growth.
        RecalculateSummaryTasks();
        RecalculatePredecessors();
        RebuildWeeksHeader();
        UpdateKpis();
    }

    private static string NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Null or blank codes become "", and commas become dots, so "1,2" and "1.2" match.
        return code.Trim().Replace(',', '.');
    }

    private void OnItemChanged(ScheduleChapterVm changedItem)
    {
        if (_isRecalculating) return;

        // A moved title drags the rows that follow it, up to the next title, by the gap between
        // its new start and their earliest start. For example, a title at 10 with children at 6
        // and 8 gives a delta of 4, moving them to 10 and 12. The summary pass then fits the title
        // back to its children's span.
        if (changedItem.EsTitulo)
        {
            // Calcular desplazamiento del título y mover las partidas hijas silenciosamente
            int idx = Chapters.IndexOf(changedItem);
            if (idx >= 0)
            {
                var children = new List<ScheduleChapterVm>();
                for (int i = idx + 1; i < Chapters.Count; i++)
                {
                    if (Chapters[i].EsTitulo) break;
                    children.Add(Chapters[i]);
                }

                if (children.Count > 0)
                {
                    int firstChildStart = children.Min(c => c.SemanaInicio);
                    int delta = changedItem.SemanaInicio - firstChildStart;
                    if (delta != 0)
                    {
                        foreach (var child in children)
                        {
                            child.ShiftStartSilent(delta);
                        }
                    }
                }
            }
            RecalculateSummaryTasks();
        }
        else
        {
            RecalculateSummaryTasks();
        }
        // Any edit (dates, duration or the Predecesora text) can move its dependents.
        RecalculatePredecessors();

        // A fresh list of the same row objects is stored back in the session.
        _session.ProjectInfo.CronogramaCapitulos = Chapters.Select(x => x.Row).ToList();
        _session.MarkDirty();
        UpdateKpis();
    }

    private void RecalculatePredecessors()
    {
        if (_isRecalculating || Chapters.Count == 0) return;
        _isRecalculating = true;
        try
        {
            // Each row is keyed by its normalised code and by its 1-based position,
            // case-insensitively. The first row in order to claim a key keeps it, so a code and a
            // position number can collide.
            var codeMap = new Dictionary<string, ScheduleChapterVm>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Chapters.Count; i++)
            {
                var chap = Chapters[i];
                var code = NormalizeCode(chap.ItemCode);
                if (!string.IsNullOrEmpty(code) && !codeMap.ContainsKey(code))
                {
                    codeMap[code] = chap;
                }
                var index = (i + 1).ToString();
                if (!codeMap.ContainsKey(index))
                {
                    codeMap[index] = chap;
                }
            }

            // The loop stops after a pass that changes nothing, or after Count + 5 passes, which
            // bounds circular chains that would never settle.
            int maxIterations = Chapters.Count + 5;
            bool changed = true;
            int iter = 0;

            while (changed && iter < maxIterations)
            {
                changed = false;
                iter++;

                foreach (var chap in Chapters)
                {
                    if (string.IsNullOrWhiteSpace(chap.Predecesora)) continue;

                    // The split on ',' and ';' happens before normalisation, so "1,2" is read as
                    // two references ("1" and "2"); a code with a decimal must be written with a
                    // dot.
                    var preds = chap.Predecesora.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    int maxPredFin = 0;
                    bool foundAnyDependency = false;

                    foreach (var p in preds)
                    {
                        var predCode = NormalizeCode(p);
                        if (codeMap.TryGetValue(predCode, out var targetPred) && targetPred != chap)
                        {
                            // A child naming its own parent title is ignored, since the title's
                            // span is built from its children and would push the child past
                            // itself.
                            if (!chap.EsTitulo && targetPred.EsTitulo && string.Equals(NormalizeCode(chap.ParentItemCode), predCode, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            foundAnyDependency = true;
                            if (targetPred.SemanaFin > maxPredFin)
                            {
                                maxPredFin = targetPred.SemanaFin;
                            }
                        }
                    }

                    if (foundAnyDependency && maxPredFin > 0)
                    {
                        // The start is the latest predecessor end plus one, and the duration is
                        // kept. For example, predecessors ending at weeks 5 and 8 give a start of
                        // 9.
                        int newStart = maxPredFin + 1;
                        if (chap.SemanaInicio != newStart)
                        {
                            if (chap.EsTitulo)
                            {
                                int idx = Chapters.IndexOf(chap);
                                if (idx >= 0)
                                {
                                    var children = new List<ScheduleChapterVm>();
                                    for (int i = idx + 1; i < Chapters.Count; i++)
                                    {
                                        if (Chapters[i].EsTitulo) break;
                                        children.Add(Chapters[i]);
                                    }
                                    if (children.Count > 0)
                                    {
                                        int firstChildStart = children.Min(c => c.SemanaInicio);
                                        int delta = newStart - firstChildStart;
                                        if (delta != 0)
                                        {
                                            foreach (var child in children)
                                            {
                                                child.ShiftStartSilent(delta);
                                            }
                                        }
                                    }
                                }
                                chap.SetDatesSilent(newStart, chap.DuracionSemanas);
                            }
                            else
                            {
                                chap.SetDatesSilent(newStart, chap.DuracionSemanas);
                            }
                            changed = true;
                        }
                    }
                }
                // Spans are recomputed on every pass, so rows depending on a title see its updated
                // end in the next pass.
                RecalculateSummaryTasksCore();
            }

            int maxWeek = Chapters.Count > 0 ? Chapters.Max(c => c.SemanaFin) : 24;
            // Grows the plan to cover the latest end week of any row.
            if (maxWeek > TotalSemanas) EnsureCapacityWeeks(maxWeek);
        }
        finally
        {
            _isRecalculating = false;
        }
        // Bars and KPIs are refreshed after the flag is cleared.
        RefreshTimelineBars();
        UpdateKpis();
    }

    /// <summary>
    /// Walks the rows in order. Each title owns the non-title rows after it until the next title,
    /// and rows before the first title belong to no summary. A title with children spans their min
    /// start to max end: children 3–5 and 4–9 give start 3 and duration 7. Titles without children
    /// are left as they are.
    /// </summary>
    private void RecalculateSummaryTasksCore()
    {
        if (Chapters.Count == 0) return;

        ScheduleChapterVm? currentSummary = null;
        var currentChildren = new List<ScheduleChapterVm>();

        void FlushSummary()
        {
            if (currentSummary != null && currentChildren.Count > 0)
            {
                int minStart = currentChildren.Min(c => c.SemanaInicio);
                int maxFin = currentChildren.Max(c => c.SemanaFin);
                int dur = Math.Max(1, maxFin - minStart + 1);
                currentSummary.SetSummaryDatesSilent(minStart, dur);
            }
        }

        foreach (var chap in Chapters)
        {
            if (chap.EsTitulo)
            {
                FlushSummary();
                currentSummary = chap;
                currentChildren.Clear();
            }
            else
            {
                currentChildren.Add(chap);
            }
        }
        FlushSummary();
    }

    private void RecalculateSummaryTasks()
    {
        if (_isRecalculating || Chapters.Count == 0) return;
        _isRecalculating = true;
        try
        {
            RecalculateSummaryTasksCore();
        }
        finally
        {
            _isRecalculating = false;
        }
    }

    private void RebuildWeeksHeader()
    {
        WeeksHeader.Clear();
        // One header column per week, numbered 1 to TotalSemanas.
        for (int i = 1; i <= TotalSemanas; i++)
        {
            WeeksHeader.Add(i);
        }
    }

    private void RefreshTimelineBars()
    {
        foreach (var vm in Chapters)
        {
            vm.NotifyTimelineChanged();
        }
    }

    private void UpdateKpis()
    {
        OnPropertyChanged(nameof(KpiPlazoMeses));
        OnPropertyChanged(nameof(KpiTotalCapitulos));
        OnPropertyChanged(nameof(KpiFechaTermino));
    }

    private void AutoGenerate()
    {
        // With an empty itemizado it only shows a notice and the existing chapters stay unchanged.
        if (_session.Itemizado == null || _session.Itemizado.Count == 0)
        {
            ShowToast("El itemizado del proyecto está vacío. Agrega partidas primero en Itemizado.");
            return;
        }

        var rows = ScheduleService.GenerateFromItemizado(_session.Itemizado, TotalSemanas);
        // Replaces every chapter, discarding manual edits, then recalculates and writes back like
        // an edit.
        Chapters.Clear();
        foreach (var row in rows)
        {
            Chapters.Add(new ScheduleChapterVm(
                row,
                OnItemChanged,
                () => TotalSemanas,
                () => FechaInicio,
                EnsureCapacityWeeks));
        }
        RecalculateSummaryTasks();
        RecalculatePredecessors();
        _session.ProjectInfo.CronogramaCapitulos = Chapters.Select(x => x.Row).ToList();
        _session.MarkDirty();
        RefreshTimelineBars();
        UpdateKpis();
        ShowToast("Cronograma vinculado y cuadrado con el itemizado contractual.");
    }

    private void AddChapter()
    {
        // The new chapter is appended as a level-1 title with code "n,0", which normalises to
        // "n.0", starting at week n capped to the plan. No recalculation pass runs here.
        int nextIndex = Chapters.Count + 1;
        var newChap = new ScheduleChapterVm(
            new ScheduleChapterRow
            {
                ItemCode = $"{nextIndex},0",
                Descripcion = $"Nuevo Capítulo {nextIndex}",
                SemanaInicio = Math.Min(nextIndex, TotalSemanas),
                DuracionSemanas = 4,
                PorcentajeIncidencia = 10m,
                EsTitulo = true,
                NivelJerarquico = 1
            },
            OnItemChanged,
            () => TotalSemanas,
            () => FechaInicio,
            EnsureCapacityWeeks);

        Chapters.Add(newChap);
        SelectedChapter = newChap;
        _session.ProjectInfo.CronogramaCapitulos = Chapters.Select(x => x.Row).ToList();
        _session.MarkDirty();
        UpdateKpis();
        ShowToast("Capítulo agregado.");
    }

    private void DeleteSelectedChapter()
    {
        if (SelectedChapter == null) return;
        Chapters.Remove(SelectedChapter);
        // Selection moves to the last remaining row, or to null when the list is empty, which
        // disables Delete. Predecessor starts are not recomputed here.
        SelectedChapter = Chapters.LastOrDefault();
        RecalculateSummaryTasks();
        _session.ProjectInfo.CronogramaCapitulos = Chapters.Select(x => x.Row).ToList();
        _session.MarkDirty();
        UpdateKpis();
        ShowToast("Elemento eliminado.");
    }

    private void ExportExcel()
    {
        // Errors from the dialog or the exporter appear as a notice instead of propagating. The
        // file name replaces spaces in the project name with underscores and falls back to "Obra"
        // when the name is null.
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar Cronograma a Excel",
                Filter = "Planilla Excel (*.xlsx)|*.xlsx",
                FileName = $"Cronograma_{_session.ProjectInfo.Nombre?.Replace(" ", "_") ?? "Obra"}_{DateTime.Now:yyyyMMdd}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                var rows = Chapters.Select(x => x.Row).ToList();
                ScheduleExcelExporter.Export(_session.ProjectInfo, rows, TotalSemanas, FechaInicio, dialog.FileName);
                ShowToast($"Excel exportado correctamente: {Path.GetFileName(dialog.FileName)}");
            }
        }
        catch (Exception ex)
        {
            ShowToast($"Error al exportar Excel: {ex.Message}");
        }
    }

    private void ExportMsProject()
    {
        // Same flow as the Excel export, producing an MS Project XML file instead.
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar a Microsoft Project (XML)",
                Filter = "Microsoft Project XML (*.xml)|*.xml",
                FileName = $"Cronograma_MSProject_{_session.ProjectInfo.Nombre?.Replace(" ", "_") ?? "Obra"}_{DateTime.Now:yyyyMMdd}.xml"
            };

            if (dialog.ShowDialog() == true)
            {
                var rows = Chapters.Select(x => x.Row).ToList();
                ScheduleMsProjectExporter.Export(_session.ProjectInfo, rows, TotalSemanas, FechaInicio, dialog.FileName);
                ShowToast($"Archivo MS Project exportado: {Path.GetFileName(dialog.FileName)}");
            }
        }
        catch (Exception ex)
        {
            ShowToast($"Error al exportar MS Project: {ex.Message}");
        }
    }

    private void ShowToast(string message)
    {
        // The message is set before the flag, so the notice appears with its new text.
        NotificationMessage = message;
        HasNotification = true;
    }
}
