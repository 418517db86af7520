/*
 * Contract that builds a read-only list of price traceability rows from materials, takeoff rows
 * and APU rows. Project info and user name are optional.
 */
using System.Collections.Generic;
using MileTo;

namespace MileTo;

public interface IPriceTraceabilityService
{
    IReadOnlyList<PriceTraceabilityRow> Build(IEnumerable<MaterialRow> materiales,
                                              IEnumerable<CubicacionRow> cubicacion,
                                              IEnumerable<ApuRow> apus,
                                              ProjectInfoRow? proyecto = null,
                                              string? usuario = null);
}
