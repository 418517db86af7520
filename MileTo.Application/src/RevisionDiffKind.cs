/*
 * Kinds of difference between revisions: SinCambio, Adicional, Deductivo or Modificado.
 */
using MileTo;

namespace MileTo;

public enum RevisionDiffKind
{
    SinCambio,
    Adicional,
    Deductivo,
    Modificado
}
