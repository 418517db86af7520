/*
 * Registers the domain's services: the system TimeProvider as a singleton, and a singleton factory
 * that creates a new BudgetEngine on each call.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace MileTo;

public static class DomainServiceCollectionExtensions
{
    public static IServiceCollection AddDomainServices(this IServiceCollection services)
    {
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<Func<BudgetEngine>>(_ => () => new BudgetEngine());
        return services;
    }
}
