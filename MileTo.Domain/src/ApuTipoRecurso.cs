namespace MileTo;

/// <summary>Tipo de recurso de un APU o de un conjunto eléctrico.</summary>
public enum ApuTipoRecurso
{
    Material,
    ManoObra,
    Equipo,
    /// <summary>Herramientas y equipo menor.</summary>
    EquipoMenor,
    Subcontrato,
    /// <summary>Horas hombre valorizadas con el valor HH del recurso.</summary>
    HH,
    Transporte,
    Gasto
}

/// <summary>
/// Cómo se deriva la cantidad de un recurso paramétrico: multiplicando la cantidad base por el
/// factor, o contando piezas a lo largo de la medida según el espaciamiento.
/// </summary>
public enum TipoCalculoParametrico
{
    Factor,
    Conteo
}
