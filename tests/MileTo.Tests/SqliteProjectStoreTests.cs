/*
 * Checks the SQLite side of the infrastructure through objects built from the same service
 * registration. A project snapshot is saved twice and loaded back. An empty database is migrated
 * twice and its recorded schema version inspected. A price bank is filled, updated and queried.
 * Each test works on its own database file under a new temporary folder, so none sees another's
 * data.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MileTo.Infrastructure;
using Xunit;

namespace MileTo.Tests;

public class SqliteProjectStoreTests
{
    /// <summary>
    /// Each call creates a new temporary subdirectory, so two calls never return the same file.
    /// </summary>
    private static string NewDatabasePath() =>
        Path.Combine(Directory.CreateTempSubdirectory("mileto-db-").FullName, "obra.qce.db");

    [Fact]
    public void Snapshot_SavedThroughTheRepository_LoadsBackItsRowsAndSettings()
    {
        // The repository comes from the production service registration, not from a hand-built
        // instance.
        var repository = new ServiceCollection().AddInfrastructureServices().BuildServiceProvider()
            .GetRequiredService<IProjectRepository>();
        var path = NewDatabasePath();
        var data = new ProjectFileData
        {
            Proyecto = new ProjectInfoRow { Nombre = "Edificio Los Aromos", Cliente = "Inmobiliaria Sur", ValorUfClp = 38500m },
            Itemizado =
            [
                new ItemizadoRow { Id = "1", Item = "1", EsTitulo = true, Descripcion = "Alimentadores" },
                new ItemizadoRow { Id = "1.1", Item = "1.1", ParentId = "1", Descripcion = "Cable 2,5 mm2", Unidad = "m", Cantidad = 120.5m },
            ],
            Materiales = [new MaterialRow { Codigo = "CAB-25", Descripcion = "Cable 2,5 mm2", Unidad = "m", MatClp = 850m, MoClp = 120m }],
            ActiveVersionId = "v2",
        };

        repository.SaveSQLiteSnapshot(path, data);
        // A second save replaces the file through the atomic path; a removed row must not come back.
        data.Itemizado.RemoveAt(0);
        repository.SaveSQLiteSnapshot(path, data);
        // After the second save, only row 1.1 should load, together with the project settings and
        // the active version id.
        var loaded = repository.LoadSQLiteSnapshot(path);

        Assert.Equal(("Edificio Los Aromos", "Inmobiliaria Sur", 38500m), (loaded.Proyecto.Nombre, loaded.Proyecto.Cliente, loaded.Proyecto.ValorUfClp));
        var row = Assert.Single(loaded.Itemizado);
        Assert.Equal(("1.1", "Cable 2,5 mm2", 120.5m), (row.Id, row.Descripcion, row.Cantidad));
        Assert.Equal(850m, Assert.Single(loaded.Materiales).MatClp);
        Assert.Equal("v2", loaded.ActiveVersionId);
    }

    [Fact]
    public void EmptyDatabase_MigratesToTheCurrentSchemaVersion_AndRecordsEveryStep()
    {
        // Pooling is off, so disposing the connection actually closes the database file.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = NewDatabasePath(), Pooling = false }.ToString());
        connection.Open();

        SQLiteSchemaMigrator.MigrateToLatest(connection);
        // The second run must change nothing. The version and the step count checked below would
        // show any step that ran twice.
        SQLiteSchemaMigrator.MigrateToLatest(connection);

        long Scalar(string sql) { using var cmd = connection.CreateCommand(); cmd.CommandText = sql; return (long)cmd.ExecuteScalar()!; }
        // One published step per schema version, so the number of schema_migrations rows can be
        // compared directly with the version.
        Assert.Equal(SQLiteSchemaMigrator.PublishedStepCount, SQLiteSchemaMigrator.LatestSchemaVersion);
        Assert.Equal(SQLiteSchemaMigrator.LatestSchemaVersion, Scalar("PRAGMA user_version;"));
        Assert.Equal(SQLiteSchemaMigrator.LatestSchemaVersion, Scalar("SELECT COUNT(*) FROM schema_migrations;"));
        // The contracts table must exist once every step has run.
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'contracts';"));
    }

    [Fact]
    public void PriceBank_UpsertedEntries_AreFoundBySearchAndCode_AndUpdatedInPlace()
    {
        // The price bank database is placed in a temporary folder through a PriceBankPath
        // registered alongside the infrastructure services.
        var store = new ServiceCollection()
            .AddSingleton(new PriceBankPath(Path.Combine(Path.GetDirectoryName(NewDatabasePath())!, "banco_precios.db")))
            .AddInfrastructureServices().BuildServiceProvider()
            .GetRequiredService<IPriceBankStore>();

        store.UpsertMany(
        [
            new PriceBankEntry { Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2 rojo", Unidad = "m", Categoria = "Conductores", MatClp = 850m },
            new PriceBankEntry { Codigo = "TAB-12", Descripcion = "Tablero embutido 12 polos", Unidad = "un", Categoria = "Tableros", MatClp = 45000m },
        ]);
        // Same code as an existing entry, so the count stays at 2 and the price becomes 910.
        store.Upsert(new PriceBankEntry { Codigo = "CAB-25", Descripcion = "Cable THHN 2,5 mm2 rojo", Unidad = "m", Categoria = "Conductores", MatClp = 910m });

        Assert.Equal(2, store.Count());
        // The lower-case query finds the entry whose description starts with "Tablero", and
        // neither cable entry matches.
        Assert.Equal("TAB-12", Assert.Single(store.Search("tablero")).Codigo);
        Assert.Equal(910m, store.GetByCodigo("CAB-25")!.MatClp);
    }
}
