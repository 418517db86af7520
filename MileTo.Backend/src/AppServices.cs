/*
 * Wraps a dependency-injection service provider and exposes each application service as a
 * property, so the presentation shell can fetch what its presenters need without touching the
 * container directly. Every property resolves through GetRequiredService on each read, so whether
 * two reads return the same object depends on the lifetime the type was registered with.
 * CreateDefault hands construction to AppServicesBuilder, which registers the domain, application
 * and infrastructure layers and seeds the price bank before this wrapper receives the provider.
 */
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;

namespace MileTo;

/// <summary>
/// Proveedor de servicios de la aplicación. El shell de presentación resuelve Presenters y casos de uso desde aquí.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// The only state; every property below reads from it, and it is never reassigned after the
    /// constructor.
    /// </summary>
    private readonly IServiceProvider _sp;

    public AppServices(IServiceProvider serviceProvider)
    {
        // Rejecting null here makes a missing provider fail at construction rather than on the
        // first property read.
        _sp = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>Proveedor DI subyacente (host, tests o composición antigua).</summary>
    public IServiceProvider ServiceProvider => _sp;

    /// <summary>
    /// Each of these properties calls GetRequiredService afresh on every access, which throws
    /// InvalidOperationException when the type has no registration; a singleton comes back as the
    /// same instance and a transient as a new one each time, so a caller that needs a stable
    /// instance should keep the result.
    /// </summary>
    public IBudgetCalculationService BudgetCalculation => _sp.GetRequiredService<IBudgetCalculationService>();
    public IMaterialSearchService MaterialSearch => _sp.GetRequiredService<IMaterialSearchService>();
    public ICurrencyConversionService CurrencyConversion => _sp.GetRequiredService<ICurrencyConversionService>();
    public IApuService Apu => _sp.GetRequiredService<IApuService>();
    public IPurchaseListService PurchaseList => _sp.GetRequiredService<IPurchaseListService>();
    public IMaterialControlService MaterialControl => _sp.GetRequiredService<IMaterialControlService>();
    public IValidationService Validation => _sp.GetRequiredService<IValidationService>();
    public ICubicacionService Cubicacion => _sp.GetRequiredService<ICubicacionService>();
    public ICubicacionTakeoffQueryService CubicacionTakeoffQuery => _sp.GetRequiredService<ICubicacionTakeoffQueryService>();
    public IItemizadoService Itemizado => _sp.GetRequiredService<IItemizadoService>();
    public IItemizadoSpreadsheetReader ItemizadoSpreadsheet => _sp.GetRequiredService<IItemizadoSpreadsheetReader>();
    public IPurchaseListExcelExporter PurchaseListExcel => _sp.GetRequiredService<IPurchaseListExcelExporter>();
    /// <summary>
    /// ImportItemizado, PasteItemizado and PriceBank are resolved by their concrete class rather
    /// than an interface, so a replacement must be registered under that class type itself.
    /// </summary>
    public ImportarItemizadoUseCase ImportItemizado => _sp.GetRequiredService<ImportarItemizadoUseCase>();
    public PegarItemizadoUseCase PasteItemizado => _sp.GetRequiredService<PegarItemizadoUseCase>();
    public IProjectRepository ProjectRepository => _sp.GetRequiredService<IProjectRepository>();
    public IPartidaCompletionService PartidaCompletion => _sp.GetRequiredService<IPartidaCompletionService>();
    public IFinalReviewService FinalReview => _sp.GetRequiredService<IFinalReviewService>();
    public IPriceTraceabilityService PriceTraceability => _sp.GetRequiredService<IPriceTraceabilityService>();
    public IExcelProjectExporter ExcelExporter => _sp.GetRequiredService<IExcelProjectExporter>();
    public IPdfProjectExporter PdfExporter => _sp.GetRequiredService<IPdfProjectExporter>();
    public IOfferLetterPdfExporter OfferLetterPdfExporter => _sp.GetRequiredService<IOfferLetterPdfExporter>();
    public IOfferSummaryExcelExporter OfferSummaryExcelExporter => _sp.GetRequiredService<IOfferSummaryExcelExporter>();
    public ISolvozoOfferSummaryExcelExporter SolvozoOfferSummaryExcelExporter => _sp.GetRequiredService<ISolvozoOfferSummaryExcelExporter>();
    public IPartidasAbiertasExcelExporter PartidasAbiertasExcelExporter => _sp.GetRequiredService<IPartidasAbiertasExcelExporter>();
    public IOfferSummaryPdfExporter OfferSummaryPdfExporter => _sp.GetRequiredService<IOfferSummaryPdfExporter>();
    public IPresentationLetterDocxExporter WordLetterExporter => _sp.GetRequiredService<IPresentationLetterDocxExporter>();
    public ICubicacionReportExcelExporter CubicacionReportExcelExporter => _sp.GetRequiredService<ICubicacionReportExcelExporter>();
    public ICubicacionReportPdfExporter CubicacionReportPdfExporter => _sp.GetRequiredService<ICubicacionReportPdfExporter>();
    public ICubicacionSCReportExcelExporter CubicacionSCReportExcelExporter => _sp.GetRequiredService<ICubicacionSCReportExcelExporter>();
    public IBudgetRevisionDiffPdfExporter RevisionDiffPdfExporter => _sp.GetRequiredService<IBudgetRevisionDiffPdfExporter>();
    public IBudgetRevisionDiffExcelExporter RevisionDiffExcelExporter => _sp.GetRequiredService<IBudgetRevisionDiffExcelExporter>();
    public IVersionComparisonService VersionComparison => _sp.GetRequiredService<IVersionComparisonService>();
    public PriceBankApplicationService PriceBank => _sp.GetRequiredService<PriceBankApplicationService>();
    public IPriceBankStore PriceBankStore => _sp.GetRequiredService<IPriceBankStore>();
    public IUserPreferencesStore UserPreferencesStore => _sp.GetRequiredService<IUserPreferencesStore>();
    public ILicitacionPipelineService LicitacionPipeline => _sp.GetRequiredService<ILicitacionPipelineService>();
    public IApuTemplateStore ApuTemplateStore => _sp.GetRequiredService<IApuTemplateStore>();
    public IConjuntoTemplateStore ConjuntoTemplateStore => _sp.GetRequiredService<IConjuntoTemplateStore>();
    public IEconomicCalculationService EconomicCalculation => _sp.GetRequiredService<IEconomicCalculationService>();
    /// <summary>
    /// InitializeBackend resolves this same type at startup, so its first construction does not
    /// fall on a later read of this property.
    /// </summary>
    public IProjectDbContext ProjectDb => _sp.GetRequiredService<IProjectDbContext>();

    /// <summary>
    /// Uses a builder with no overrides and validate false, so registration errors surface only
    /// when a property is read; the price bank is seeded during the build, but no APU templates are
    /// seeded, unlike InitializeBackend.
    /// </summary>
    public static AppServices CreateDefault() => new AppServicesBuilder().Build();
}
