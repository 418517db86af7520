/*
 * Wraps a CuadroCargaSCRow for binding, writing edits straight into the wrapped row and computing
 * circuit counts, power and capacity from its Circuitos on every read. Editable setters first
 * check the optional canEdit delegate and ignore unchanged values. They then raise notifications
 * for every dependent property and call the optional onChanged callback so the owner can react.
 * Changes to the circuits themselves are not observed, so the owner must call
 * NotifyCircuitosActivosChanged afterwards to refresh the derived values.
 */
using System;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class CuadroScRowVm : ViewModelBase
{
    private readonly CuadroCargaSCRow row;
    private readonly Action? onChanged;
    private readonly Func<bool>? canEdit;
    private bool isEditing;

    public CuadroScRowVm(CuadroCargaSCRow row, Action? onChanged = null, Func<bool>? canEdit = null)
    {
        this.row = row;
        this.onChanged = onChanged;
        this.canEdit = canEdit;
    }

    /// <summary>
    /// With no canEdit delegate, editing is allowed. The delegate is re-evaluated on each setter
    /// call, so permission can change without rebuilding the view model.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;
    public bool CanEdit => AllowEdit;

    public CuadroCargaSCRow Source => row;
    public string Id => row.Id;

    public string Nombre
    {
        get => row.Nombre;
        set
        {
            if (!AllowEdit) return;
            // Blank input keeps the current name instead of clearing it, and other input is
            // trimmed, so "  Fuerza " stores "Fuerza".
            var next = string.IsNullOrWhiteSpace(value) ? row.Nombre : value.Trim();
            if (next == row.Nombre) return;
            row.Nombre = next;
            OnPropertyChanged(nameof(Nombre));
            OnPropertyChanged(nameof(NombreCorto));
            OnPropertyChanged(nameof(NombreCompletoTooltip));
            onChanged?.Invoke();
        }
    }

    public string NombreCorto
    {
        get
        {
            // A null or blank name gives "T", and names up to four characters are upper-cased. A
            // multi-word name ending in a number gives its first letter plus that number ("Tablero
            // 2" gives "T2"); otherwise it gives the initials of up to four words ("Alumbrado
            // General" gives "AG"). Failing both, it gives the first three letters ("Fuerza" gives
            // "FUE").
            var n = Nombre?.Trim();
            if (string.IsNullOrEmpty(n)) return "T";
            if (n.Length <= 4) return n.ToUpperInvariant();

            var parts = n.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                if (char.IsDigit(parts[^1][0]))
                    return (parts[0][..1] + parts[^1]).ToUpperInvariant();
                var ini = string.Concat(parts.Select(p => p[..1])).ToUpperInvariant();
                if (ini.Length <= 4) return ini;
            }

            return n.Length <= 3 ? n.ToUpperInvariant() : n[..3].ToUpperInvariant();
        }
    }

    public string NombreCompletoTooltip => $"{Nombre} · {CircuitosText}";

    public string CircuitosText => CircuitosActivos == 1 ? "1 circuito" : $"{CircuitosActivos} circuitos";

    /// <summary>
    /// Edit-mode flag for the view. It is not gated by canEdit and does not call onChanged, since
    /// it touches nothing in the row.
    /// </summary>
    public bool IsEditing
    {
        get => isEditing;
        set
        {
            isEditing = value;
            OnPropertyChanged();
        }
    }

    public string Descripcion
    {
        get => row.Descripcion;
        set
        {
            if (!AllowEdit) return;
            // Unlike Nombre, the description is stored as given, untrimmed and possibly blank.
            if (row.Descripcion == value) return;
            row.Descripcion = value;
            OnPropertyChanged();
            onChanged?.Invoke();
        }
    }

    public int CircuitosProyectados
    {
        get => row.CircuitosProyectados;
        set
        {
            if (!AllowEdit) return;
            if (row.CircuitosProyectados == value) return;
            row.CircuitosProyectados = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CapacidadPct));
            OnPropertyChanged(nameof(CapacidadBarValue));
            OnPropertyChanged(nameof(CapacidadText));
            OnPropertyChanged(nameof(CapacidadEstado));
            OnPropertyChanged(nameof(CapacidadTooltip));
            OnPropertyChanged(nameof(NombreCompletoTooltip));
            onChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only active circuits count toward capacity. TotalPotenciaW below also adds reserve circuits
    /// marked EsReservaEquipada, each estimated by CuadroCargasSecEngine.
    /// </summary>
    public int CircuitosActivos => row.Circuitos.Count(c => c.EsActivo);

    public decimal TotalPotenciaW =>
        row.Circuitos is null || row.Circuitos.Count == 0
            ? 0m
            : row.Circuitos.Where(c => c.EsActivo || c.EsReservaEquipada).Sum(CuadroCargasSecEngine.EstimateCircuitPowerW);

    public decimal TotalPotenciaKw => Math.Round(TotalPotenciaW / 1000m, 1);
    /// <summary>
    /// kW is rounded to one decimal before dividing by 0.93 and rounding again: 4700 W gives 4.7
    /// kW, and 4.7 / 0.93 = 5.053… gives 5.1 kVA. Zero power stays 0.
    /// </summary>
    public decimal TotalPotenciaKva => TotalPotenciaKw <= 0 ? 0m : Math.Round(TotalPotenciaKw / 0.93m, 1);
    public string PotenciaBadgeText => $"{TotalPotenciaKw:N1} kW / {TotalPotenciaKva:N1} kVA";

    /// <summary>
    /// Percentage of projected circuits in use, to one decimal; with no projected circuits it is 0
    /// rather than a division by zero. 10 active of 12 projected gives 83.3.
    /// </summary>
    public double CapacidadPct =>
        CircuitosProyectados <= 0
            ? 0
            : Math.Round((CircuitosActivos / (double)CircuitosProyectados) * 100d, 1);

    /// <summary>
    /// The bar is capped at 100 because CapacidadPct can exceed it when active circuits outnumber
    /// projected ones.
    /// </summary>
    public double CapacidadBarValue => Math.Clamp(CapacidadPct, 0d, 100d);

    public string CapacidadText => $"{CircuitosActivos}/{CircuitosProyectados} circ ({CapacidadPct:N0}%)";

    /// <summary>
    /// Thresholds are strict: exactly 75% stays Normal (9 of 12), 83.3% is Warning, and only above
    /// 100% is Overload. CapacidadTooltip uses the same cut points.
    /// </summary>
    public string CapacidadEstado =>
        CapacidadPct > 100 ? "Overload" : CapacidadPct > 75 ? "Warning" : "Normal";

    public string CapacidadTooltip =>
        $"{Nombre}\n" +
        $"Potencia calculada: {TotalPotenciaKw:N1} kW / {TotalPotenciaKva:N1} kVA\n" +
        $"Capacidad ocupada: {CircuitosActivos} de {CircuitosProyectados} circuitos ({CapacidadPct:N1}%)\n" +
        (CapacidadPct > 100
            ? "⚠ Sobrecapacidad: supera el 100% de la capacidad proyectada"
            : CapacidadPct > 75
                ? "⚠ Alerta SEC: reserva libre inferior al 25% (RIC N°02)"
                : "✓ Capacidad y reserva conforme normativa SEC");

    public string Categoria
    {
        // A null category reads as "Generales", and the setter stores "Generales" for blank input,
        // so reads and writes agree.
        get => row.Categoria ?? "Generales";
        set
        {
            if (!AllowEdit) return;
            var next = string.IsNullOrWhiteSpace(value) ? "Generales" : value.Trim();
            if (row.Categoria == next) return;
            row.Categoria = next;
            OnPropertyChanged();
            // IsDepto is re-announced so bindings re-read row.EsDepto after the category changes.
            OnPropertyChanged(nameof(IsDepto));
            onChanged?.Invoke();
        }
    }

    public bool IsDepto => row.EsDepto;

    /// <summary>
    /// The owner must call this after circuits in the row are added, removed or toggled. Every
    /// property listed here is computed from row.Circuitos, and nothing else raises their
    /// notifications.
    /// </summary>
    public void NotifyCircuitosActivosChanged()
    {
        OnPropertyChanged(nameof(CircuitosActivos));
        OnPropertyChanged(nameof(TotalPotenciaW));
        OnPropertyChanged(nameof(TotalPotenciaKw));
        OnPropertyChanged(nameof(TotalPotenciaKva));
        OnPropertyChanged(nameof(PotenciaBadgeText));
        OnPropertyChanged(nameof(CapacidadPct));
        OnPropertyChanged(nameof(CapacidadBarValue));
        OnPropertyChanged(nameof(CapacidadText));
        OnPropertyChanged(nameof(CapacidadEstado));
        OnPropertyChanged(nameof(CapacidadTooltip));
        OnPropertyChanged(nameof(NombreCompletoTooltip));
        OnPropertyChanged(nameof(CircuitosText));
    }
}
