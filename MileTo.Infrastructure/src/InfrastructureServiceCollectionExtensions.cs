/*
 * Registers the infrastructure services as singletons, so each service type resolves to one shared
 * instance for the container's lifetime. The three price-bank stores are built by factories that
 * read their path from a registered PriceBankPath. Two registrations forward to an existing
 * singleton, so one object answers for two service types.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MileTo.Infrastructure;

/// <summary>
/// Wraps the price-bank path string in its own type so the container can resolve it by type rather
/// than as a bare string. The value is kept as given, with no null or format check.
/// </summary>
public sealed class PriceBankPath
{
    public string Value { get; }

    public PriceBankPath(string value)
    {
        Value = value;
    }
}

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services)
    {
        services.AddSingleton<IUserPreferencesStore, UserPreferencesStore>();
        services.AddSingleton<IProjectRepository, ProjectRepository>();
        // A factory is needed because these constructors take a string path, which the container
        // cannot supply on its own. The static lambdas capture nothing, and all three stores
        // receive the same path.
        services.AddSingleton<IPriceBankStore>(
            static sp => new PriceBankStore(GetPriceBankPath(sp)));
        services.AddSingleton<IApuTemplateStore>(
            static sp => new ApuTemplateStore(GetPriceBankPath(sp)));
        services.AddSingleton<IConjuntoTemplateStore>(
            static sp => new ConjuntoTemplateStore(GetPriceBankPath(sp)));
        services.AddSingleton<IItemizadoSpreadsheetReader, ItemizadoSpreadsheetReader>();
        services.AddSingleton<IPurchaseListExcelExporter, PurchaseListExcelExporter>();
        services.AddSingleton<IExcelProjectExporter, ExcelExportInfrastructure>();
        services.AddSingleton<IPdfProjectExporter, QuestPdfProjectExporter>();
        services.AddSingleton<IOfferLetterPdfExporter, QuestPdfOfferLetterExporter>();
        services.AddSingleton<IOfferSummaryExcelExporter, OfferSummaryExcelExporter>();
        // Forwards to the IOfferSummaryExcelExporter singleton, so both interfaces share one
        // instance. The cast throws InvalidCastException if that registration is changed to
        // another type.
        services.AddSingleton<ISolvozoOfferSummaryExcelExporter>(static sp => (OfferSummaryExcelExporter)sp.GetRequiredService<IOfferSummaryExcelExporter>());
        services.AddSingleton<IPartidasAbiertasExcelExporter, PartidasAbiertasExcelExporter>();
        services.AddSingleton<IOfferSummaryPdfExporter, QuestPdfOfferSummaryExporter>();
        services.AddSingleton<IPresentationLetterDocxExporter, PresentationLetterDocxExporter>();
        services.AddSingleton<ICubicacionReportExcelExporter, CubicacionReportExcelExporter>();
        services.AddSingleton<ICubicacionReportPdfExporter, QuestPdfCubicacionReportExporter>();
        services.AddSingleton<ICubicacionSCReportExcelExporter, CubicacionSCTechnicalReportExcelExporter>();
        services.AddSingleton<IBudgetRevisionDiffPdfExporter, BudgetRevisionDiffPdfExporter>();
        services.AddSingleton<IBudgetRevisionDiffExcelExporter, BudgetRevisionDiffExcelExporter>();
        services.AddSingleton<IEstadoPagoExcelExporter, EstadoPagoExcelExporter>();
        services.AddSingleton<IEstadoPagoPdfExporter, EstadoPagoPdfExporter>();
        services.AddSingleton<IProjectDbContext, ProjectDbContext>();
        services.AddSingleton<IRemoteLicenseService, RemoteLicenseService>();
        services.AddSingleton<AuthService>();
        // Resolving through the concrete registration gives callers of either type the same
        // object.
        services.AddSingleton<IAuthService>(static sp => sp.GetRequiredService<AuthService>());
        return services;
    }

    internal static string GetPriceBankPath(IServiceProvider sp)
    {
        // GetRequiredService throws InvalidOperationException when no PriceBankPath is registered.
        // This happens when a store is first resolved, not at registration.
        return sp.GetRequiredService<PriceBankPath>().Value;
    }
}
