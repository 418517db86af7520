namespace MileTo;

/// <summary>De dónde sale el factor de presentación de una familia o columna.</summary>
public enum OrigenFactorPresentacion
{
    /// <summary>No hay <c>MarkupFactor_</c> para la columna objetivo.</summary>
    SinConfigurar,
    /// <summary>La familia es canónica y usa su propio factor.</summary>
    Propio,
    /// <summary>La familia está asignada a otra columna canónica.</summary>
    Asignada,
    /// <summary>La familia va a la columna de su naturaleza.</summary>
    Natural
}
