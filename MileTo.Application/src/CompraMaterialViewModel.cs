using System;
using System.ComponentModel;

namespace MileTo;

/// <summary>
/// Una línea consolidada de la lista de compra: la cantidad neta cubicada de un material (o grupo
/// equivalente) y la cantidad a comprar con su tolerancia. La tolerancia se puede editar por fila;
/// al cambiarla se recalculan la cantidad y los totales de compra y se avisa con ToleranceChanged.
/// </summary>
public sealed class CompraMaterialViewModel : INotifyPropertyChanged
{
    private decimal toleranciaPct;
    private decimal cantidadCompra;
    private decimal totalCompraUf;
    private decimal totalCompraClp;

    public CompraMaterialViewModel(
        string codigo,
        string descripcion,
        string unidad,
        string categoria,
        string proveedor,
        decimal cantidadNeta,
        decimal toleranciaPct,
        decimal cantidadCompra,
        decimal matUfUnitario,
        decimal totalNetoUf,
        decimal totalCompraUf,
        int lineas,
        decimal matClpUnitario,
        decimal totalNetoClp,
        decimal totalCompraClp)
    {
        Codigo = codigo ?? "";
        Descripcion = descripcion ?? "";
        Unidad = unidad ?? "";
        Categoria = categoria ?? "";
        Proveedor = proveedor ?? "";
        CantidadNeta = cantidadNeta;
        this.toleranciaPct = toleranciaPct;
        this.cantidadCompra = cantidadCompra;
        MatUfUnitario = matUfUnitario;
        TotalNetoUf = totalNetoUf;
        this.totalCompraUf = totalCompraUf;
        Lineas = lineas;
        MatClpUnitario = matClpUnitario;
        TotalNetoClp = totalNetoClp;
        this.totalCompraClp = totalCompraClp;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Se dispara cuando el usuario cambia la tolerancia de esta fila.</summary>
    public event EventHandler? ToleranceChanged;

    public string Codigo { get; }
    public string Descripcion { get; }
    public string Unidad { get; }
    public string Categoria { get; }
    public string Proveedor { get; }

    /// <summary>Cantidad cubicada, sin tolerancia.</summary>
    public decimal CantidadNeta { get; }

    /// <summary>Número de líneas de cubicación consolidadas en esta fila.</summary>
    public int Lineas { get; }

    public decimal MatUfUnitario { get; }
    public decimal MatClpUnitario { get; }
    public decimal TotalNetoUf { get; }
    public decimal TotalNetoClp { get; }

    /// <summary>
    /// Tolerancia de compra en porcentaje, acotada a 0–100 como en PurchaseListService.
    /// </summary>
    public decimal ToleranciaPct
    {
        get => toleranciaPct;
        set
        {
            var clamped = Math.Clamp(value, 0m, 100m);
            if (toleranciaPct == clamped)
                return;

            toleranciaPct = clamped;
            // Same rule as the service: quantity grossed up by the tolerance, totals at the
            // quantity-weighted unit prices.
            cantidadCompra = CantidadNeta * (1 + clamped / 100m);
            totalCompraUf = cantidadCompra * MatUfUnitario;
            totalCompraClp = cantidadCompra * MatClpUnitario;
            OnPropertyChanged(nameof(ToleranciaPct));
            OnPropertyChanged(nameof(CantidadCompra));
            OnPropertyChanged(nameof(TotalCompraUf));
            OnPropertyChanged(nameof(TotalCompraClp));
            ToleranceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Cantidad a comprar: la neta más la tolerancia.</summary>
    public decimal CantidadCompra => cantidadCompra;
    public decimal TotalCompraUf => totalCompraUf;
    public decimal TotalCompraClp => totalCompraClp;

    /// <summary>Clave de agrupación por proveedor; las filas sin proveedor van juntas.</summary>
    public string GrupoProveedor => string.IsNullOrWhiteSpace(Proveedor) ? "Sin proveedor" : Proveedor.Trim();

    /// <summary>Clave de agrupación por familia, con el mismo rótulo que el filtro de categorías.</summary>
    public string GrupoFamilia => string.IsNullOrWhiteSpace(Categoria) ? "Sin categoría" : Categoria.Trim();

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
