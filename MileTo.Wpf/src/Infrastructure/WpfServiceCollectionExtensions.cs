using Microsoft.Extensions.DependencyInjection;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Registra los servicios propios del programa WPF sobre los del backend (singletons: una sola
/// historia de deshacer y un solo host para toda la aplicación).
/// </summary>
public static class WpfServiceCollectionExtensions
{
    public static IServiceCollection AddWpfServices(this IServiceCollection services)
    {
        services.AddSingleton<WpfUndoService>();
        services.AddSingleton<IFileDialogService, WpfFileDialogService>();
        services.AddSingleton<IFileOpenService, WpfFileOpenService>();
        services.AddSingleton<IUpdateService, VelopackUpdateService>();
        services.AddSingleton<WpfAppHost>();
        // Coordinadores que la página de estados de pago recibe por constructor (ShellPageFactory).
        services.AddTransient<Features.EstadosPago.EstadosPagoExportCoordinator>();
        services.AddTransient<Features.EstadosPago.EstadosPagoWorkflowCoordinator>();
        return services;
    }
}
