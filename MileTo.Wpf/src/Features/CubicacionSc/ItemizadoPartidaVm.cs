/*
 * View model for one budget line or section row. Edits to code, description, unit or quantity
 * raise change notification and then pass the row to the OnChanged callback, so the owner can
 * react. Material and labour totals drive the Cubicado/Pendiente badge text and colours, while
 * section rows always show the chapter badge. Display strings are computed on each read from the
 * stored values.
 */
using System;
using System.Globalization;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public sealed class ItemizadoPartidaVm : ViewModelBase
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Init-only, so the badge properties never need to be re-notified for it.
    /// </summary>
    public bool EsSeccion { get; init; }
    private bool isCurrentPartida;
    /// <summary>
    /// A notifying flag that, unlike the edited fields, does not invoke OnChanged.
    /// </summary>
    public bool IsCurrentPartida
    {
        get => isCurrentPartida;
        set => SetProperty(ref isCurrentPartida, value);
    }

    private string itemCode = "";
    public string ItemCode
    {
        get => itemCode;
        // OnChanged fires only when SetProperty reports a real change, so assigning the same value
        // does not notify the owner.
        set { if (SetProperty(ref itemCode, value)) OnChanged?.Invoke(this); }
    }

    private string descripcion = "";
    public string Descripcion
    {
        get => descripcion;
        set { if (SetProperty(ref descripcion, value)) OnChanged?.Invoke(this); }
    }

    private string unidad = "";
    public string Unidad
    {
        get => unidad;
        set { if (SetProperty(ref unidad, value)) OnChanged?.Invoke(this); }
    }

    private decimal cantidad;
    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            // Both formatted views are refreshed too, keeping the grid text and the edit box in
            // step with the stored value.
            if (SetProperty(ref cantidad, value))
            {
                OnPropertyChanged(nameof(CantidadDisplay));
                OnPropertyChanged(nameof(CantidadEditString));
                OnChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Shown with invariant culture and at most two decimals, so 5 shows as "5" and 2.5 as "2.5".
    /// </summary>
    public string CantidadEditString
    {
        get => Cantidad.ToString("0.##", CultureInfo.InvariantCulture);
        set
        {
            // Blank input resets the quantity to zero; input that fails both parses leaves the
            // current quantity unchanged.
            if (string.IsNullOrWhiteSpace(value)) { Cantidad = 0; return; }
            // Invariant culture is tried first, so a dot decimal always works. The current culture
            // is the fallback, so under a comma-decimal culture "1,5" still becomes 1.5.
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ||
                decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
                Cantidad = d;
        }
    }

    private decimal materialTotal;
    public decimal MaterialTotal
    {
        get => materialTotal;
        set
        {
            // A change to either total can flip TieneCubicacion, so every badge property is
            // re-notified along with the display string.
            if (SetProperty(ref materialTotal, value))
            {
                OnPropertyChanged(nameof(MaterialDisplay));
                OnPropertyChanged(nameof(TieneCubicacion));
                OnPropertyChanged(nameof(EstadoBadgeText));
                OnPropertyChanged(nameof(EstadoBadgeBackground));
                OnPropertyChanged(nameof(EstadoBadgeBorder));
                OnPropertyChanged(nameof(EstadoBadgeForeground));
                OnPropertyChanged(nameof(EstadoBadgeDot));
            }
        }
    }

    private decimal manoObraTotal;
    public decimal ManoObraTotal
    {
        get => manoObraTotal;
        set
        {
            if (SetProperty(ref manoObraTotal, value))
            {
                OnPropertyChanged(nameof(ManoObraDisplay));
                OnPropertyChanged(nameof(TieneCubicacion));
                OnPropertyChanged(nameof(EstadoBadgeText));
                OnPropertyChanged(nameof(EstadoBadgeBackground));
                OnPropertyChanged(nameof(EstadoBadgeBorder));
                OnPropertyChanged(nameof(EstadoBadgeForeground));
                OnPropertyChanged(nameof(EstadoBadgeDot));
            }
        }
    }

    private decimal costoDirecto;
    public decimal CostoDirecto
    {
        get => costoDirecto;
        // Direct cost does not affect the badge, so only its display string is refreshed.
        set { if (SetProperty(ref costoDirecto, value)) OnPropertyChanged(nameof(CostoDirectoDisplay)); }
    }

    public string CantidadDisplay => Cantidad.ToString("#,##0.##");
    /// <summary>
    /// Zero or negative amounts show blank. N0 rounds to whole units, so 1234.6 shows as "$ 1,235"
    /// under an English culture.
    /// </summary>
    public string MaterialDisplay => MaterialTotal > 0 ? $"$ {MaterialTotal:N0}" : "";
    public string ManoObraDisplay => ManoObraTotal > 0 ? $"$ {ManoObraTotal:N0}" : "";
    public string CostoDirectoDisplay => CostoDirecto > 0 ? $"$ {CostoDirecto:N0}" : "";

    /// <summary>
    /// A row counts as quantified once either total is positive.
    /// </summary>
    public bool TieneCubicacion => MaterialTotal > 0 || ManoObraTotal > 0;

    /// <summary>
    /// Section rows keep the chapter badge whatever their totals.
    /// </summary>
    public string EstadoBadgeText
        => EsSeccion ? "CAPÍTULO" : (TieneCubicacion ? "Cubicado" : "Pendiente");

    /// <summary>
    /// Colours are hex strings for the view to convert, and each badge colour follows the same
    /// three-way choice as the text.
    /// </summary>
    public string EstadoBadgeBackground
        => EsSeccion ? "#F1F5F9" : (TieneCubicacion ? "#ECFDF5" : "#FFFBEB");

    public string EstadoBadgeBorder
        => EsSeccion ? "#E2E8F0" : (TieneCubicacion ? "#A7F3D0" : "#FDE68A");

    public string EstadoBadgeForeground
        => EsSeccion ? "#64748B" : (TieneCubicacion ? "#047857" : "#B45309");

    public string EstadoBadgeDot
        => EsSeccion ? "#94A3B8" : (TieneCubicacion ? "#10B981" : "#F59E0B");

    
    /// <summary>
    /// Invoked after changes to code, description, unit or quantity only; changes to totals, cost
    /// or IsCurrentPartida do not call it.
    /// </summary>
    public Action<ItemizadoPartidaVm>? OnChanged { get; set; }
}
