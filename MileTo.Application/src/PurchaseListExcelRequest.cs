using System.Collections.Generic;

namespace MileTo;

// "Lista de Compra · Detalle" es el entregable PRINCIPAL
// de la app; su diseño (tabla con borde, header azul, datos en UF)
// converge al de la OC.
//
// MUESTRA UF: cuando MuestraUf es true (la global del toolbar que
// comparte con el Dashboard/Resumen financiero: ICU QubiCost vs comparado), el
// entregable muestra SÓLO el header (N° columnas + Qty Im.) y el extendido
// (merge H:S) en UF, SIN importe en $ ni columnas U–Z ($/U, Total $, $/U im.,
// $/U act.) — todas comparan contra el $ del extendido y son ruido sin esa
// columna. Con MuestraUf=false conserva el detalle completo en $.
public sealed record PurchaseListExcelRequest(
    string ProjectTitle, decimal ToleranciaPct, IReadOnlyList<CompraMaterialViewModel> Rows,
    bool MuestraUf = true, decimal ValorUfClp = 0m);
