/*
 * Maps sidebar routes to production steps and builds the stepper's step list from the project
 * name, itemizado rows, review counts and the SC load rows. BuildSteps first works out one
 * completion flag per step, then resolves the active step from the current route, and returns
 * seven definitions in a fixed order. Six are numbered 1 to 6, and the auxiliary C.SC step has
 * number 0 and sits between Cubicación and Precios.
 */
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

/// <summary>
/// Maps sidebar routes to the 6-step production workflow and computes step states
/// from project review data (partidas, cubicación, precios).
/// </summary>
public static class ShellWorkflowLogic
{
    /// <summary>
    /// Routes not listed, such as Dashboard, Costo, Epp or the contract routes, give null, so no
    /// step is shown active for them.
    /// </summary>
    public static ShellProductionStep? ResolveProductionStep(ShellRoute route) =>
        route switch
        {
            ShellRoute.Project or ShellRoute.Documents or ShellRoute.Currency =>
                ShellProductionStep.Datos,
            ShellRoute.Itemized =>
                ShellProductionStep.Itemizado,
            ShellRoute.Takeoff or ShellRoute.CubicacionSc =>
                ShellProductionStep.Cubicacion,
            ShellRoute.Apu or ShellRoute.Templates or ShellRoute.Prices
                or ShellRoute.Quotes or ShellRoute.Purchases =>
                ShellProductionStep.Precios,
            ShellRoute.Review or ShellRoute.Versions or ShellRoute.ChangeOrders =>
                ShellProductionStep.Revision,
            ShellRoute.OfferDocuments =>
                ShellProductionStep.Exportar,
            _ => null
        };

    public static bool IsCubicacionScActive(ShellRoute route) => route == ShellRoute.CubicacionSc;

    public static IReadOnlyList<ShellWorkflowStepDefinition> BuildSteps(
        ShellRoute currentRoute,
        FinalReviewSummary review,
        ProjectInfoRow project,
        IReadOnlyList<ItemizadoRow> itemizado,
        IReadOnlyList<CuadroCargaSCRow> cubicacionSc)
    {
        // Title rows are excluded: 12 rows of which 2 are titles give 10 partidas.
        var partidas = itemizado.Count(x => !x.EsTitulo);
        // The placeholder name counts as missing, just like a blank one.
        var datosComplete = !string.IsNullOrWhiteSpace(project.Nombre)
                            && project.Nombre != "Proyecto sin nombre";
        var itemizadoComplete = partidas > 0;
        // Both flags also need at least one partida, because an empty project has zero empty
        // partidas and zero unpriced materials and would otherwise show these steps as complete.
        var cubicacionComplete = review.EmptyPartidas == 0 && partidas > 0;
        var preciosComplete = review.MaterialsWithoutPrice == 0 && partidas > 0;
        // Revisión and Exportar share the same flag, so they always turn complete together.
        var revisionComplete = review.ReadyToExport;
        var exportarComplete = review.ReadyToExport;

        // A row whose Circuitos is null adds 0.
        var cubicacionScCircuitos = cubicacionSc.Sum(c => c.Circuitos?.Count ?? 0);
        var cubicacionScComplete = cubicacionScCircuitos > 0;

        var activeStep = ResolveProductionStep(currentRoute);
        var scActive = IsCubicacionScActive(currentRoute);
        // CubicacionSc resolves to the Cubicacion step, so this keeps the main step from lighting
        // up on that route. On CubicacionSc, activeStep is Cubicacion and scActive is true, so
        // only the C.SC step is active.
        var cubicacionPrimaryActive = activeStep == ShellProductionStep.Cubicacion && !scActive;

        return new[]
        {
            Step(
                "Datos",
                ProjectLabel(project),
                ShellRoute.Project,
                datosComplete,
                activeStep == ShellProductionStep.Datos,
                1),
            Step(
                "Itemizado",
                $"{partidas:N0} partidas",
                ShellRoute.Itemized,
                itemizadoComplete,
                activeStep == ShellProductionStep.Itemizado,
                2),
            Step(
                "Cubicación",
                CubicacionDetail(review, partidas),
                ShellRoute.Takeoff,
                cubicacionComplete,
                cubicacionPrimaryActive,
                3),
            Step(
                "C.SC",
                cubicacionScCircuitos > 0 ? $"{cubicacionScCircuitos:N0} circuitos" : "Servicios comunes",
                ShellRoute.CubicacionSc,
                cubicacionScComplete,
                scActive,
                0,
                isAuxiliary: true),
            Step(
                "Precios",
                PreciosDetail(review, partidas),
                ShellRoute.Prices,
                preciosComplete,
                activeStep == ShellProductionStep.Precios,
                4),
            Step(
                "Revisión",
                review.ReadyToExport ? "Listo" : $"{review.BlockingCount} bloqueantes",
                ShellRoute.Review,
                revisionComplete,
                activeStep == ShellProductionStep.Revision,
                5),
            Step(
                "Exportar",
                exportarComplete ? "Listo" : "Bloqueado",
                ShellRoute.OfferDocuments,
                exportarComplete,
                activeStep == ShellProductionStep.Exportar,
                6)
        };
    }

    /// <summary>
    /// Names longer than 28 characters become their first 25 plus an ellipsis, 26 characters in
    /// all. A 26 to 28 character name is shown whole.
    /// </summary>
    private static string ProjectLabel(ProjectInfoRow project)
    {
        if (string.IsNullOrWhiteSpace(project.Nombre) || project.Nombre == "Proyecto sin nombre")
            return "Completar datos";
        if (project.Nombre.Length > 28)
            return project.Nombre[..25] + "…";
        return project.Nombre;
    }

    private static string CubicacionDetail(FinalReviewSummary review, int totalPartidas)
    {
        if (totalPartidas == 0) return "Sin partidas";
        // The clamp keeps the text from going negative if EmptyPartidas exceeds the partida count.
        // With 10 partidas and 3 empty, the text is "7 cubiertas".
        var covered = Math.Max(0, totalPartidas - review.EmptyPartidas);
        return $"{covered:N0} cubiertas";
    }

    private static string PreciosDetail(FinalReviewSummary review, int totalPartidas)
    {
        if (totalPartidas == 0) return "Sin partidas";
        // The count of unpriced materials takes precedence over the all-priced message, but only
        // once there is at least one partida.
        if (review.MaterialsWithoutPrice > 0)
            return $"{review.MaterialsWithoutPrice:N0} sin precio";
        return "Precios vigentes";
    }

    /// <summary>
    /// The record takes isAuxiliary before stepNumber, so this helper reorders the arguments. Keep
    /// that in mind when adding fields.
    /// </summary>
    private static ShellWorkflowStepDefinition Step(
        string title,
        string detail,
        ShellRoute route,
        bool complete,
        bool active,
        int stepNumber,
        bool isAuxiliary = false)
        => new(title, detail, route, complete, active, isAuxiliary, stepNumber);
}
