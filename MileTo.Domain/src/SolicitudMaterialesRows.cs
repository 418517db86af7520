/*
 * Models a material request. SolicitudPacket carries the SM code, site, requester, date, status
 * and a signature hash, plus a list of SolicitudItemRow lines. Each line also stores its own
 * request code, date, requester and status, and all dates are kept as text. A new packet starts as
 * Borrador, while a new item starts as Aprobado.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public sealed class SolicitudItemRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Tipo { get; set; } = "Material";
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "UN";
    public decimal Cantidad { get; set; } = 1m;
    public string Link { get; set; } = "";
    public string Observaciones { get; set; } = "";
    public string SolicitudCodigo { get; set; } = "SM 1";
    public string Fecha { get; set; } = "";
    public string SolicitadoPor { get; set; } = "";
    public string Estado { get; set; } = "Aprobado";
}

public sealed class SolicitudPacket
{
    public string Correlativo { get; set; } = "SM 1";
    public string Obra { get; set; } = "";
    public string SolicitadoPor { get; set; } = "";
    public string Fecha { get; set; } = "";
    public List<SolicitudItemRow> Items { get; set; } = new();
    public string Estado { get; set; } = "Borrador";
    public string SignatureHash { get; set; } = "";
}
