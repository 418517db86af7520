/*
 * Maps each ShellRoute to a freshly built page: a view model created through dependency injection
 * plus the UserControl that displays it, returned together as a tuple. View models are built by
 * ActivatorUtilities, which resolves constructor parameters from the service provider and fills
 * the rest from explicitly supplied arguments. Most routes are given the navigation host this way,
 * together with any route-specific extras. Every call creates new instances, so nothing is cached
 * here, and a route with no case throws.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Features.Apu;
using MileTo.Wpf.Features.ChangeOrders;
using MileTo.Wpf.Features.Cubicacion;
using MileTo.Wpf.Features.CubicacionSc;
using MileTo.Wpf.Features.Currency;
using MileTo.Wpf.Features.Documents;
using MileTo.Wpf.Features.EconomicEditor;
using MileTo.Wpf.Features.EstadosPago;
using MileTo.Wpf.Features.Export;
using MileTo.Wpf.Features.FloorSummary;
using MileTo.Wpf.Features.Itemizado;
using MileTo.Wpf.Features.MaterialControl;
using MileTo.Wpf.Features.ManoDeObra;
using MileTo.Wpf.Features.Preferences;
using MileTo.Wpf.Features.Prices;
using MileTo.Wpf.Features.Contracts;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Features.Purchases;
using MileTo.Wpf.Features.Quotes;
using MileTo.Wpf.Features.Review;
using MileTo.Wpf.Features.Schedule;
using MileTo.Wpf.Features.Solicitudes;
using MileTo.Wpf.Features.Templates;
using MileTo.Wpf.Features.Versions;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Shell;

internal static class ShellPageFactory
{
    /// <summary>
    /// Returns the view and the same view model instance: most routes set the model as the view's
    /// DataContext, while some views take it through their constructor instead. The host is
    /// resolved once per call because the Dashboard case reads its open-project flag and the
    /// EstadosPagos case passes its undo service.
    /// </summary>
    public static (UserControl view, object viewModel) Create(ShellRoute route, IServiceProvider sp, IShellNavigationHost shell)
    {
        // Local factory: the shell plus any extras become the explicit arguments, which
        // ActivatorUtilities matches to constructor parameters by type. For example
        // vm<X>(host.UndoService) supplies [shell, UndoService] and resolves every other parameter
        // from sp.
        T vm<T>(params object[] extra) => ActivatorUtilities.CreateInstance<T>(sp, PrependShell(shell, extra));

        // GetRequiredService throws if WpfAppHost is not registered, even for routes that never
        // use it.
        var host = sp.GetRequiredService<WpfAppHost>();

        switch (route)
        {
            case ShellRoute.Dashboard:
            {
                // One view model backs both screens; which view is shown depends on whether a
                // project is open at the moment the route is created, and this method does not
                // revisit that choice later.
                var model = vm<MileTo.Wpf.Features.Dashboard.DashboardViewModel>();
                UserControl view = host.ProjectWorkspace.HasOpenProject
                    ? new Features.Dashboard.DashboardView { DataContext = model }
                    : new Features.Inicio.InicioView { DataContext = model };
                return (view, model);
            }
            case ShellRoute.Project:
            {
                var model = vm<ProjectViewModel>();
                return (new ProjectView { DataContext = model }, model);
            }
            case ShellRoute.Documents:
            {
                var model = vm<DocumentsViewModel>();
                return (new DocumentsView { DataContext = model }, model);
            }
            case ShellRoute.Itemized:
            {
                var model = vm<ItemizadoViewModel>();
                return (new ItemizadoView { DataContext = model }, model);
            }
            case ShellRoute.Takeoff:
            {
                var model = vm<MileTo.Wpf.Features.Cubicacion.CubicacionViewModel>();
                return (new CubicacionView(model), model);
            }
            case ShellRoute.CubicacionSc:
            {
                var model = vm<MileTo.Wpf.Features.CubicacionSc.CubicacionScViewModel>();
                return (new CubicacionScView(model), model);
            }
            case ShellRoute.Apu:
            {
                var model = vm<ApuWorkspaceVm>();
                return (new ApuView(model), model);
            }
            case ShellRoute.Templates:
            {
                var model = vm<PlantillasVm>();
                return (new PlantillasView(model), model);
            }
            case ShellRoute.Prices:
            {
                var model = vm<MileTo.Wpf.Features.Prices.PriceBankViewModel>();
                return (new PriceBankView(model), model);
            }
            case ShellRoute.Quotes:
            {
                var model = vm<QuotesViewModel>();
                return (new QuotesView { DataContext = model }, model);
            }
            case ShellRoute.Purchases:
            {
                var model = vm<PurchaseListViewModel>();
                return (new PurchaseListView { DataContext = model }, model);
            }
            case ShellRoute.Review:
            {
                var model = vm<MileTo.Wpf.Features.Review.ReviewViewModel>();
                return (new ReviewView { DataContext = model }, model);
            }
            case ShellRoute.Versions:
            {
                var model = vm<VersionsViewModel>();
                return (new VersionsView { DataContext = model }, model);
            }
            case ShellRoute.OfferDocuments:
            {
                var model = vm<ExportViewModel>();
                return (new ExportView { DataContext = model }, model);
            }
            case ShellRoute.Currency:
            {
                // Currency, Preferences and ChangeOrders are created from the provider alone, so
                // the navigation host is not passed to their constructors.
                var model = ActivatorUtilities.CreateInstance<MileTo.Wpf.Features.Currency.CurrencyViewModel>(sp);
                return (new CurrencyView { DataContext = model }, model);
            }
            case ShellRoute.Preferences:
            {
                var model = ActivatorUtilities.CreateInstance<PreferencesViewModel>(sp);
                return (new PreferencesView { DataContext = model }, model);
            }
            case ShellRoute.ChangeOrders:
            {
                var model = ActivatorUtilities.CreateInstance<ChangeOrdersViewModel>(sp);
                return (new ChangeOrdersView { DataContext = model }, model);
            }
            case ShellRoute.FloorSummary:
            {
                var model = vm<MileTo.Wpf.Features.FloorSummary.FloorSummaryViewModel>();
                return (new FloorSummaryView { DataContext = model }, model);
            }
            case ShellRoute.Solicitudes:
            {
                var model = vm<SolicitudesViewModel>();
                return (new SolicitudesView { DataContext = model }, model);
            }
            case ShellRoute.MaterialControl:
            {
                var model = vm<MileTo.Wpf.Features.MaterialControl.MaterialControlViewModel>();
                return (new MaterialControlView { DataContext = model }, model);
            }
            case ShellRoute.EstadosPagos:
            {
                // The undo service is supplied explicitly alongside the shell, so the view model
                // receives the host's own instance.
                var model = vm<MileTo.Wpf.Features.EstadosPago.EstadosPagoViewModel>(host.UndoService);
                return (new EstadosPagoView { DataContext = model }, model);
            }
            case ShellRoute.Costo:
            {
                var model = vm<MileTo.Wpf.Features.Costo.CostoViewModel>();
                return (new MileTo.Wpf.Features.Costo.CostoView { DataContext = model }, model);
            }
            case ShellRoute.Epp:
            {
                var model = vm<MileTo.Wpf.Features.Epp.EppViewModel>();
                return (new MileTo.Wpf.Features.Epp.EppView { DataContext = model }, model);
            }
            case ShellRoute.ManoDeObra:
            {
                var model = vm<MileTo.Wpf.Features.ManoDeObra.ManoDeObraViewModel>();
                return (new ManoDeObraView { DataContext = model }, model);
            }
            case ShellRoute.EconomicEditor:
            {
                var model = vm<MileTo.Wpf.Features.EconomicEditor.EconomicEditorViewModel>();
                return (new EconomicEditorView { DataContext = model }, model);
            }
            case ShellRoute.ContractWorkspace:
            {
                var model = vm<ContractWorkspaceViewModel>();
                return (new ContractWorkspaceView { DataContext = model }, model);
            }
            case ShellRoute.ContractEditor:
            {
                // Each visit starts from a new draft contract with a fresh id; no existing
                // contract is loaded here.
                var contract = new Contract { Id = ContractId.New(), Status = ContractStatus.Draft };
                var model = vm<MileTo.Wpf.Features.Contracts.ContractEditorViewModel>(contract);
                return (new ContractEditorView { DataContext = model }, model);
            }
            case ShellRoute.ContractVersions:
            {
                // Likewise a new id is generated on every call, so this page is not tied to any
                // contract created by an earlier call.
                var model = vm<MileTo.Wpf.Features.Contracts.ContractVersionsViewModel>(ContractId.New());
                return (new ContractVersionsView { DataContext = model }, model);
            }
            case ShellRoute.Schedule:
            {
                var model = vm<MileTo.Wpf.Features.Schedule.ScheduleViewModel>();
                return (new ScheduleView { DataContext = model }, model);
            }
            default:
                // Any ShellRoute value without a case lands here, so adding a route also means
                // adding its case above; the message text is in Spanish.
                throw new InvalidOperationException($"La ruta {route} no tiene vista registrada.");
        }
    }

    /// <summary>
    /// Builds the explicit-argument array with the shell first. For example, an extra of length 2
    /// gives a length-3 array [shell, extra[0], extra[1]], and an empty extra gives just [shell];
    /// the caller's array is left unchanged.
    /// </summary>
    private static object[] PrependShell(IShellNavigationHost shell, object[] extra)
    {
        var args = new object[extra.Length + 1];
        args[0] = shell;
        Array.Copy(extra, 0, args, 1, extra.Length);
        return args;
    }
}
