/*
 * Registers the application layer's services, use cases, workspace services and presenters in the
 * dependency-injection container. Every registration is a singleton, so each type gets one
 * instance for the container's lifetime. The container wires constructor dependencies among them
 * when each one is first resolved.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MileTo;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so the call can be chained with other registrations. Calling it
    /// twice adds duplicate descriptors, and resolving by service type then yields the last one.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        services.AddSingleton<BudgetProjectSession>();
        services.AddSingleton<ProjectCollaborationLockService>();
        services.AddSingleton<ProjectAuditRecorder>();
        // With interface-to-class pairs, consumers depend on the interface. Entries registered by
        // concrete type, such as the session and lock service above, must be requested by that
        // class itself.
        services.AddSingleton<IPermissionService, UserRolePermissionService>();
        services.AddSingleton<ILicitacionPipelineService, LicitacionPipelineService>();
        services.AddSingleton<IBudgetCalculationService, BudgetCalculationService>();
        services.AddSingleton<IMaterialSearchService, MaterialSearchService>();
        services.AddSingleton<ICurrencyConversionService, CurrencyConversionService>();
        services.AddSingleton<IApuService, ApuService>();
        services.AddSingleton<IPurchaseListService, PurchaseListService>();
        services.AddSingleton<IMaterialControlService, MaterialControlService>();
        services.AddSingleton<IValidationService, ValidationService>();
        services.AddSingleton<ICubicacionService, CubicacionService>();
        services.AddSingleton<ICubicacionTakeoffQueryService, CubicacionTakeoffQueryService>();
        services.AddSingleton<IItemizadoService, ItemizadoService>();
        services.AddSingleton<IPartidaCompletionService, PartidaCompletionService>();
        services.AddSingleton<IFinalReviewService, FinalReviewService>();
        services.AddSingleton<IPriceTraceabilityService, PriceTraceabilityService>();
        services.AddSingleton<IVersionComparisonService, BudgetVersionComparisonService>();
        services.AddSingleton<IEconomicCalculationService, EconomicCalculationService>();
        services.AddSingleton<DashboardExecutiveService>();
        services.AddSingleton<CubicacionCompositionService>();
        services.AddSingleton<PriceBankApplicationService>();
        services.AddSingleton<ImportarItemizadoUseCase>();
        services.AddSingleton<PegarItemizadoUseCase>();
        services.AddSingleton<IProjectWorkspaceService, ProjectWorkspaceService>();
        services.AddSingleton<IProjectEditWorkspaceService, ProjectEditWorkspaceService>();
        services.AddSingleton<IDocumentsWorkspaceService, DocumentsWorkspaceService>();
        services.AddSingleton<IItemizadoWorkspaceService, ItemizadoWorkspaceService>();
        // Presenter service bundles are listed before the presenters, but the order does not
        // matter to the container, which resolves lazily. Because every entry is a singleton, the
        // presenters and whatever they hold live as long as the container.
        services.AddSingleton<DashboardPresenterServices>();
        services.AddSingleton<CubicacionPresenterServices>();
        services.AddSingleton<ExportPresenterServices>();
        services.AddSingleton<ItemizadoPresenterServices>();
        services.AddSingleton<DashboardPresenter>();
        services.AddSingleton<CubicacionPresenter>();
        services.AddSingleton<ExportPresenter>();
        services.AddSingleton<ItemizadoPresenter>();
        return services;
    }
}
