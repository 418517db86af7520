using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;

namespace MileTo;

/// <summary>
/// Single place to wire the DDD core (Domain + Application + Infrastructure) with DI.
/// Use <see cref="AddBackendServices"/> from the desktop host or any future API project.
/// </summary>
public static class BackendComposition
{
    /// <summary>
    /// Registers domain services, use cases, and persistence/exports. Call once at startup
    /// (handles that produce a <see cref="IServiceProvider"/>).
    /// </summary>
    public static IServiceCollection AddBackendServices(this IServiceCollection services, string? priceBankPathOverride = null)
    {
        // Preferences are read on every call, even when an override path is given and the
        // preference path goes unused.
        var prefs = UserPreferencesStore.Load();
        // Prefer explicit test hooks; otherwise preferences override; otherwise default resolution.
        var priceBankPath = priceBankPathOverride
                            ?? ProductPaths.ResolvePriceBankDatabaseFile(prefs.PriceBankDatabasePath);
        // Registered before the layer registrations so the price bank store can receive this path.
        services.AddSingleton(new PriceBankPath(priceBankPath));

        // Unlike AppServicesBuilder, no overrides are applied here; the caller can register
        // replacements after this call.
        services.AddDomainServices();
        services.AddApplicationServices();
        services.AddInfrastructureServices();
        return services;
    }

    /// <summary>
    /// Los proveedores <see cref="IProjectDbContext"/> y <see cref="IPriceBankStore"/> son singleton; resolverlos
    /// al arranque evita instanciar la base en el primer clic (rendimiento percibido).
    /// </summary>
    public static void InitializeBackend(this IServiceProvider provider)
    {
        // Seeding must precede first use of the price bank; the caller has to invoke this once
        // after building the provider, since AddBackendServices does not seed.
        StartupSeeder.SeedPriceBank(provider.GetRequiredService<IPriceBankStore>());
        // The default APU templates go into the registered library (same folder as the price bank)
        // once; the seeder's marker row keeps later starts from saving them again.
        ApuTemplateSeeder.SeedIfNeeded(provider.GetRequiredService<IApuTemplateStore>());
        // The instance is discarded; resolving it only creates the singleton ahead of time.
        _ = provider.GetRequiredService<IProjectDbContext>();
    }
}
