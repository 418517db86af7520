/*
 * Kinds of project session change: the data areas, plus Saving, Saved and Reset events.
 */
namespace MileTo;

public enum ProjectSessionChangeKind
{
    Unknown,
    ProjectInfo,
    Itemizado,
    Materiales,
    Cubicacion,
    Plantillas,
    Apu,
    OrdenesCambio,
    Versiones,
    QtyHeaders,
    Zonas,
    Saving,
    Saved,
    Reset
}
