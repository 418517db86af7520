/*
 * Collects overrides as deferred registrations and, in BuildProvider, applies them after the
 * standard domain, application and infrastructure registrations, so the later registration
 * replaces the default when a single service is resolved; it then seeds the price bank from the
 * built provider.
 */
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;

namespace MileTo;

public sealed class AppServicesBuilder
{
    private readonly List<Action<IServiceCollection>> _overrides = new();

    public AppServicesBuilder WithItemizado(IItemizadoService value)
    {
        _overrides.Add(s => s.AddSingleton(value));
        return this;
    }

    public AppServicesBuilder WithCubicacion(ICubicacionService value)
    {
        _overrides.Add(s => s.AddSingleton(value));
        return this;
    }

    /// <summary>
    /// TService is taken from the argument's static type, so passing a variable typed as a concrete
    /// class registers it under that class rather than under its interface.
    /// </summary>
    public AppServicesBuilder With<TService>(TService instance)
        where TService : class
    {
        _overrides.Add(s => s.AddSingleton(instance));
        return this;
    }

    /// <param name="validate">
    /// Validar al construir (p. ej. en pruebas): detecta dependencias circulares.
    /// </param>
    public IServiceProvider BuildProvider(bool validate = false)
    {
        // Each call starts from a new collection, so the builder can be reused to build separate
        // providers.
        var services = new ServiceCollection();
        services.AddSingleton(new PriceBankPath(ProductPaths.ResolvePriceBankDatabaseFile()));
        services.AddDomainServices();
        services.AddApplicationServices();
        services.AddInfrastructureServices();

        foreach (var applyOverride in _overrides)
            applyOverride(services);

        var sp = services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateOnBuild = validate,
            ValidateScopes = true
        });

        StartupSeeder.SeedPriceBank(sp.GetRequiredService<IPriceBankStore>());

        return sp;
    }

    public AppServices Build() => new(BuildProvider(validate: false));
}
