/*
 * Keeps one copied SC circuit in memory and turns it into edits of the grid: Copy stores a clone,
 * Paste pours it into the selected circuit row, and Duplicate clones the selected circuit under
 * the next free number. Duplicate only builds and returns the new row with its number and status
 * text, so the caller must insert it. The static helpers compute that next number and copy a
 * circuit's canalization settings onto another.
 */
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>Clipboard and circuit template duplication for SC cubing.</summary>
public sealed class CubicacionScClipboardCoordinator
{
    /// <summary>
    /// Set by Copy and cleared only by ClearClipboard; Paste reads it without clearing it, so one
    /// copy can be pasted into several circuits.
    /// </summary>
    private CircuitoSCRow? clipboardCircuito;

    public CircuitoSCRow? ClipboardCircuito => clipboardCircuito;

    public bool HasClipboard => clipboardCircuito is not null;

    public void ClearClipboard() => clipboardCircuito = null;

    /// <summary>
    /// Returns null when nothing is selected, leaving any earlier copy untouched; otherwise returns
    /// the status text.
    /// </summary>
    public string? Copy(CircuitoScRowVm? selectedCircuito)
    {
        if (selectedCircuito is null) return null;
        // Clones under the selected circuit's own number, and Paste later keeps the target's
        // number, so the stored number never moves a row.
        clipboardCircuito = selectedCircuito.Source.Clone(selectedCircuito.Numero);
        return $"Circuito {selectedCircuito.Numero} copiado · ve a otro circuito y Ctrl+V lo reemplaza (no agrega fila) · Ctrl+D duplica";
    }

    /// <summary>Ctrl+V: reemplaza el circuito seleccionado con la copia (mismo número), sin agregar fila.</summary>
    public string? Paste(CircuitoScRowVm? selectedCircuito, CuadroScRowVm? selectedCuadro)
    {
        if (clipboardCircuito is null || selectedCircuito is null) return null;

        var numeroDestino = selectedCircuito.Numero;
        selectedCircuito.ApplyClipboardFrom(clipboardCircuito);
        // The board may be null here, and then only the circuit row itself is refreshed.
        selectedCuadro?.NotifyCircuitosActivosChanged();
        return $"Circuito {numeroDestino} actualizado con la copia (mismo N°, sin fila nueva)";
    }

    /// <summary>Ctrl+D: crea un circuito nuevo (siguiente N°) clonando el seleccionado.</summary>
    public (CircuitoSCRow Circuito, int Numero, string Status)? Duplicate(
        CircuitoScRowVm? selectedCircuito,
        CuadroCargaSCRow? cuadro)
    {
        if (selectedCircuito is null || cuadro is null) return null;

        // The number is computed before cloning so the clone receives the new number rather than
        // the source's.
        var nextNumero = NextCircuitoNumero(cuadro);
        var circuito = selectedCircuito.Source.Clone(nextNumero);
        return (circuito, nextNumero, $"Circuito {nextNumero} duplicado · cambia REC/ubicación y sigue con Ctrl+D");
    }

    /// <summary>
    /// Uses the highest existing number plus one, not the count: circuits 1, 2 and 5 give 6, so
    /// gaps are never refilled and duplicates are avoided; an empty board starts at 1.
    /// </summary>
    public static int NextCircuitoNumero(CuadroCargaSCRow cuadro)
        => cuadro.Circuitos.Count == 0 ? 1 : cuadro.Circuitos.Max(c => c.Numero) + 1;

    public static void ApplyCanalizacionTemplate(CircuitoSCRow from, CircuitoSCRow to)
    {
        to.Tipo = from.Tipo;
        to.Sistema = from.Sistema;
        to.FaseRst = from.FaseRst;
        to.NumConductores = from.NumConductores;
        to.MermaPct = from.MermaPct;
        to.Ubicacion = from.Ubicacion;
        to.TipoRecorrido = from.TipoRecorrido;
        to.TipoTuberia = from.TipoTuberia;
        to.SeccionTuberia = from.SeccionTuberia;
        to.TipoBandeja = from.TipoBandeja;
        to.AnchoBandeja = from.AnchoBandeja;
        to.ConductorDistribucion = from.ConductorDistribucion;
        to.SeccionDistribucion = from.SeccionDistribucion;
        to.ConductorDerivacion = from.ConductorDerivacion;
        to.SeccionDerivacion = from.SeccionDerivacion;
        to.MontajesAlumbrado = from.MontajesAlumbrado;
        to.Cajas58 = from.Cajas58;
        to.Cajas100x100 = from.Cajas100x100;
        to.Cajas100x65 = from.Cajas100x65;
        to.SensoresMovimiento = from.SensoresMovimiento;
        to.Senaleticas = from.Senaleticas;
        to.CintaLedMts = from.CintaLedMts;
        // Zone sections are copied only when the source has some; a null or empty list leaves the
        // target's own sections in place.
        if (from.PisosTramos is { Count: > 0 })
        {
            // Only the zone identity is copied and both meter counts restart at 0, so each circuit
            // measures its own run per floor.
            to.PisosTramos = from.PisosTramos
                .Select(t => new CircuitoPisoTramo
                {
                    ZonaId = t.ZonaId,
                    ZonaNombre = t.ZonaNombre,
                    MetrosBandeja = 0,
                    MetrosTuberia = 0
                })
                .ToList();
        }
    }
}
