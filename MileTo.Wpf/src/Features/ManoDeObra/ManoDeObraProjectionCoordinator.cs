/*
 * Maintains the monthly labor projection: a list of named work items, each holding one
 * non-negative headcount per project month, loaded from and saved to the session data. Each
 * month's total across items is split over the direct positions in proportion to their peak
 * headcount. The shares are written as per-cell overrides keyed "{cargoId}_{month}" on the view
 * model, which is then asked to recalculate and persist. Quantity edits are buffered:
 * SetProjectionQuantity records the changed months, and FlushProjectionEdits later saves and
 * pushes only those months. Mutating calls do nothing when the view model is not editable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.ManoDeObra;

/// <summary>
/// Coordinador de la proyección mensual de mano de obra (partidas × meses).
/// </summary>
internal sealed class ManoDeObraProjectionCoordinator
{
    /// <summary>
    /// These are seeded when a project has no projection or only the placeholder item, and their
    /// order is the display order.
    /// </summary>
    private static readonly string[] DefaultProjectionPartidas = new[]
    {
        "Loseros", "Destapadores", "Enlauchadores", "Tablereros",
        "Cableado", "Cabl C. Escala", "Artefactos", "Fierros", "Revisión Final"
    };

    private readonly ManoDeObraViewModel _vm;
    /// <summary>
    /// Set by quantity edits and cleared by FlushProjectionEdits, which then saves the items.
    /// </summary>
    private bool _projectionPersistPending;
    private readonly List<MoProjectionTaskVm> _projectionTasks = new();
    /// <summary>
    /// Month indexes edited since the last flush. It is a set, so repeated edits to one month push
    /// that month only once.
    /// </summary>
    private readonly HashSet<int> _pendingProjectionMonths = new();

    public ManoDeObraProjectionCoordinator(ManoDeObraViewModel vm)
    {
        _vm = vm;
    }

    /// <summary>True while a projection is being pushed into direct cargos.</summary>
    public bool IsApplyingProjection { get; private set; }

    /// <summary>
    /// Each read first resizes every item to the current month count, which may save and raise
    /// notifications. The array returned is a new array but holds the same item objects.
    /// </summary>
    public MoProjectionTaskVm[] ProjectionTasks
    {
        get
        {
            FitProjectionMonths();
            return _projectionTasks.ToArray();
        }
    }

    public void LoadProjectionTasks()
    {
        _projectionTasks.Clear();
        var saved = _vm.Session.Data.MoProjectionTasks;
        if (saved is not null)
        {
            foreach (var t in saved)
            {
                // Saved quantities are normalized to exactly TotalMeses entries: extra months are
                // cut, missing ones are padded with zeros, and negatives are clamped to 0. With 4
                // months, [3,-1] becomes [3,0,0,0].
                var quantities = t.CantidadesMensuales
                    .Take(_vm.TotalMeses)
                    .Concat(Enumerable.Repeat(0, _vm.TotalMeses))
                    .Take(_vm.TotalMeses)
                    .Select(v => Math.Max(0, v))
                    .ToArray();
                // Blank ids get a fresh GUID and blank names become "Nueva tarea", so every loaded
                // item can be found by id.
                _projectionTasks.Add(new MoProjectionTaskVm
                {
                    Id = string.IsNullOrWhiteSpace(t.Id) ? Guid.NewGuid().ToString("N") : t.Id,
                    Nombre = string.IsNullOrWhiteSpace(t.Nombre) ? "Nueva tarea" : t.Nombre.Trim(),
                    Cantidades = quantities,
                });
            }
        }

        // Un proyecto se considera sin datos de proyección si no hay partidas, o si lo que hay es
        // el placeholder genérico (una sola partida "Losero" o "Nueva tarea" en cero). En ese caso
        // sembramos las 9 partidas base; en cualquier otro caso se conservan las partidas guardadas.
        if (_projectionTasks.Count == 0 || IsPlaceholderProjection(_projectionTasks))
        {
            _projectionTasks.Clear();
            foreach (var partida in DefaultProjectionPartidas)
            {
                AddProjectionTaskCore(partida);
            }
            // The seeded list is saved right away so the session holds it.
            PersistProjectionTasks();
        }

        _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.ProjectionTasks));
    }

    /// <summary>
    /// A placeholder is exactly one item named "Losero" or "Nueva tarea", compared
    /// case-insensitively, whose quantities are all zero. Any other content counts as real data.
    /// </summary>
    private static bool IsPlaceholderProjection(List<MoProjectionTaskVm> tasks)
    {
        if (tasks.Count != 1)
        {
            return false;
        }
        var only = tasks[0];
        var nombre = only.Nombre.Trim();
        var isPlaceholderName = nombre.Equals("Losero", StringComparison.OrdinalIgnoreCase)
                                || nombre.Equals("Nueva tarea", StringComparison.OrdinalIgnoreCase);
        return isPlaceholderName && only.Cantidades.All(v => v == 0);
    }

    /// <summary>
    /// Each item's array is resized to TotalMeses, keeping leading values and cutting or
    /// zero-filling the tail. With zero or negative months nothing happens. Notification and saving
    /// happen only when some array was resized.
    /// </summary>
    public void FitProjectionMonths()
    {
        var total = _vm.TotalMeses;
        if (total <= 0) return;

        bool changed = false;
        foreach (var task in _projectionTasks)
        {
            if (task.Cantidades.Length != total)
            {
                var newArr = new int[total];
                Array.Copy(task.Cantidades, newArr, Math.Min(task.Cantidades.Length, total));
                task.Cantidades = newArr;
                changed = true;
            }
        }

        if (changed)
        {
            _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.ProjectionTasks));
            PersistProjectionTasks();
        }
    }

    /// <summary>
    /// The default name uses the count plus one, so with 9 items the new one is "Partida 10". After
    /// a removal, that name can repeat an existing one.
    /// </summary>
    public void AddProjectionTask(string? name = null)
    {
        if (!_vm.CanEdit) return;
        var nueva = string.IsNullOrWhiteSpace(name)
            ? $"Partida {_projectionTasks.Count + 1}"
            : name.Trim();
        AddProjectionTaskCore(nueva);
        PersistProjectionTasks();
    }

    public void RemoveProjectionTask(string? id)
    {
        if (!_vm.CanEdit || string.IsNullOrWhiteSpace(id)) return;
        // Pending edits are pushed first, so the snapshot taken next already includes them. That
        // way only months changed by the removal itself are redistributed.
        FlushProjectionEdits();
        var before = MonthlyProjectionTotals();
        // Every item with that id is removed. When nothing matches, nothing is saved or pushed.
        var removed = _projectionTasks.RemoveAll(t => t.Id == id);
        if (removed == 0) return;
        _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.ProjectionTasks));
        PersistProjectionTasks();
        PushChangedProjectionMonths(before);
    }

    public void RenameProjectionTask(string? id, string? name)
    {
        if (!_vm.CanEdit) return;
        var task = _projectionTasks.FirstOrDefault(t => t.Id == id);
        if (task is null) return;
        // A blank name becomes "Partida". An unchanged name skips notifying and saving.
        var cleaned = string.IsNullOrWhiteSpace(name) ? "Partida" : name.Trim();
        if (task.Nombre == cleaned) return;
        task.Nombre = cleaned;
        _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.ProjectionTasks));
        PersistProjectionTasks();
    }

    /// <summary>
    /// This neither saves, notifies nor pushes. It only records the month for the next
    /// FlushProjectionEdits, and it returns true only when the stored value actually changed.
    /// </summary>
    public bool SetProjectionQuantity(string? id, int monthIndex, int value)
    {
        if (!_vm.CanEdit) return false;
        var task = _projectionTasks.FirstOrDefault(t => t.Id == id);
        if (task is null || monthIndex < 0) return false;
        var total = _vm.TotalMeses;
        // An index past the array grows it to at least TotalMeses. A month beyond the project
        // length is kept until FitProjectionMonths trims it.
        if (monthIndex >= task.Cantidades.Length)
        {
            var newArr = new int[Math.Max(monthIndex + 1, total)];
            Array.Copy(task.Cantidades, newArr, task.Cantidades.Length);
            task.Cantidades = newArr;
        }
        // Negative inputs are stored as 0.
        value = Math.Max(0, value);
        if (task.Cantidades[monthIndex] == value) return false;
        task.Cantidades[monthIndex] = value;
        _pendingProjectionMonths.Add(monthIndex);
        _projectionPersistPending = true;
        return true;
    }

    public void FlushProjectionEdits()
    {
        // The pending state is copied and cleared first, then the items are saved if needed and
        // the recorded months are pushed.
        if (!_projectionPersistPending && _pendingProjectionMonths.Count == 0) return;
        var months = _pendingProjectionMonths.Count == 0 ? Array.Empty<int>() : new int[_pendingProjectionMonths.Count];
        if (months.Length > 0) _pendingProjectionMonths.CopyTo(months);
        _pendingProjectionMonths.Clear();
        var persist = _projectionPersistPending;
        _projectionPersistPending = false;
        if (persist) PersistProjectionTasks();
        if (months.Length > 0) PushProjectionMonths(months);
    }

    /// <summary>
    /// Returns one entry per project month, and RemoveProjectionTask uses it as the snapshot for
    /// PushChangedProjectionMonths.
    /// </summary>
    public int[] MonthlyProjectionTotals()
    {
        var total = _vm.TotalMeses;
        var totals = new int[total];
        for (var m = 0; m < total; m++)
        {
            totals[m] = ProjectionMonthTotal(m);
        }
        return totals;
    }

    /// <summary>
    /// Rewrites overrides for every month and reports whether any changed. Unlike
    /// PushProjectionMonths, it does not recalculate or persist.
    /// </summary>
    public bool ApplySavedProjectionToDirecta()
    {
        var total = _vm.TotalMeses;
        if (total <= 0) return false;
        var updated = Enumerable.Range(0, total).ToList();
        return WriteProjectionMonths(updated);
    }

    /// <summary>
    /// Pushes only the months whose total differs from the snapshot. Months past the snapshot
    /// length are not compared.
    /// </summary>
    public void PushChangedProjectionMonths(int[] before)
    {
        var total = _vm.TotalMeses;
        var changed = new List<int>();
        for (var m = 0; m < total && m < before.Length; m++)
        {
            if (ProjectionMonthTotal(m) != before[m])
            {
                changed.Add(m);
            }
        }
        PushProjectionMonths(changed);
    }

    public void PushProjectionMonths(IReadOnlyList<int> months)
    {
        // Recalculation and persistence run only when some override changed. IsApplyingProjection
        // stays true during them and is reset in finally even if they throw, so code observing the
        // view model meanwhile can check the flag.
        if (months.Count == 0 || !WriteProjectionMonths(months)) return;
        IsApplyingProjection = true;
        try
        {
            _vm.TriggerRecalcular();
            _vm.TriggerPersistToSession();
        }
        finally
        {
            IsApplyingProjection = false;
        }
    }

    /// <summary>
    /// For each month in range, the month's total is split over the direct cargos and each share is
    /// written as an override, only where the stored value differs. Out-of-range months are
    /// skipped, and with no direct cargos it returns false.
    /// </summary>
    public bool WriteProjectionMonths(IReadOnlyList<int> months)
    {
        var directas = _vm.CargosDef.Where(c => c.EsDirecta).ToArray();
        if (directas.Length == 0) return false;
        var total = _vm.TotalMeses;
        // A negative peak headcount weighs as 0.
        var weights = directas.Select(c => Math.Max(0, c.DotPico)).ToArray();

        bool anyChanged = false;
        foreach (var month in months)
        {
            if (month < 0 || month >= total) continue;
            var monthTotal = ProjectionMonthTotal(month);
            var split = SplitByWeight(monthTotal, weights);
            for (var i = 0; i < directas.Length; i++)
            {
                var key = $"{directas[i].Id}_{month}";
                var hasPrevious = _vm.CellOverrides.TryGetValue(key, out var previous);
                if (!hasPrevious || previous != split[i])
                {
                    _vm.CellOverrides[key] = split[i];
                    anyChanged = true;
                }
            }
        }
        return anyChanged;
    }

    /// <summary>
    /// Largest-remainder split. Each proportional share is floored, then the leftover units go one
    /// each to the shares with the largest fractional parts, so the result always sums to total.
    /// With total 10 and weights [3,3,1], the exact shares are 4.29, 4.29 and 1.43, the floors are
    /// 4, 4 and 1, and the spare unit goes to the largest fraction (.43), giving [4,4,2].
    /// </summary>
    private static int[] SplitByWeight(int total, int[] weights)
    {
        var count = weights.Length;
        var result = new int[count];
        if (count == 0 || total <= 0)
        {
            return result;
        }

        var weightSum = weights.Sum();
        // All-zero weights give an even split with the remainder going to the first items, so 7
        // over 3 gives [3,2,2].
        if (weightSum <= 0)
        {
            var even = total / count;
            var remainder = total % count;
            for (var i = 0; i < count; i++)
            {
                result[i] = even + (i < remainder ? 1 : 0);
            }
            return result;
        }

        var exact = new double[count];
        var distributed = 0;
        for (var i = 0; i < count; i++)
        {
            exact[i] = total * (weights[i] / (double)weightSum);
            result[i] = (int)Math.Floor(exact[i]);
            distributed += result[i];
        }

        var leftover = total - distributed;
        // OrderByDescending is stable, so equal fractional parts keep index order when leftover
        // units are handed out.
        var order = Enumerable.Range(0, count)
            .OrderByDescending(i => exact[i] - result[i])
            .ToArray();
        for (var k = 0; k < leftover; k++)
        {
            result[order[k]]++;
        }

        return result;
    }

    /// <summary>
    /// A month outside an item's array counts as 0 for that item.
    /// </summary>
    public int ProjectionMonthTotal(int monthIndex) =>
        _projectionTasks.Sum(t => monthIndex >= 0 && monthIndex < t.Cantidades.Length ? t.Cantidades[monthIndex] : 0);

    public double ProjectionMonthlyAverage()
    {
        var total = _vm.TotalMeses;
        if (total <= 0) return 0;
        double sum = 0;
        for (var m = 0; m < total; m++)
        {
            sum += ProjectionMonthTotal(m);
        }
        return sum / total;
    }

    /// <summary>
    /// Rounds half away from zero, so 4.5 becomes 5. A non-positive average gives 0.
    /// </summary>
    public int ProjectionMonthlyAverageRounded()
    {
        var avg = ProjectionMonthlyAverage();
        return avg > 0 ? (int)Math.Round(avg, MidpointRounding.AwayFromZero) : 0;
    }

    public bool ProjectionMonthIsPeak(int monthIndex)
    {
        // A month outside the project range is never a peak month.
        return monthIndex >= 0 && monthIndex < _vm.Meses.Length && _vm.Meses[monthIndex].EsPeak;
    }

    /// <summary>
    /// Adds an item with zero quantities sized to TotalMeses and notifies, but does not save, so
    /// callers save it themselves.
    /// </summary>
    public void AddProjectionTaskCore(string name)
    {
        _projectionTasks.Add(new MoProjectionTaskVm
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = name,
            Cantidades = new int[_vm.TotalMeses],
        });
        _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.ProjectionTasks));
    }

    public void PersistProjectionTasks()
    {
        // With no open project or a read-only session nothing is written, and edits live only in
        // memory.
        if (!_vm.Workspace.HasOpenProject || _vm.Session.IsReadOnly) return;
        _vm.Session.Data.MoProjectionTasks = _projectionTasks.Select(t => new MoProjectionTaskRow
        {
            Id = t.Id,
            Nombre = t.Nombre,
            CantidadesMensuales = t.Cantidades,
        }).ToList();
        _vm.Session.MarkDirty("mo_projection_tasks");
    }

    public void ExecuteTakeProjection()
    {
        if (!_vm.CanEdit) return;
        FlushProjectionEdits();
        // If every quantity is zero, it warns and changes nothing.
        if (!_projectionTasks.Any(t => t.Cantidades.Any(c => c > 0)))
        {
            ShellNotificationService.Instance.ShowWarning(
                "Proyección MO",
                "La proyección no tiene trabajadores asignados: carga los meses en el botón Proyección MO.");
            return;
        }

        // Every month's split is written, then the view model recalculates and persists whether or
        // not any override changed.
        ApplySavedProjectionToDirecta();
        _vm.TriggerRecalcular();
        _vm.TriggerPersistToSession();
        ShellNotificationService.Instance.ShowSuccess(
            "Proyección MO",
            "Dotación directa actualizada con los totales de la proyección.");
    }

    public void ExecuteApplyAverageProjection()
    {
        if (!_vm.CanEdit) return;
        FlushProjectionEdits();
        if (!_projectionTasks.Any(t => t.Cantidades.Any(c => c > 0)))
        {
            ShellNotificationService.Instance.ShowWarning(
                "Proyección MO",
                "La proyección no tiene trabajadores asignados: carga los meses en el botón Proyección MO.");
            return;
        }
        // Instead of month-by-month totals, the same rounded monthly average is spread over every
        // month.
        var average = ProjectionMonthlyAverageRounded();
        if (average <= 0) return;

        var directas = _vm.CargosDef.Where(c => c.EsDirecta).ToArray();
        if (directas.Length == 0) return;

        var weights = directas.Select(c => Math.Max(0, c.DotPico)).ToArray();
        // With all peak weights zero, equal weights of 1 are used. Equal fractional parts then
        // leave the month's parity offset to decide who gets the remainder units.
        if (weights.All(w => w <= 0)) weights = directas.Select(_ => 1).ToArray();

        var total = _vm.TotalMeses;
        for (var m = 0; m < total; m++)
        {
            // The month index rotates which cargo receives leftover units. An average of 5 over
            // two equal cargos gives [3,2] in even months and [2,3] in odd months.
            var split = SplitByWeightWithParity(average, weights, m);
            for (var i = 0; i < directas.Length; i++)
            {
                var key = $"{directas[i].Id}_{m}";
                // Every month's override is overwritten, even when the value is unchanged.
                _vm.CellOverrides[key] = split[i];
            }
        }

        // The peak headcount becomes the rounded average.
        _vm.InternalPeakHeadcount = average;
        _vm.TriggerPropertyChanged(nameof(ManoDeObraViewModel.PeakHeadcount));

        _vm.TriggerRecalcular();
        _vm.TriggerPersistToSession();
        ShellNotificationService.Instance.ShowSuccess(
            "Proyección MO",
            $"Promedio de proyección ({average} pers./mes) aplicado a la dotación directa.");
    }

    /// <summary>
    /// Works like SplitByWeight, but both the even fallback and ties in fractional part are rotated
    /// by parityOffset. In the even case, 7 over 3 with offset 1 gives [2,3,2] instead of [3,2,2].
    /// </summary>
    private static int[] SplitByWeightWithParity(int total, int[] weights, int parityOffset)
    {
        var count = weights.Length;
        var result = new int[count];
        if (count == 0 || total <= 0)
        {
            return result;
        }

        var weightSum = weights.Sum();
        if (weightSum <= 0)
        {
            var even = total / count;
            var remainder = total % count;
            for (var i = 0; i < count; i++)
            {
                var rotatedIndex = (i + parityOffset) % count;
                result[rotatedIndex] = even + (i < remainder ? 1 : 0);
            }
            return result;
        }

        var exact = new double[count];
        var distributed = 0;
        for (var i = 0; i < count; i++)
        {
            exact[i] = total * (weights[i] / (double)weightSum);
            result[i] = (int)Math.Floor(exact[i]);
            distributed += result[i];
        }

        var leftover = total - distributed;
        var order = Enumerable.Range(0, count)
            .OrderByDescending(i => exact[i] - result[i])
            .ThenBy(i => (i + parityOffset) % count)
            .ToArray();
        for (var k = 0; k < leftover; k++)
        {
            result[order[k]]++;
        }

        return result;
    }
}
