/*
 * Moves material rows that have no MO formula onto the "Factor" formula. Sync copies the formula
 * from price bank entries marked as Factor. MigrateAndRecalibrate runs Sync, then promotes the
 * remaining rows that carry explicit MO or a base, and only when something changed marks the
 * session's materials dirty and reapplies the FA index.
 */
using MileTo;

namespace MileTo;

public static class ProjectLegacyFormulaMigrator
{
    public static bool Sync(
        IEnumerable<MaterialRow>? materiales,
        IPriceBankStore priceBank,
        ProjectInfoRow? proyecto = null)
    {
        if (materiales is null || priceBank is null)
        {
            return false;
        }

        var anyChanged = false;
        foreach (var material in materiales)
        {
            // Rows that already have a formula type or a positive base are skipped, so rows set by
            // an earlier run stay unchanged.
            if (material is null || !string.IsNullOrWhiteSpace(material.MoFormulaTipo) || material.MoFactorBase > 0)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(material.Codigo))
            {
                continue;
            }

            var banco = priceBank.GetByCodigo(material.Codigo.Trim());
            if (banco is null || !string.Equals(banco.MoFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            material.MoFormulaTipo = "Factor";
            // A positive bank base is used as is; otherwise the base is inferred from a temporary
            // row that carries only the bank's MoClp.
            material.MoFactorBase = banco.MoFactorBase > 0
                ? banco.MoFactorBase
                : MaterialMoResolver.InferirBaseMoFactor(
                    new MaterialRow { MoClp = banco.MoClp },
                    proyecto);
            anyChanged = true;
        }

        return anyChanged;
    }

    public static bool MigrateAndRecalibrate(BudgetProjectSession session, IPriceBankStore priceBank)
    {
        if (session is null)
        {
            return false;
        }

        var changed = Sync(session.Materiales, priceBank, session.ProjectInfo);

        /* Renglones con MO explícita sin fórmula: se promueven a Factor técnico con base actual. */
        if (session.Materiales is not null)
        {
            foreach (var material in session.Materiales)
            {
                if (material is null || !string.IsNullOrWhiteSpace(material.MoFormulaTipo))
                {
                    continue;
                }

                // Rows with neither a base nor MO are left without a formula.
                if (material.MoFactorBase <= 0 && material.MoClp <= 0)
                {
                    continue;
                }

                material.MoFormulaTipo = "Factor";
                if (material.MoFactorBase <= 0)
                {
                    material.MoFactorBase = MaterialMoResolver.InferirBaseMoFactor(material, session.ProjectInfo);
                }

                changed = true;
            }
        }

        // Marking dirty and recalibrating happen only after a change, using the FA index computed
        // from the project info.
        if (changed)
        {
            session.MarkDirty(ProjectDirtyScope.Materiales);
            var fa = MaterialMoResolver.IndiceFa(session.ProjectInfo);
            session.AplicarIndiceMoFa(fa, priceBank);
        }

        return changed;
    }
}
