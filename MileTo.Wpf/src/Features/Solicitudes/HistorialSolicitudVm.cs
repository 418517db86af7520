/*
 * Holds one past request for display, with a summary string and a case-insensitive approval check
 * derived from its stored fields.
 */
using System;
using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Solicitudes;

public sealed class HistorialSolicitudVm : ViewModelBase
{
    public string Codigo { get; set; } = "";
    public string Fecha { get; set; } = "";
    public string SolicitadoPor { get; set; } = "";
    public string Estado { get; set; } = "Aprobado";
    public int ItemsCount { get; set; }
    public decimal TotalUnidades { get; set; }
    public ObservableCollection<SolicitudItemRowVm> Items { get; } = [];

    /// <summary>
    /// ItemsCount and TotalUnidades are stored values, not counted from Items. With 3 and 1250,
    /// this reads "3 ítems (1,250 u.)" under an en-US culture.
    /// </summary>
    public string ItemsSummaryText => $"{ItemsCount} ítems ({TotalUnidades:N0} u.)";
    public bool EsAprobado => string.Equals(Estado, "Aprobado", StringComparison.OrdinalIgnoreCase);
}
