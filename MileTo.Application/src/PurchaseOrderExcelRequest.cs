using System.Collections.Generic;

namespace MileTo;

// Orden de compra al proveedor en Excel. Comparte la misma grilla de 19
// columnas y las tres secciones finales que PurchaseListExcelRequest, pero la
// carátula es de OC al proveedor (proveedor, N° OC, fecha, obra, EPS, vía,
// observaciones) y las firmas son Preparado por / Aprobado por.
//
// MUESTRA UF: análogo al de PurchaseListExcelRequest. Cuando MuestraUf
// es true, el resumen final de la OC (TOTAL + codación de materiales en dos
// columnas) se emite SÓLO en UF, sin las columnas $ (valor total OC ICU $,
// Destajo, $/UF, Acum. UF, Acum. $). Cuando es false (codación en pesos nominales),
// usa el bloque $ original (Valor total OC ICU $ al pie de la columna de materiales).
public sealed record PurchaseOrderExcelRequest(
    string ProjectTitle, string Proveedor, string CompanyName,
    decimal ToleranciaPct, IReadOnlyList<CompraMaterialViewModel> Rows,
    bool MuestraUf = false, decimal ValorUfClp = 0m,
    string? NumeroOc = null, string? Observaciones = null);
