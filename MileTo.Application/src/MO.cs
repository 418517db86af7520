using System;
using System.Collections.Generic;

namespace MileTo
{
    /// <summary>Material recalibrado en Mano de Obra (para banco) al aplicar índice MO/FA.</summary>
    public sealed record MaterialMoRecalibrado(string Codigo, decimal AnteriorClp, decimal NuevoClp);

    /// <summary>Resultado de aplicar O verificar el índice MO/FA. <paramref name="Materiales"/> son los que cambiaron (en RAM) su MO.</summary>
    public sealed record IndiceMoFaAplicado(decimal IndiceAnterior, decimal IndiceMoFa, IReadOnlyList<MaterialMoRecalibrado> Materiales, int CubicacionSincronizada)
    {
        public int MaterialesRecalibrados => Materiales.Count;
    }

    /// <summary>
    /// Recalibra la Mano de Obra INTERNA de los materiales al cambiar el índice MO/FA del proyecto.
    /// </summary>
    public static class MaterialMoRecalibrationService
    {
        /// <summary>
        /// Recalcula el MO (y la UF derivada) de los materiales de la cubicación según el índice MO/FA del proyecto.
        /// <paramref name="indiceEfectivoAnterior"/> =
        /// índice MO/FA efectivo con el que estaban anclados los materiales (el anterior del proyecto o el MO%
        /// de la Cotización al ingresarlos) para inferir el factor "fuera de fórmula" (aislamiento/canalización…).
        /// Los que no usan la fórmula estándar o no llevan MO quedan intactos. Devuelve los que cambiaron: sincronizar con <see cref="SincronizarBanco"/>.
        /// </summary>
        public static IReadOnlyList<MaterialMoRecalibrado> Recalibrar(IEnumerable<MaterialRow> materiales, ProjectInfoRow proyecto, decimal? indiceEfectivoAnterior = null)
        {
            var cambios = new List<MaterialMoRecalibrado>();
            // A null sequence or null items are skipped rather than thrown on.
            foreach (var m in materiales ?? Array.Empty<MaterialRow>())
            {
                if (m is null) continue;
                var usaPorcentaje = MaterialMoResolver.DebeUsarPorcentaje(m);
                var usaFactor = MaterialMoResolver.DebeUsarFactor(m);

                if (!usaPorcentaje && !usaFactor)
                {
                    // A material with neither formula type but a positive factor base is switched
                    // to the factor formula; without a base it stays as it is.
                    if (m.MoFactorBase <= 0) continue;
                    m.MoFormulaTipo = "Factor";
                    usaFactor = true;
                }

                // Factor informado: si no hay base explícita, deriva del ancla anterior y vuelve explícita.
                if (usaFactor && m.MoFactorBase <= 0 && m.MoClp > 0)
                    m.MoFactorBase = MaterialMoResolver.InferirBaseMoFactor(m, proyecto, indiceEfectivoAnterior);
                var nuevo = MaterialMoResolver.MoClpEfectiva(m, proyecto);
                // Unchanged materials are left out of the result, so the list feeds the bank sync
                // with only real changes.
                if (nuevo == m.MoClp) continue;
                cambios.Add(new MaterialMoRecalibrado(m.Codigo ?? "", m.MoClp, nuevo));
                m.MoClp = nuevo;
                // A null project yields a UF rate of zero for the UF recalculation.
                m.RecalcularUf(proyecto?.ValorUfClp ?? 0m);
            }
            return cambios;
        }

        /// <summary>Anti-doble-ajuste: pone el MO de cada código del banco al valor ya recalibrado en RAM (no recalcula factores). Devuelve cuántos.</summary>
        public static int SincronizarBanco(IReadOnlyList<MaterialMoRecalibrado> cambios, IPriceBankStore banco, decimal valorUfClp)
        {
            // Returns zero without touching the bank when there is nothing to apply or no store is
            // given.
            if (cambios is null || cambios.Count == 0 || banco is null) return 0;
            // Codes are matched case-insensitively and after trimming on both sides, so "ab1 " in
            // the bank and "AB1" in the list meet; a repeated code keeps the last new value.
            var porCodigo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cambios)
                if (!string.IsNullOrWhiteSpace(c.Codigo)) porCodigo[c.Codigo.Trim()] = c.NuevoClp;

            var n = 0;
            foreach (var p in banco.GetAll())
            {
                if (p is null || string.IsNullOrWhiteSpace(p.Codigo)) continue;
                // Items whose MO already equals the recalibrated value are not written again, so
                // the returned count holds only real updates.
                if (!porCodigo.TryGetValue(p.Codigo.Trim(), out var nuevo) || nuevo == p.MoClp) continue;
                p.MoClp = nuevo;
                // The UF value is derived from MO, so it must be refreshed after MO is set and
                // before the upsert stores the item.
                p.RecalcularUf(valorUfClp);
                banco.Upsert(p);
                n++;
            }
            return n;
        }
    }
}
