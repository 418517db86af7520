/*
 * Five bid states, running from Pendiente through Adjudicado or Desestimado.
 */
using MileTo;

namespace MileTo;

public enum LicitacionEstado
{
    Pendiente,
    EnEstudio,
    Enviado,
    Adjudicado,
    Desestimado
}
