using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Infrastructure.Diagnostics;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Punto de acceso del programa WPF a los servicios: el backend (<see cref="AppServices"/>) más
/// los servicios propios de la interfaz (deshacer, diálogos, apertura de archivos, actualizaciones).
/// Registrado como singleton por <c>AddWpfServices</c>; cada propiedad resuelve del contenedor en
/// cada lectura, así que las vidas las fijan los registros. <see cref="Current"/> y
/// <see cref="Provider"/> quedan disponibles tras <see cref="Initialize"/> al arrancar.
/// </summary>
public sealed class WpfAppHost
{
    private readonly IServiceProvider sp;

    public WpfAppHost(IServiceProvider serviceProvider)
    {
        sp = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        Services = new AppServices(serviceProvider);
    }

    /// <summary>Host de la aplicación en curso; null hasta que el arranque construye los servicios.</summary>
    public static WpfAppHost? Current { get; private set; }

    /// <summary>Contenedor DI de la aplicación en curso; null hasta el arranque.</summary>
    public static IServiceProvider? Provider { get; private set; }

    /// <summary>Registro de la aplicación; null hasta que el arranque lo crea.</summary>
    public static IAppLogger? Logger { get; private set; }

    /// <summary>Publica el contenedor construido como el de la aplicación en curso.</summary>
    public static WpfAppHost Initialize(IServiceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        Provider = provider;
        Current = provider.GetRequiredService<WpfAppHost>();
        return Current;
    }

    public static void SetLogger(IAppLogger? logger) => Logger = logger;

    /// <summary>Fachada del backend sobre el mismo contenedor.</summary>
    public AppServices Services { get; }

    public BudgetProjectSession Session => sp.GetRequiredService<BudgetProjectSession>();
    public IProjectWorkspaceService ProjectWorkspace => sp.GetRequiredService<IProjectWorkspaceService>();
    public WpfUndoService UndoService => sp.GetRequiredService<WpfUndoService>();
    public ProjectCollaborationLockService ProjectLock => sp.GetRequiredService<ProjectCollaborationLockService>();
    public IPermissionService Permissions => sp.GetRequiredService<IPermissionService>();
    public ProjectAuditRecorder Audit => sp.GetRequiredService<ProjectAuditRecorder>();
    public IAuthService Auth => sp.GetRequiredService<IAuthService>();
    public DashboardPresenter Dashboard => sp.GetRequiredService<DashboardPresenter>();
    public IProjectEditWorkspaceService ProjectEdit => sp.GetRequiredService<IProjectEditWorkspaceService>();
    public IDocumentsWorkspaceService Documents => sp.GetRequiredService<IDocumentsWorkspaceService>();
    public ItemizadoPresenter Itemizado => sp.GetRequiredService<ItemizadoPresenter>();
    public IItemizadoWorkspaceService ItemizadoWorkspace => sp.GetRequiredService<IItemizadoWorkspaceService>();
    public CubicacionPresenter Cubicacion => sp.GetRequiredService<CubicacionPresenter>();
    public ExportPresenter Export => sp.GetRequiredService<ExportPresenter>();
    public IUserPreferencesStore UserPreferencesStore => Services.UserPreferencesStore;
    public IPriceBankStore PriceBankStore => Services.PriceBankStore;
    public PriceBankApplicationService PriceBank => Services.PriceBank;
    public IBudgetCalculationService BudgetCalculation => Services.BudgetCalculation;
    public IMaterialSearchService MaterialSearch => Services.MaterialSearch;
    public ICurrencyConversionService Currency => Services.CurrencyConversion;
    public IApuService Apu => Services.Apu;
    public IPurchaseListService PurchaseList => Services.PurchaseList;
    public IPurchaseListExcelExporter PurchaseListExcel => Services.PurchaseListExcel;
    public IMaterialControlService MaterialControl => Services.MaterialControl;
    public ICubicacionService CubicacionService => Services.Cubicacion;
    public ICubicacionTakeoffQueryService CubicacionTakeoffQuery => Services.CubicacionTakeoffQuery;
    public IItemizadoSpreadsheetReader ItemizadoSpreadsheet => Services.ItemizadoSpreadsheet;
    public ImportarItemizadoUseCase ImportItemizado => Services.ImportItemizado;
    public IProjectRepository ProjectRepository => Services.ProjectRepository;
    public IFinalReviewService FinalReview => Services.FinalReview;
    public IExcelProjectExporter ExcelExporter => Services.ExcelExporter;
    public IPdfProjectExporter PdfExporter => Services.PdfExporter;
    public IOfferLetterPdfExporter OfferLetterPdfExporter => Services.OfferLetterPdfExporter;
    public IPresentationLetterDocxExporter WordLetterExporter => Services.WordLetterExporter;
    public ICubicacionReportExcelExporter CubicacionReportExcelExporter => Services.CubicacionReportExcelExporter;
    public ICubicacionReportPdfExporter CubicacionReportPdfExporter => Services.CubicacionReportPdfExporter;
    public ICubicacionSCReportExcelExporter CubicacionSCReportExcelExporter => Services.CubicacionSCReportExcelExporter;
    public IBudgetRevisionDiffPdfExporter RevisionDiffPdfExporter => Services.RevisionDiffPdfExporter;
    public IBudgetRevisionDiffExcelExporter RevisionDiffExcelExporter => Services.RevisionDiffExcelExporter;
    public IVersionComparisonService VersionComparison => Services.VersionComparison;
    public IEconomicCalculationService EconomicCalculation => Services.EconomicCalculation;
    public IProjectDbContext ProjectDb => Services.ProjectDb;
    public IFileDialogService FileDialog => sp.GetRequiredService<IFileDialogService>();
    public IFileOpenService FileOpener => sp.GetRequiredService<IFileOpenService>();
    public IUpdateService UpdateService => sp.GetRequiredService<IUpdateService>();
}
