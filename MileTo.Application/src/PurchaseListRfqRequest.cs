using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Entrada del PDF de solicitud de cotización (RFQ). A diferencia del
/// Excel de Compra, el RFQ sólo va para que el contratista cotice materiales, así
/// que excluye las columnas de presupuesto (P.U./Total/Val. Im./Var.) y muestra un
/// espacio en blanco por ítem para el precio unitario marcado a mano.
/// </summary>
/// <param name="ProjectTitle">Nombre del proyecto que aparece en el encabezado.</param>
/// <param name="CompanyName">Empresa del EPS / razón social cabecera.</param>
/// <param name="ToleranciaPct">% de tolerancia de compra por defecto (0–100).</param>
/// <param name="Rows">Datos ya procesados de compra, en el orden en que aparecerán.</param>
public sealed record PurchaseListRfqRequest(
    string ProjectTitle, string CompanyName,
    decimal ToleranciaPct, IReadOnlyList<CompraMaterialViewModel> Rows);
