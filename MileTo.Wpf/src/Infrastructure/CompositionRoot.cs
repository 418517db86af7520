using Microsoft.Extensions.DependencyInjection;
using MileTo.Wpf.Auth;

namespace MileTo.Wpf.Infrastructure;

/// <summary>Raíz de composición única y explícita de la aplicación (dependencias como parámetros).</summary>
public static class CompositionRoot
{
    /// <summary>
    /// Construye el proveedor de servicios completo: backend + WPF, inicializa el backend y
    /// enlaza los permisos de la sesión.
    /// </summary>
    public static ServiceProvider Build(string? priceBankPathOverride, IAuthService? authOverride = null)
    {
        var services = new ServiceCollection();
        services.AddBackendServices(priceBankPathOverride);
        services.AddWpfServices();

        // Ganchos de prueba: REEMPLAZAN las implementaciones registradas por AddBackendServices (las
        // últimas registraciones ganan / la resolución es por la última).
        if (authOverride is not null)
        {
            // The override is registered after AddBackendServices, and the last registration wins
            // when one IAuthService is resolved.
            services.AddSingleton(authOverride);
        }

        // ValidateScopes makes it an error to resolve scoped services from the root provider or to
        // inject them into singletons.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        // The backend is initialized before permissions are bound, so the permission service is
        // resolved from an already initialized backend.
        provider.InitializeBackend();
        SessionManager.BindPermissions(provider.GetRequiredService<IPermissionService>());
        return provider;
    }
}
