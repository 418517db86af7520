/*
 * Pushes grid edits back into the session model. For each grid circuit, it finds the session
 * circuit with the same Id. Unless that is the same object, it copies the artefact list and each
 * numeric field that differs. The return value tells whether the session changed.
 */
namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Copia a la sesión (si difiere) cantidades y cajas/artefactos de los circuitos de la grilla.
/// </summary>
public static class CubicacionScSessionSync
{
    /// <summary>Copia a la sesión lo que difiere de la grilla. Devuelve si hubo cambios.</summary>
    public static bool SincronizarGrillaConSesion(IEnumerable<CircuitoScRowVm> circuitos, BudgetProjectSession session)
    {
        var changed = false;

        foreach (var vm in circuitos)
        {
            // Linear search over every session circuit for each grid row. If Ids repeat, only the
            // first ordinal match is updated.
            var live = session.CubicacionSC
                .SelectMany(c => c.Circuitos)
                .FirstOrDefault(c => string.Equals(c.Id, vm.Id, StringComparison.Ordinal));
            // When the session already holds the grid's own object, its edits are already in
            // place.
            if (live == null || ReferenceEquals(live, vm.Source)) continue;

            var src = vm.Source;

            if (!MismaListaArtefactos(live.Artefactos, src.Artefactos))
            {
                // New rows are built so the session does not share artefact instances with the
                // grid.
                live.Artefactos = src.Artefactos
                    .Select(a => new ArtefactoSCRow
                    {
                        Nombre = a.Nombre,
                        Categoria = a.Categoria,
                        Cantidad = a.Cantidad,
                        ZonaId = a.ZonaId,
                    })
                    .ToList();
                changed = true;
            }

            // The |= operator still evaluates every copy, so no field is skipped after the first
            // change.
            changed |= CopiarSiDifiere(live.Cajas58, src.Cajas58, v => live.Cajas58 = v);
            changed |= CopiarSiDifiere(live.Cajas100x100, src.Cajas100x100, v => live.Cajas100x100 = v);
            changed |= CopiarSiDifiere(live.Cajas100x65, src.Cajas100x65, v => live.Cajas100x65 = v);
            changed |= CopiarSiDifiere(live.MontajesAlumbrado, src.MontajesAlumbrado, v => live.MontajesAlumbrado = v);
            changed |= CopiarSiDifiere(live.SensoresMovimiento, src.SensoresMovimiento, v => live.SensoresMovimiento = v);
            changed |= CopiarSiDifiere(live.Senaleticas, src.Senaleticas, v => live.Senaleticas = v);
            changed |= CopiarSiDifiere(live.CintaLedMts, src.CintaLedMts, v => live.CintaLedMts = v);
        }

        return changed;
    }

    private static bool CopiarSiDifiere(decimal actual, decimal visible, Action<decimal> asignar)
    {
        if (actual == visible) return false;
        asignar(visible);
        return true;
    }

    private static bool MismaListaArtefactos(
        IReadOnlyList<ArtefactoSCRow> left, IReadOnlyList<ArtefactoSCRow> right)
    {
        // Comparison is by position. Nombre and Categoria ignore case, and a null ZonaId equals
        // "".
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i].Nombre, right[i].Nombre, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(left[i].Categoria, right[i].Categoria, StringComparison.OrdinalIgnoreCase)) return false;
            if (left[i].Cantidad != right[i].Cantidad) return false;
            if (!string.Equals(left[i].ZonaId ?? "", right[i].ZonaId ?? "", StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
