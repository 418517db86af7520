/*
 * Wraps one schedule row so a WPF grid and Gantt bar can edit and draw it. Start week and duration
 * feed computed end week, date strings and bar percentages. Those values read the total week count
 * and start date through callbacks, so they follow values held elsewhere. Edits that change a
 * stored value raise change events for the dependent properties and report the row through the
 * change callback. The "Silent" methods write the row without that callback. A start or end past
 * the timeline asks for more weeks through another callback.
 */
using System.Windows;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Schedule;

public sealed class ScheduleChapterVm : ViewModelBase
{
    private readonly ScheduleChapterRow _row;
    private readonly Action<ScheduleChapterVm>? _onChanged;
    private readonly Func<int> _getTotalWeeks;
    private readonly Func<DateTime> _getStartDate;
    private readonly Action<int>? _onWeeksNeeded;
    private bool _isSelected;

    public ScheduleChapterVm(ScheduleChapterRow row, Action<ScheduleChapterVm>? onChanged, Func<int> getTotalWeeks, Func<DateTime> getStartDate, Action<int>? onWeeksNeeded = null)
    {
        // A null row is replaced by a fresh one, so every getter below can read `_row` without a
        // null check.
        _row = row ?? new ScheduleChapterRow();
        _onChanged = onChanged;
        _getTotalWeeks = getTotalWeeks;
        _getStartDate = getStartDate;
        _onWeeksNeeded = onWeeksNeeded;
    }

    public ScheduleChapterRow Row => _row;

    public string? Id => _row.Id;
    public Guid PartidaId => _row.PartidaId;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string? ItemCode
    {
        get => _row.ItemCode;
        set
        {
            if (SetProperty(_row.ItemCode, value, v => _row.ItemCode = v, nameof(ItemCode)))
                _onChanged?.Invoke(this);
        }
    }

    public string? ParentItemCode
    {
        get => _row.ParentItemCode;
        set
        {
            if (SetProperty(_row.ParentItemCode, value, v => _row.ParentItemCode = v, nameof(ParentItemCode)))
                _onChanged?.Invoke(this);
        }
    }

    public string? Descripcion
    {
        get => _row.Descripcion;
        set
        {
            if (SetProperty(_row.Descripcion, value, v => _row.Descripcion = v, nameof(Descripcion)))
                _onChanged?.Invoke(this);
        }
    }

    public int SemanaInicio
    {
        get => _row.SemanaInicio;
        set
        {
            // Week numbers start at 1, so 0 or a negative value is stored as 1.
            var normalized = Math.Max(1, value);
            if (SetProperty(_row.SemanaInicio, normalized, v => _row.SemanaInicio = v, nameof(SemanaInicio)))
            {
                // This is the inclusive last week. Start 5 with duration 3 needs 7 weeks, so with
                // a 6-week timeline the callback gets 7.
                var requiredWeeks = normalized + DuracionSemanas - 1;
                if (requiredWeeks > _getTotalWeeks())
                    _onWeeksNeeded?.Invoke(requiredWeeks);

                // These values are computed from SemanaInicio, not stored, so bindings only
                // refresh when they are raised by hand here.
                OnPropertyChanged(nameof(SemanaFin));
                OnPropertyChanged(nameof(FechaInicioFormatted));
                OnPropertyChanged(nameof(FechaFinFormatted));
                OnPropertyChanged(nameof(BarLeftPercent));
                OnPropertyChanged(nameof(BarWidthPercent));
                OnPropertyChanged(nameof(BarRightPercent));
                _onChanged?.Invoke(this);
            }
        }
    }

    public int DuracionSemanas
    {
        get => _row.DuracionSemanas;
        set
        {
            var normalized = Math.Max(1, value);
            if (SetProperty(_row.DuracionSemanas, normalized, v => _row.DuracionSemanas = v, nameof(DuracionSemanas)))
            {
                // Same end-week check as for SemanaInicio. Start 4 with duration 10 needs 13
                // weeks.
                var requiredWeeks = SemanaInicio + normalized - 1;
                if (requiredWeeks > _getTotalWeeks())
                    _onWeeksNeeded?.Invoke(requiredWeeks);

                OnPropertyChanged(nameof(SemanaFin));
                OnPropertyChanged(nameof(FechaFinFormatted));
                OnPropertyChanged(nameof(BarWidthPercent));
                OnPropertyChanged(nameof(BarRightPercent));
                _onChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Both inputs are at least 1 through the setters, but rows written by SetSummaryDatesSilent
    /// may hold any value, hence the floor.
    /// </summary>
    public int SemanaFin => Math.Max(1, SemanaInicio + DuracionSemanas - 1);
    public bool CanEditTimes => true;
    public bool HasPredecessora => !string.IsNullOrWhiteSpace(Predecesora);

    public string? Predecesora
    {
        get => _row.Predecesora;
        set
        {
            if (SetProperty(_row.Predecesora, value, v => _row.Predecesora = v, nameof(Predecesora)))
            {
                OnPropertyChanged(nameof(HasPredecessora));
                _onChanged?.Invoke(this);
            }
        }
    }

    public decimal PorcentajeIncidencia
    {
        get => _row.PorcentajeIncidencia;
        set
        {
            if (SetProperty(_row.PorcentajeIncidencia, value, v => _row.PorcentajeIncidencia = v, nameof(PorcentajeIncidencia)))
                _onChanged?.Invoke(this);
        }
    }

    public string FechaInicioFormatted
    {
        get
        {
            // Week 1 starts on the start date itself. Week 3 starts 14 days later.
            var date = _getStartDate().AddDays((SemanaInicio - 1) * 7);
            return date.ToString("dd-MM-yyyy");
        }
    }

    public string FechaFinFormatted
    {
        get
        {
            // This adds SemanaFin full weeks, so it lands on the day after the last week ends.
            // Start 1 with duration 2 gives SemanaFin 2, which is start date plus 14 days.
            var date = _getStartDate().AddDays(SemanaFin * 7);
            return date.ToString("dd-MM-yyyy");
        }
    }

    public double BarLeftPercent
    {
        get
        {
            // A floor of 1 avoids division by zero when the timeline reports no weeks.
            var total = Math.Max(1, _getTotalWeeks());
            var raw = (double)(SemanaInicio - 1) / total * 100.0;
            // Start 4 on a 10-week timeline gives 30. The 99 cap leaves room for a bar even when
            // the start is at or past the end.
            return Math.Clamp(Math.Round(raw, 2), 0, 99);
        }
    }

    public double BarWidthPercent
    {
        get
        {
            var total = Math.Max(1, _getTotalWeeks());
            var raw = (double)DuracionSemanas / total * 100.0;
            // This is the room right of the bar's left edge, kept at least 1 so the clamp range is
            // never empty.
            var maxWidth = Math.Max(1.0, 100.0 - BarLeftPercent);
            // At least 1.5%, or the room left if less, so very short chapters stay visible on a long timeline.
            return Math.Clamp(Math.Round(raw, 2), Math.Min(1.5, maxWidth), maxWidth);
        }
    }

    public double BarRightPercent
    {
        get
        {
            // Left 30 with width 70 leaves 0, which becomes 0.001 so the remainder is never zero
            // or negative.
            var right = 100.0 - BarLeftPercent - BarWidthPercent;
            return right <= 0 ? 0.001 : right;
        }
    }

    public bool EsTitulo
    {
        get => _row.EsTitulo;
        set
        {
            if (SetProperty(_row.EsTitulo, value, v => _row.EsTitulo = v, nameof(EsTitulo)))
            {
                // Every style property below depends on EsTitulo, so all of them are raised
                // together.
                OnPropertyChanged(nameof(FontWeight));
                OnPropertyChanged(nameof(BarColor));
                OnPropertyChanged(nameof(BarTextColor));
                OnPropertyChanged(nameof(BarBadgeColor));
                OnPropertyChanged(nameof(IndentMargin));
                OnPropertyChanged(nameof(IndentSymbol));
                OnPropertyChanged(nameof(BarBorderBrush));
                OnPropertyChanged(nameof(BarHeight));
                _onChanged?.Invoke(this);
            }
        }
    }

    public string FontWeight => EsTitulo ? "Bold" : "Normal";
    public Thickness IndentMargin => EsTitulo ? new Thickness(0) : new Thickness(16, 0, 0, 0);
    public string IndentSymbol => EsTitulo ? "📁 " : "↳ ";
    public string BarColor => EsTitulo ? "#0F172A" : "#2563EB";
    public string BarTextColor => EsTitulo ? "#38BDF8" : "#FFFFFF";
    public string BarBadgeColor => EsTitulo ? "#F59E0B" : "#93C5FD";
    public string BarBorderBrush => EsTitulo ? "#38BDF8" : "#1D4ED8";
    public double BarHeight => EsTitulo ? 24 : 20;

    /// <summary>
    /// Raises every timeline-related property without changing data. Use it when the total weeks or
    /// start date change outside this row, or after the silent setters.
    /// </summary>
    public void NotifyTimelineChanged()
    {
        OnPropertyChanged(nameof(SemanaInicio));
        OnPropertyChanged(nameof(DuracionSemanas));
        OnPropertyChanged(nameof(SemanaFin));
        OnPropertyChanged(nameof(FechaInicioFormatted));
        OnPropertyChanged(nameof(FechaFinFormatted));
        OnPropertyChanged(nameof(BarLeftPercent));
        OnPropertyChanged(nameof(BarWidthPercent));
        OnPropertyChanged(nameof(BarRightPercent));
        OnPropertyChanged(nameof(HasPredecessora));
        OnPropertyChanged(nameof(Predecesora));
    }

    /// <summary>
    /// Writes start and duration as given, with no floor at 1, no week-count check and no change
    /// callback.
    /// </summary>
    public void SetSummaryDatesSilent(int start, int duration)
    {
        _row.SemanaInicio = start;
        _row.DuracionSemanas = duration;
        NotifyTimelineChanged();
    }

    /// <summary>
    /// Floors both values and may ask for more weeks like the setters do, but never calls the
    /// change callback.
    /// </summary>
    public void SetDatesSilent(int start, int duration)
    {
        _row.SemanaInicio = Math.Max(1, start);
        _row.DuracionSemanas = Math.Max(1, duration);
        var semanaFin = _row.SemanaInicio + _row.DuracionSemanas - 1;
        if (semanaFin > _getTotalWeeks())
            _onWeeksNeeded?.Invoke(semanaFin);
        NotifyTimelineChanged();
    }

    public void ShiftStartSilent(int delta)
    {
        // Moves the start by delta, floored at week 1. Start 3 with delta -5 gives 1. Duration is
        // unchanged, so the end moves by the same amount.
        var newStart = Math.Max(1, _row.SemanaInicio + delta);
        _row.SemanaInicio = newStart;
        var semanaFin = newStart + DuracionSemanas - 1;
        if (semanaFin > _getTotalWeeks())
            _onWeeksNeeded?.Invoke(semanaFin);
        NotifyTimelineChanged();
    }
}
