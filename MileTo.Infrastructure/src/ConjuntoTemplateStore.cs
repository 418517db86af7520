/*
 * Stores the global library of electrical sets as serialized JSON, one row per id, with code, name
 * and sort position kept in separate columns. Save upserts one set, SaveAll rewrites the whole
 * list and its order in one transaction, and GetAll deserializes the rows back in that order and
 * skips unreadable ones. As in the APU template store, each call opens its own connection, and the
 * path comes from the constructor, a static test override or the default. Static helpers wrap
 * loading and saving so that exceptions are swallowed, and they merge a stored list with session
 * sets.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Biblioteca global de conjuntos eléctricos, persistida en el banco local.
/// </summary>
public sealed class ConjuntoTemplateStore : IConjuntoTemplateStore
{
    /// <summary>
    /// This override is separate from the APU store's, so tests must redirect each class on its
    /// own.
    /// </summary>
    private static string? databasePathOverride;
    private readonly string databasePath;
    private bool tableEnsured;

    public ConjuntoTemplateStore(string? databasePath = null)
    {
        this.databasePath = string.IsNullOrWhiteSpace(databasePath)
            ? GetDefaultDatabasePath()
            : databasePath;
    }

    public string DatabasePath => databasePath;

    public static IDisposable UseDatabasePathForTests(string path)
    {
        var previous = databasePathOverride;
        databasePathOverride = path;
        return new DatabasePathScope(previous);
    }

    public IReadOnlyList<ConjuntoElectricoRow> GetAll()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Only the json column is read back; rows with equal sort_order fall back to name order.
        cmd.CommandText = "SELECT json FROM conjuntos_electricos ORDER BY sort_order, nombre;";
        var list = new List<ConjuntoElectricoRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            try
            {
                var conjunto = JsonSerializer.Deserialize<ConjuntoElectricoRow>(
                    reader.GetString(0), SqliteStoreHelpers.JsonOptions);
                // A row that deserializes to null is skipped as well.
                if (conjunto is not null) list.Add(conjunto);
            }
            catch
            {
                // El JSON roto no debe impedir cargar los demás conjuntos globales.
            }
        }
        return list;
    }

    public void Save(ConjuntoElectricoRow conjunto)
    {
        // A null set is ignored without opening the database.
        if (conjunto is null) return;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // New rows get sort_order 0, and sort_order is left out of the conflict update, so saving
        // an existing set keeps its position.
        cmd.CommandText = """
INSERT INTO conjuntos_electricos (id, sort_order, codigo, nombre, json, actualizado_en)
VALUES ($id, 0, $codigo, $nombre, $json, $act)
ON CONFLICT(id) DO UPDATE SET
    codigo        = excluded.codigo,
    nombre        = excluded.nombre,
    json          = excluded.json,
    actualizado_en = excluded.actualizado_en;
""";
        AddParameters(cmd, conjunto);
        cmd.ExecuteNonQuery();
    }

    public void SaveAll(IReadOnlyList<ConjuntoElectricoRow> conjuntos)
    {
        // Null sets and sets with a blank id are dropped before writing, so they are neither
        // stored nor counted in the order.
        var lista = (conjuntos ?? Array.Empty<ConjuntoElectricoRow>())
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Id))
            .ToList();

        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO conjuntos_electricos (id, sort_order, codigo, nombre, json, actualizado_en)
VALUES ($id, $orden, $codigo, $nombre, $json, $act)
ON CONFLICT(id) DO UPDATE SET
    sort_order    = excluded.sort_order,
    codigo        = excluded.codigo,
    nombre        = excluded.nombre,
    json          = excluded.json,
    actualizado_en = excluded.actualizado_en;
""";
        // Registers each named parameter once, from the first set or as placeholders when the list
        // is empty, so that $orden can be added beside them; inside the loop AddParameters only
        // overwrites values.
        AddParameters(cmd, lista.Count > 0 ? lista[0] : null);
        var orden = cmd.Parameters.Add("$orden", SqliteType.Integer);
        for (var i = 0; i < lista.Count; i++)
        {
            AddParameters(cmd, lista[i]);
            // The position in the filtered list becomes sort_order, e.g. three sets get 0, 1 and
            // 2; if an id repeats, the later entry's data and position win.
            orden.Value = i;
            cmd.ExecuteNonQuery();
        }

        // Runs on the same connection and transaction with the kept ids, so its changes commit or
        // roll back together with the upserts.
        SqliteStoreHelpers.DeleteMissingKeys(
            conn, tx, "conjuntos_electricos", "id", lista.Select(c => c.Id));
        tx.Commit();
    }

    private static void AddParameters(SqliteCommand cmd, ConjuntoElectricoRow? conjunto)
    {
        void Set(string name, object value)
        {
            // Reusing an existing parameter lets SaveAll run one command once per set with a
            // single parameter set.
            if (cmd.Parameters.Contains(name))
                cmd.Parameters[name].Value = value;
            else
                cmd.Parameters.AddWithValue(name, value);
        }

        Set("$id", conjunto?.Id ?? "");
        Set("$codigo", conjunto?.Codigo ?? "");
        Set("$nombre", conjunto?.Nombre ?? "");
        // The whole row is serialized into $json, and that is the only column GetAll reads back; a
        // null set writes "{}".
        Set("$json", conjunto is null
            ? "{}"
            : JsonSerializer.Serialize(conjunto, SqliteStoreHelpers.JsonOptions));
        Set("$act", AppClock.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// API estática de conveniencia para services y tests: Load/Save envolviendo el store
    /// indicado (sin él, el de la ruta predeterminada).
    /// </summary>
    public static IReadOnlyList<ConjuntoElectricoRow> TryGetAll(IConjuntoTemplateStore? store = null)
    {
        // Without a store, each call builds a new default-path instance, so any test override
        // active at that moment applies; any exception yields an empty list.
        try { return (store ?? new ConjuntoTemplateStore()).GetAll(); }
        catch { return Array.Empty<ConjuntoElectricoRow>(); }
    }

    public static bool TrySave(ConjuntoElectricoRow conjunto, IConjuntoTemplateStore? store = null)
    {
        // Returns false on any exception; a null set returns true because Save ignores it.
        try { (store ?? new ConjuntoTemplateStore()).Save(conjunto); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Combina la biblioteca guardada con los conjuntos del ViewModel sin duplicar IDs.
    /// </summary>
    public static List<ConjuntoElectricoRow> Combinar(
        IReadOnlyList<ConjuntoElectricoRow> biblioteca,
        IEnumerable<ConjuntoElectricoRow> sesion)
    {
        var lista = new List<ConjuntoElectricoRow>();
        // Ids compare case-insensitively and the library is added first, so with "A1" stored and
        // "a1" in the session only the stored set remains; repeated ids within either list are
        // dropped too.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in biblioteca ?? Array.Empty<ConjuntoElectricoRow>())
        {
            if (c is not null && ids.Add(c.Id)) lista.Add(c);
        }
        foreach (var c in sesion ?? Array.Empty<ConjuntoElectricoRow>())
        {
            if (c is not null && ids.Add(c.Id)) lista.Add(c);
        }
        return lista;
    }

    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        var cn = new SqliteConnection($"Data Source={databasePath}");
        try
        {
            cn.Open();
            if (!tableEnsured)
            {
                EnsureTable(cn);
                tableEnsured = true;
            }
            return cn;
        }
        catch
        {
            // The caller owns the returned connection; it is disposed here only when opening or
            // table creation fails.
            cn.Dispose();
            throw;
        }
    }

    private static void EnsureTable(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS conjuntos_electricos (
    id             TEXT PRIMARY KEY,
    sort_order     INTEGER NOT NULL DEFAULT 0,
    codigo         TEXT NOT NULL DEFAULT '',
    nombre         TEXT NOT NULL DEFAULT '',
    json           TEXT NOT NULL DEFAULT '{}',
    actualizado_en TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_conjuntos_globales_nombre ON conjuntos_electricos(nombre COLLATE NOCASE);
""";
        cmd.ExecuteNonQuery();
    }

    private static string GetDefaultDatabasePath()
    {
        if (!string.IsNullOrWhiteSpace(databasePathOverride))
            return databasePathOverride!;

        return ProductPaths.PriceBankDatabaseFile();
    }

    private sealed class DatabasePathScope : IDisposable
    {
        private readonly string? previous;
        public DatabasePathScope(string? previous) => this.previous = previous;
        /// <summary>
        /// Puts back the value captured when the scope was created.
        /// </summary>
        public void Dispose() => databasePathOverride = previous;
    }
}
