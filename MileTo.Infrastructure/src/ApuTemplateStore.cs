/*
 * Keeps APU template rows in a SQLite table and reads, searches, upserts and deletes them by id.
 * Every public call opens its own connection through Open and disposes it when done, and the first
 * successful open of an instance also creates the table and index. Search loads the full list
 * through GetAll and filters it in memory. The database path is fixed at construction and comes
 * from the argument, else from a static test override, else from the default path.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

/// <summary>
/// Biblioteca de plantillas de APU (análisis de precios unitarios) globales por empresa.
/// Persistido en SQLite local. Las plantillas se copian en cada proyecto al aplicar.
/// </summary>
public sealed class ApuTemplateStore : IApuTemplateStore
{
    /// <summary>
    /// Static, so every instance of this class shares it, but only constructors that get no path
    /// read it; changing it does not move stores that already exist.
    /// </summary>
    private static string? databasePathOverride;
    private readonly string databasePath;
    /// <summary>
    /// Set per instance and only after EnsureTable succeeds, so a failed table creation is tried
    /// again on the next call.
    /// </summary>
    private bool tableEnsured;

    public ApuTemplateStore(string? databasePath = null)
    {
        this.databasePath = string.IsNullOrWhiteSpace(databasePath)
            ? GetDefaultDatabasePath()
            : databasePath;
    }

    public string DatabasePath => databasePath;

    public static IDisposable UseDatabasePathForTests(string path)
    {
        // The scope keeps the previous value and puts it back on dispose, so nested scopes unwind
        // correctly only when they are disposed in reverse order.
        var previous = databasePathOverride;
        databasePathOverride = path;
        return new DatabasePathScope(previous);
    }

    public IReadOnlyList<ApuTemplateRow> GetAll()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id, nombre, categoria, descripcion, unidad, json_recursos, creado_en, actualizado_en
FROM apu_templates ORDER BY categoria, nombre;
""";
        return ReadAll(cmd);
    }

    public IReadOnlyList<ApuTemplateRow> Search(string text)
    {
        // Null or whitespace-only text, e.g. "  ", trims to empty and returns the unfiltered list.
        var q = (text ?? "").Trim();
        if (string.IsNullOrEmpty(q)) return GetAll();

        // The query is normalized once, and each row's name, category and description are
        // normalized per row before an ordinal substring test; the results keep GetAll's order.
        var normalizedQuery = SearchTextNormalizer.Normalize(q);
        return GetAll()
            .Where(t =>
                SearchTextNormalizer.Normalize(t.Nombre).Contains(normalizedQuery) ||
                SearchTextNormalizer.Normalize(t.Categoria).Contains(normalizedQuery) ||
                SearchTextNormalizer.Normalize(t.Descripcion).Contains(normalizedQuery))
            .ToList();
    }

    public void Save(ApuTemplateRow t)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();

        cmd.Transaction = tx;
        // Only actualizado_en takes this time. On conflict creado_en is left out of the update
        // list, so an existing row keeps its first creation timestamp and $creado matters only for
        // new ids.
        var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        cmd.CommandText = """
INSERT INTO apu_templates (id, nombre, categoria, descripcion, unidad, json_recursos, creado_en, actualizado_en)
VALUES ($id, $nombre, $categoria, $descripcion, $unidad, $json, $creado, $act)
ON CONFLICT(id) DO UPDATE SET
    nombre        = excluded.nombre,
    categoria     = excluded.categoria,
    descripcion   = excluded.descripcion,
    unidad        = excluded.unidad,
    json_recursos = excluded.json_recursos,
    actualizado_en = excluded.actualizado_en;
""";
        cmd.Parameters.AddWithValue("$id", t.Id);
        cmd.Parameters.AddWithValue("$nombre", t.Nombre ?? "");
        cmd.Parameters.AddWithValue("$categoria", t.Categoria ?? "");
        cmd.Parameters.AddWithValue("$descripcion", t.Descripcion ?? "");
        cmd.Parameters.AddWithValue("$unidad", t.Unidad ?? "");
        // Null or empty resources are stored as "[]", matching the column default.
        cmd.Parameters.AddWithValue("$json", string.IsNullOrEmpty(t.JsonRecursos) ? "[]" : t.JsonRecursos);
        cmd.Parameters.AddWithValue("$creado", t.CreadoEn.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$act", now);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    public void Delete(string id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM apu_templates WHERE id = $id;";
        // A null id becomes "", so only a row with an empty id could match; an unknown id deletes
        // nothing.
        cmd.Parameters.AddWithValue("$id", id ?? "");
        cmd.ExecuteNonQuery();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private SqliteConnection Open()
    {
        // The parent folder is created before connecting, because SQLite creates the file but not
        // its directory.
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
            // If opening or table creation fails, the connection is disposed before rethrowing; on
            // success the caller owns the connection and must dispose it.
            cn.Dispose();
            throw;
        }
    }

    private static void EnsureTable(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS apu_templates (
    id            TEXT PRIMARY KEY,
    nombre        TEXT NOT NULL DEFAULT '',
    categoria     TEXT NOT NULL DEFAULT '',
    descripcion   TEXT NOT NULL DEFAULT '',
    unidad        TEXT NOT NULL DEFAULT '',
    json_recursos TEXT NOT NULL DEFAULT '[]',
    creado_en     TEXT NOT NULL DEFAULT '',
    actualizado_en TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_apu_templates_cat ON apu_templates(categoria COLLATE NOCASE);
""";
        cmd.ExecuteNonQuery();
    }

    private static List<ApuTemplateRow> ReadAll(SqliteCommand cmd)
    {
        var list = new List<ApuTemplateRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Ordinals 0–7 follow the column order of the SELECT in GetAll, so changing that list
            // means changing these indexes. NULL text becomes "" or "[]", and a NULL date becomes
            // the current UTC time.
            list.Add(new ApuTemplateRow
            {
                Id            = r.GetString(0),
                Nombre        = r.IsDBNull(1) ? "" : r.GetString(1),
                Categoria     = r.IsDBNull(2) ? "" : r.GetString(2),
                Descripcion   = r.IsDBNull(3) ? "" : r.GetString(3),
                Unidad        = r.IsDBNull(4) ? "" : r.GetString(4),
                JsonRecursos  = r.IsDBNull(5) ? "[]" : r.GetString(5),
                CreadoEn      = r.IsDBNull(6) ? DateTime.UtcNow : ParseDate(r.GetString(6)),
                ActualizadoEn = r.IsDBNull(7) ? DateTime.UtcNow : ParseDate(r.GetString(7)),
            });
        }
        return list;
    }

    /// <summary>
    /// RoundtripKind keeps the Kind written by the "o" format, so "...Z" parses as Utc; text that
    /// fails to parse becomes the current UTC time instead of throwing.
    /// </summary>
    private static DateTime ParseDate(string s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d : DateTime.UtcNow;

    private static string GetDefaultDatabasePath()
    {
        // An override set through UseDatabasePathForTests takes priority over the product default.
        if (!string.IsNullOrWhiteSpace(databasePathOverride))
            return databasePathOverride!;

        return ProductPaths.PriceBankDatabaseFile();
    }

    private sealed class DatabasePathScope : IDisposable
    {
        private readonly string? previous;
        public DatabasePathScope(string? previous) => this.previous = previous;
        /// <summary>
        /// Puts back the value captured when the scope was created, even if that value was null.
        /// </summary>
        public void Dispose() => databasePathOverride = previous;
    }
}
