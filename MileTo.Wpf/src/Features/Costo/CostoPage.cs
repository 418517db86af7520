namespace MileTo.Wpf.Features.Costo;

/// <summary>Sub-pestaña activa de la página de Análisis de Costos.</summary>
public enum CostoTabKind
{
    /// <summary>
    /// Sub-tabs of the cost analysis page, in declaration order.
    /// </summary>
    Composicion,
    Cierre,
    Familias,
    MoViaticos,
    GastosOperacionales,
}

/// <summary>Filtro por origen de las familias.</summary>
public enum FamiliaOrigenFiltro
{
    Todas,
    Creadas,
    ListaPrecios,
    Estandar,
}

/// <summary>
/// Nivel de riesgo del margen disponible en la negociación.
/// </summary>
public enum NegotiationRiskLevel
{
    /// <summary>
    /// Ordered from least to most severe.
    /// </summary>
    Healthy,
    Warning,
    Critical
}
