using System.Collections.ObjectModel;
using System.Collections.Specialized;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

/// <summary>
/// One row of a takeoff sheet item. <see cref="Valores"/> holds the text typed in each data column
/// (a number or a formula such as "=A1*2"); <see cref="ValoresDisplay"/> holds what the cell shows
/// once evaluated. The label row holds the sector names of the columns instead of values.
/// </summary>
public sealed class HojaCubicacionFilaVm : ViewModelBase
{
    private string descripcion = "";
    private bool isPicked;
    private string? pickedTargetKey;
    private decimal suma;
    private string sumaDisplay = "";

    public HojaCubicacionFilaVm(int columns, bool isLabelRow = false)
    {
        IsLabelRow = isLabelRow;
        for (var i = 0; i < columns; i++)
        {
            Valores.Add("");
            ValoresDisplay.Add("");
        }
        Valores.CollectionChanged += OnValoresChanged;
    }

    /// <summary>The item the row belongs to; it evaluates the row when a value changes.</summary>
    public HojaCubicacionItemVm? Owner { get; internal set; }

    public bool IsLabelRow { get; }

    public string Descripcion
    {
        get => descripcion;
        set
        {
            if (SetProperty(ref descripcion, value ?? ""))
                OnPropertyChanged(nameof(DescripcionDisplay));
        }
    }

    /// <summary>The label row with no description shows what it is for.</summary>
    public string DescripcionDisplay => IsLabelRow && string.IsNullOrWhiteSpace(descripcion)
        ? "Sectores"
        : descripcion;

    public ObservableCollection<string> Valores { get; } = new();

    public ObservableCollection<string> ValoresDisplay { get; } = new();

    public decimal Suma
    {
        get => suma;
        private set => SetProperty(ref suma, value);
    }

    /// <summary>Sum of the row's numeric cells; empty when the row has none.</summary>
    public string SumaDisplay
    {
        get => sumaDisplay;
        private set => SetProperty(ref sumaDisplay, value);
    }

    public bool IsPicked
    {
        get => isPicked;
        set => SetProperty(ref isPicked, value);
    }

    public string? PickedTargetKey
    {
        get => pickedTargetKey;
        set => SetProperty(ref pickedTargetKey, value);
    }

    internal void AddColumn()
    {
        Valores.CollectionChanged -= OnValoresChanged;
        Valores.Add("");
        ValoresDisplay.Add("");
        Valores.CollectionChanged += OnValoresChanged;
    }

    internal void ApplyResult(IReadOnlyList<HojaCubicacionCellResult> cells, decimal rowSum, string rowSumDisplay)
    {
        for (var i = 0; i < cells.Count && i < ValoresDisplay.Count; i++)
        {
            if (!string.Equals(ValoresDisplay[i], cells[i].DisplayText, StringComparison.Ordinal))
                ValoresDisplay[i] = cells[i].DisplayText;
        }
        Suma = rowSum;
        SumaDisplay = rowSumDisplay;
    }

    private void OnValoresChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Owner?.RefreshAllDisplays();
}
