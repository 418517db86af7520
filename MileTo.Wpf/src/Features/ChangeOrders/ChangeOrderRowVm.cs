/*
 * Wraps a ChangeOrderRow for the change-order list, passing its fields through and adding a
 * sequence number and formatted strings. It keeps only the row, the number and the formatter, so
 * every value is read from the row at access time.
 */
using System;

namespace MileTo.Wpf.Features.ChangeOrders;

/// <summary>
/// ViewModel-light del listado de órdenes de cambio. Envuelve
/// <see cref="ChangeOrderRow"/> y aporta el número de secuencia y valores
/// pre-formateados que el template consume sin lógica adicional.
/// </summary>
public sealed class ChangeOrderRowVm
{
    private readonly ChangeOrderRow _row;
    private readonly Func<decimal, string> _formatDelta;

    public ChangeOrderRowVm(ChangeOrderRow row, int seq, Func<decimal, string>? formatDelta = null)
    {
        _row = row;
        Seq = seq;
        // The default formatter uses positive;negative;zero sections: 1.5 gives "+1.500 UF", -0.25
        // gives "-0.250 UF" and 0 gives "0.000 UF", with the current culture's decimal separator.
        _formatDelta = formatDelta ?? (uf => $"{uf:+0.000;-0.000;0.000} UF");
    }

    public string Id => _row.Id;
    public int Seq { get; }
    public string Numero => _row.Numero;
    public string Titulo => _row.Titulo;
    public string Estado => _row.Estado;
    public string CreadoPor => _row.CreadoPor;
    public DateTime FechaCreacion => _row.FechaCreacion;
    public DateTime FechaModificacion => _row.FechaModificacion;
    public decimal DeltaVentaUf => _row.DeltaVentaUf;
    public decimal DeltaCostoUf => _row.DeltaCostoUf;
    public decimal DeltaGastosGeneralesUf => _row.DeltaGastosGeneralesUf;
    public decimal DeltaUtilidadUf => _row.DeltaUtilidadUf;
    public decimal GastosGeneralesPct => _row.GastosGeneralesPct;
    public decimal UtilidadPct => _row.UtilidadPct;
    public string? Nota => _row.Nota;

    /// <summary>
    /// A null Lineas list counts as zero. The badge reads "1 partida", or "0 partidas" and "3
    /// partidas" for other counts.
    /// </summary>
    public int LineasCount => _row.Lineas?.Count ?? 0;
    public bool HasLineas => LineasCount > 0;
    public bool HasNota => !string.IsNullOrWhiteSpace(_row.Nota);
    public string PartidasBadgeText => $"{LineasCount} {(LineasCount == 1 ? "partida" : "partidas")}";

    /// <summary>
    /// Any unrecognized state, including null or empty, displays as Borrador, while EsBorrador is
    /// true only for the exact text "Borrador".
    /// </summary>
    public string EstadoDisplay => Estado switch
    {
        "Aprobado"     => "✓ Aprobado",
        "Rechazado"    => "✗ Rechazado",
        "En revisión"  => "◷ En revisión",
        _              => "○ Borrador"
    };

    /// <summary>
    /// In a custom format the "/" becomes the current culture's date separator.
    /// </summary>
    public string FechaDisplay => FechaCreacion.ToString("dd/MM/yyyy");
    public string ModificadoDisplay => FechaModificacion.ToString("dd/MM/yyyy");

    public string DeltaDisplay => _formatDelta(DeltaVentaUf);
    public string DeltaCostoDisplay => _formatDelta(DeltaCostoUf);
    public string DeltaGastosGeneralesDisplay => _formatDelta(DeltaGastosGeneralesUf);
    public string DeltaUtilidadDisplay => _formatDelta(DeltaUtilidadUf);

    /// <summary>
    /// The kind is decided by the sign of the sale delta alone; the cost and margin deltas do not
    /// affect it.
    /// </summary>
    public string DeltaKind => DeltaVentaUf switch
    {
        > 0m => "Aumenta",
        < 0m => "Reduce",
        _    => "Neutro"
    };

    public bool EsBorrador     => Estado == "Borrador";
    public bool EsAprobado     => Estado == "Aprobado";
    public bool EsEnRevision   => Estado == "En revisión";
    public bool EsRechazado    => Estado == "Rechazado";
}
