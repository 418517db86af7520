/*
 * Test helpers shared by the job tests: a backend provider built and initialised per test, a
 * resolve shortcut, fresh temporary paths and a seeded small project. SmallProject fills the
 * session resolved from the provider, so presenters and services later taken from the same
 * provider see that project.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MileTo.Tests;

/// <summary>
/// Builds the backend as the desktop program joins it (AddBackendServices + InitializeBackend, with the
/// price bank in a temporary folder) and a small project: one title, a cable and a board with their
/// takeoff rows priced from the project's materials.
/// </summary>
internal static class JobsKit
{
    /// <summary>
    /// The UF value in CLP shared by the helpers and the tests, so prices converted to UF and back
    /// are reckoned at 40 000.
    /// </summary>
    public const decimal Uf = 40_000m;

    /// <summary>
    /// Each call builds a new provider with its own price-bank file. ValidateScopes makes resolving
    /// a scoped service from the root provider throw. InitializeBackend runs before the provider is
    /// returned, and the caller is responsible for disposing it.
    /// </summary>
    public static ServiceProvider Backend()
    {
        var provider = new ServiceCollection()
            .AddBackendServices(TempPath("banco_precios.db"))
            .BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        provider.InitializeBackend();
        return provider;
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered, so a missing
    /// registration fails the test at once.
    /// </summary>
    public static T Get<T>(this IServiceProvider provider) where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder on each call, so no two paths
    /// share a folder; only the folder is created, not the file.
    /// </summary>
    public static string TempPath(string fileName) =>
        Path.Combine(Directory.CreateTempSubdirectory("mileto-job-").FullName, fileName);

    /// <summary>1 Alimentadores; 1.1 Cable 2,5 mm2 (100 m: 850 + 150 CLP/m); 1.2 Tablero (1 un: 45 000 + 5 000 CLP).</summary>
    public static BudgetProjectSession SmallProject(this IServiceProvider provider)
    {
        var session = provider.Get<BudgetProjectSession>();
        // NewProject comes first; after it, the project parameters and the three itemizado rows
        // are set.
        session.NewProject("Ana Pérez", "Admin");
        session.InitializeProjectParameters("Edificio Los Aromos", "Inmobiliaria Sur", "Temuco", "CLP", new ClosingPolicySelection(),
        [
            new ItemizadoRow { Id = "1", Item = "1", EsTitulo = true, Descripcion = "Alimentadores" },
            new ItemizadoRow { Id = "1.1", Item = "1.1", ParentId = "1", Descripcion = "Cable 2,5 mm2", Unidad = "m", Cantidad = 100m },
            new ItemizadoRow { Id = "1.2", Item = "1.2", ParentId = "1", Descripcion = "Tablero 12 polos", Unidad = "un", Cantidad = 1m },
        ]);
        // The UF value is set on the session after initialisation.
        session.ValorUfClp = Uf;
        session.Materiales.AddRange(
        [
            new MaterialRow { Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2", Unidad = "m", Categoria = "Conductores", MatClp = 850m, MoClp = 150m, FechaPrecio = DateTime.Today },
            new MaterialRow { Codigo = "TAB-12", Descripcion = "Tablero embutido 12 polos", Unidad = "un", Categoria = "Tableros", MatClp = 45_000m, MoClp = 5_000m, FechaPrecio = DateTime.Today },
        ]);
        // UF prices are derived from the CLP prices at 40 000; for example, 45 000 + 5 000 CLP for
        // the board is 1.25 UF.
        session.Materiales.ForEach(m => m.RecalcularUf(Uf));
        var takeoff = provider.Get<ICubicacionService>();
        foreach (var (itemId, code, qty) in new[] { ("1.1", "CAB-25", 100m), ("1.2", "TAB-12", 1m) })
        {
            // The item ids here equal the itemizado ids "1.1" and "1.2".
            var row = takeoff.GetOrCreateVisualRow(session.Cubicacion, itemId, 0);
            takeoff.ApplyMaterial(row, session.Materiales.First(m => m.Codigo == code), Uf, session.ProjectInfo);
            row.Cantidad = qty;
            // The quantity goes on after the material, and then the row's composition is synced
            // with the session.
            session.SyncCubicacionRowComposition(row);
        }
        return session;
    }
}
