/*
 * Stores price-bank rows in a local SQLite file and serves lookups, searches and bulk edits over
 * them. Every public call opens its own connection through Open, which creates the folder, falls
 * back once to a temp database when opening fails, and runs EnsureSchema so the table, its FTS5
 * mirror and all columns exist before any query. Reads go through SelectColumns and Map in one
 * fixed column order. Writes run inside a transaction, go through UpsertCore for inserts and
 * updates, and clear the shared allEntriesCache only after commit. Search prefers the FTS5 index
 * and drops to an in-memory text filter over GetAll when the query reduces to nothing or SQLite
 * rejects it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MileTo.Infrastructure;

public sealed class PriceBankStore : IPriceBankStore
{
    /// <summary>
    /// Highest schema step EnsureSchema knows. A database whose user_version is already at or above
    /// it skips every migration block and only gets the missing-column check, so raising it needs a
    /// matching migration block.
    /// </summary>
    public const int LatestSchemaVersion = 6;
 private readonly string databasePath;

 /// <summary>
 /// Column list shared by GetAll and GetByCodigo. Map reads by position, so this order must stay in
 /// step with its indexes 0 to 19 and with the explicit list in Search; orden is stored but not
 /// selected.
 /// </summary>
 private const string SelectColumns =
 "codigo, descripcion, unidad, categoria, mat_uf, mo_uf, moneda, proveedor, marca, fecha_precio, origen_precio, "
 + "proyecto_origen, actualizado_en, mat_clp, mo_clp, rendimiento_dh, dia_pareja, mo_formula_tipo, mo_porcentaje_material, mo_factor_base";

 public PriceBankStore(string? databasePath = null)
 {
 // A null or blank path resolves to the product default here. An explicit path only has its folder
 // created, and any failure there is thrown to the caller rather than redirected.
 this.databasePath = ResolveDatabasePath(databasePath);
 }

 /// <summary>
 /// Resolved once in the constructor. Open may still land on the temp fallback for a given
 /// connection without changing this value.
 /// </summary>
 public string DatabasePath => databasePath;
/// <summary>
/// Any of these characters makes BuildFtsQuery quote the token, and they are stripped from the
/// token's ends before quoting.
/// </summary>
private static readonly char[] FtsSpecialChars = { '"', '*', '^', '{', '}', '\\', '-', '+', '(', ')', ':', '/', '.', '[', ']', ',', ';' };
/// <summary>
/// Column name and ALTER statement pairs that EnsureRequiredColumns replays for any column absent
/// from price_bank. The defaults match the v3 to v6 migrations, including 2.5 for
/// mo_porcentaje_material.
/// </summary>
private static readonly (string ColumnName, string DdlStatement)[] RequiredPriceBankColumns =
{
    ("mat_clp", "ALTER TABLE price_bank ADD COLUMN mat_clp REAL NOT NULL DEFAULT 0"),
    ("mo_clp", "ALTER TABLE price_bank ADD COLUMN mo_clp REAL NOT NULL DEFAULT 0"),
    ("orden", "ALTER TABLE price_bank ADD COLUMN orden INTEGER NOT NULL DEFAULT 0"),
    ("rendimiento_dh", "ALTER TABLE price_bank ADD COLUMN rendimiento_dh REAL NOT NULL DEFAULT 0"),
    ("dia_pareja", "ALTER TABLE price_bank ADD COLUMN dia_pareja REAL NOT NULL DEFAULT 0"),
    ("mo_formula_tipo", "ALTER TABLE price_bank ADD COLUMN mo_formula_tipo TEXT NOT NULL DEFAULT ''"),
    ("mo_porcentaje_material", "ALTER TABLE price_bank ADD COLUMN mo_porcentaje_material REAL NOT NULL DEFAULT 2.5"),
    ("mo_factor_base", "ALTER TABLE price_bank ADD COLUMN mo_factor_base REAL NOT NULL DEFAULT 0")
};

    /// <summary>
    ///     Cache en memoria de <see cref="GetAll"/>. Se invalida en todas las operaciones
    ///     de escritura (Upsert, Delete, DeleteAll, DeleteByOrigen, UpsertMany).
    /// </summary>
    private List<PriceBankEntry>? allEntriesCache;

    public IReadOnlyList<PriceBankEntry> GetAll()
    {
        // The cached list itself is returned, so every caller shares one instance until the next
        // committed write clears it.
        if (allEntriesCache is not null)
            return allEntriesCache;

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ordered by orden, then by rowid for ties, such as rows that all still carry the default
        // orden 0.
        cmd.CommandText =
            $"SELECT {SelectColumns} FROM price_bank ORDER BY orden ASC, rowid ASC;";
        allEntriesCache = ReadAll(cmd);
        return allEntriesCache;
    }

 public PriceBankEntry? GetByCodigo(string codigo)
 {
 // UpsertCore stores codes trimmed and upper-cased, so the lookup key is normalized the same way.
 // Null or blank input yields null without touching the database.
 string normalizedCode = (codigo ?? "").Trim().ToUpperInvariant();
 if (normalizedCode.Length == 0) return null;
 // When GetAll has filled the cache, the match is served from memory. Otherwise a single-row query
 // runs and the cache stays empty.
 if (allEntriesCache is not null)
 {
        return allEntriesCache.FirstOrDefault(e => string.Equals(e.Codigo, normalizedCode, StringComparison.OrdinalIgnoreCase));
 }

 using var conn = Open();
 using var cmd = conn.CreateCommand();
 cmd.CommandText =
 $"SELECT {SelectColumns} FROM price_bank WHERE codigo = $c;";
 cmd.Parameters.AddWithValue("$c", normalizedCode);
 using var reader = cmd.ExecuteReader();
 // codigo is the primary key, so at most one row is read.
 return reader.Read() ? Map(reader) : null;
 }

 public IReadOnlyList<PriceBankEntry> Search(string text)
 {
 string normalizedQuery = (text ?? "").Trim();
 // An empty or whitespace query returns the full ordered list, possibly the cached one.
 if (normalizedQuery.Length == 0) return GetAll();

 // Opening the connection first also runs EnsureSchema, so price_bank_fts exists by the time MATCH
 // runs.
 using var conn = Open();
 try
 {
            string ftsQuery = BuildFtsQuery(normalizedQuery);
            // When every token reduces to nothing, as with the input '--', there is no FTS
            // expression, so the in-memory substring filter runs instead.
            if (string.IsNullOrWhiteSpace(ftsQuery))
                return FilterByNormalizedText(GetAll(), normalizedQuery);

            using var cmd = conn.CreateCommand();
            // Joins on rowid because the FTS5 table is external-content over price_bank. The
            // column list repeats SelectColumns with a p. prefix, so Map reads the same positions.
            cmd.CommandText =
                "SELECT p.codigo, p.descripcion, p.unidad, p.categoria, p.mat_uf, p.mo_uf, p.moneda, p.proveedor, p.marca, p.fecha_precio, p.origen_precio, p.proyecto_origen, p.actualizado_en, p.mat_clp, p.mo_clp, p.rendimiento_dh, p.dia_pareja, p.mo_formula_tipo, p.mo_porcentaje_material, p.mo_factor_base\n" +
                "FROM price_bank p\n" +
                "JOIN price_bank_fts f ON p.rowid = f.rowid\n" +
                "WHERE price_bank_fts MATCH $q\n" +
                "ORDER BY p.orden ASC, p.rowid ASC;";
            cmd.Parameters.AddWithValue("$q", ftsQuery);
            return ReadAll(cmd);
 }
 catch (SqliteException ex)
 {
 // Any SqliteException from the MATCH is logged and answered with the in-memory filter over all
 // rows, keeping the same ordering as GetAll.
 AppLog.Warning("BancoPrecios", $"FTS5 search failed for '{normalizedQuery}'; falling back to LIKE scan", ex);
 return FilterByNormalizedText(GetAll(), normalizedQuery);
 }
 }

    internal static List<PriceBankEntry> FilterByNormalizedText(IEnumerable<PriceBankEntry> entries, string query)
    {
        // The query and each entry's codigo, descripcion and categoria all pass through
        // SearchTextNormalizer before a substring test. The result keeps the input order and
        // matches anywhere in those three fields.
        string normalizedQuery = SearchTextNormalizer.Normalize(query);
        return entries.Where(e =>
            SearchTextNormalizer.Normalize(e.Codigo).Contains(normalizedQuery)
            || SearchTextNormalizer.Normalize(e.Descripcion).Contains(normalizedQuery)
            || SearchTextNormalizer.Normalize(e.Categoria).Contains(normalizedQuery)
        ).ToList();
    }

    /// <summary>
    ///     Convierte el texto libre del usuario en una consulta FTS5 válida:
    ///     a cada token se le añade un comodín de prefijo,
    ///     de modo que <c>fijacion</c> también encuentra <c>fijación</c>
    ///     (normalizado a <c>fijacion</c> por el tokenizador).
    ///     Tokens con guiones (corta-metal, 3-MT, etc.) disparan error de sintaxis en FTS5
    ///     porque el parser los interpreta como operador de exclusión.
    ///     Los tokens con caracteres especiales se envuelven en comillas y se limpian
    ///     esos caracteres de los extremos.
    /// </summary>
    private static string BuildFtsQuery(string input)
    {
        // Splits only on spaces. Each kept token becomes a prefix term, and terms are joined by a
        // space, which FTS5 reads as AND. Example: 'corta-metal tubo' gives '"corta-metal"*
        // tubo*'.
        var tokens = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        foreach (var token in tokens)
        {
            bool hasSpecial = token.IndexOfAny(FtsSpecialChars) >= 0;
            if (hasSpecial)
            {
                // Only the ends are trimmed, so an inner hyphen survives and is made harmless by
                // the surrounding quotes. Example: '(3)' becomes '"3"*'.
                string cleaned = token.Trim().Trim(FtsSpecialChars);
                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    // When trimming left nothing, only the letters and digits of the raw token are
                    // kept. If that is empty too, the token is dropped.
                    var sanitized = new System.Text.StringBuilder();
                    foreach (char c in token)
                    {
                        if (char.IsLetterOrDigit(c)) sanitized.Append(c);
                    }
                    cleaned = sanitized.ToString();
                }
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    if (sb.Length > 0) sb.Append(' ');
                    // Embedded double quotes are doubled, which is how an FTS5 string escapes
                    // them.
                    sb.Append('"').Append(cleaned.Replace("\"", "\"\"")).Append('"').Append('*');
                }
            }
            else
            {
                if (sb.Length > 0) sb.Append(' ');
                // Tokens without any of FtsSpecialChars are appended unchanged with a trailing
                // prefix wildcard.
                sb.Append(token).Append('*');
            }
        }
        // The result may be empty, which Search treats as the signal to use the in-memory filter.
        return sb.ToString();
    }

 public void Upsert(PriceBankEntry entry)
 {
 // A null entry is ignored silently. The single upsert passes no orden, so UpsertCore keeps an
 // existing row's position or places a new row after the current maximum.
 if (entry is null) return;
 using var conn = Open();
 using var tx = conn.BeginTransaction();
 // The cache is cleared only after commit, so a rolled-back write leaves the cached rows matching
 // the database.
 try { UpsertCore(conn, tx, entry, null); tx.Commit(); allEntriesCache = null; }
 catch (Exception ex)
 {
 AppLog.Error("BancoPrecios", $"Falló el upsert del código '{entry.Codigo}'", ex);
 tx.Rollback();
 throw;
 }
 }

 public bool Delete(string codigo)
 {
 string normalizedCode = (codigo ?? "").Trim().ToUpperInvariant();
 // Uses the same trim and upper-case normalization as GetByCodigo. A blank code returns false
 // without opening a connection.
 if (normalizedCode.Length == 0) return false;
 using var conn = Open();
 using var tx = conn.BeginTransaction();
 try
 {
 using var cmd = conn.CreateCommand();
 cmd.Transaction = tx;
 cmd.CommandText = "DELETE FROM price_bank WHERE codigo = $codigo;";
 cmd.Parameters.AddWithValue("$codigo", normalizedCode);
 var affected = cmd.ExecuteNonQuery();
 tx.Commit();
 allEntriesCache = null;
 // True only if a row with that code existed. The delete trigger also removes the row from
 // price_bank_fts.
 return affected > 0;
 }
 catch (Exception ex)
 {
 AppLog.Error("BancoPrecios", $"Falló la eliminación del código '{normalizedCode}'", ex);
 tx.Rollback();
 throw;
 }
 }

 public int DeleteAll()
 {
 using var conn = Open();
 using var tx = conn.BeginTransaction();
 try
 {
 using var cmd = conn.CreateCommand();
 cmd.Transaction = tx;
 cmd.CommandText = "DELETE FROM price_bank;";
 // Returns the number of rows removed, while the delete trigger empties the FTS mirror row by row.
 var rowsAffected = cmd.ExecuteNonQuery();
 tx.Commit();
 allEntriesCache = null;
 return rowsAffected;
 }
 catch (Exception ex)
 {
 AppLog.Error("BancoPrecios", "Falló vaciar el banco de precios; se revierte la transacción", ex);
 tx.Rollback();
 throw;
 }
 }

 public int DeleteByOrigen(string origen)
 {
 // A blank origen removes nothing and returns 0. The match on origen_precio is exact, so for
 // entries saved without an origin it must equal the 'Banco de precios' that UpsertCore stores.
 if (string.IsNullOrWhiteSpace(origen)) return 0;
 using var conn = Open();
 using var tx = conn.BeginTransaction();
 try
 {
 using var cmd = conn.CreateCommand();
 cmd.Transaction = tx;
 cmd.CommandText = "DELETE FROM price_bank WHERE origen_precio = @origen;";
 cmd.Parameters.AddWithValue("@origen", origen);
 var rowsAffected = cmd.ExecuteNonQuery();
 tx.Commit();
 allEntriesCache = null;
 return rowsAffected;
 }
 catch (Exception ex)
 {
 AppLog.Error("BancoPrecios", $"Falló al eliminar entradas con origen '{origen}'", ex);
 tx.Rollback();
 throw;
 }
 }

 public int UpsertMany(IEnumerable<PriceBankEntry> entries)
 {
 if (entries is null) return 0;
 using var conn = Open();
 using var tx = conn.BeginTransaction();
 int count = 0;
 try
 {
 // Obtener el siguiente orden disponible
 int nextOrden = NextOrden(conn, tx);
 foreach (var e in entries)
 {
 // Null entries and blank codes are skipped without error and are not counted.
 if (e is null || string.IsNullOrWhiteSpace(e.Codigo)) continue;
 UpsertCore(conn, tx, e, nextOrden++);
 count++;
 }
 // All or nothing: one failing row rolls back every earlier row of the batch.
 tx.Commit();
 allEntriesCache = null;
 return count;
 }
 catch (Exception ex)
 {
 AppLog.Error("BancoPrecios", "Falló el upsert masivo de precios; se revierte la transacción", ex);
 tx.Rollback();
 throw;
 }
 }

    private static int NextOrden(SqliteConnection cn, SqliteTransaction tx)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        // COALESCE makes an empty table start at 1. The read runs inside the caller's transaction,
        // so numbering starts from that transaction's view.
        cmd.CommandText = "SELECT COALESCE(MAX(orden), 0) + 1 FROM price_bank;";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

 public int Count()
 {
 using var conn = Open();
 using var cmd = conn.CreateCommand();
 cmd.CommandText = "SELECT COUNT(*) FROM price_bank;";
 return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
 }

 public bool HasFtsIndex()
 {
 using var conn = Open();
 using var cmd = conn.CreateCommand();
 // Looks for the virtual table by name in sqlite_master. Open has already run EnsureSchema, so
 // this reflects the migrated database.
 cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='price_bank_fts';";
 return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
 }

 public void RebuildFtsIndex()
 {
 using var conn = Open();
 using var cmd = conn.CreateCommand();
 // FTS5's 'rebuild' command repopulates the external-content index from price_bank, resyncing the
 // two if they have drifted.
 cmd.CommandText = "INSERT INTO price_bank_fts(price_bank_fts) VALUES('rebuild');";
 cmd.ExecuteNonQuery();
 }

 public int SeedIfEmpty(IEnumerable<PriceBankEntry> entries)
 {
 if (entries is null) return 0;
 // Seeding happens only on an empty table. The count and the insert use separate connections, and
 // the return value is UpsertMany's accepted-entry count.
 if (Count() > 0) return 0;
 return UpsertMany(entries);
 }

    /// <summary>
    /// Runs one INSERT ... ON CONFLICT(codigo) on the caller's transaction. orden comes from
    /// COALESCE: the given value, else the existing row's orden, else max plus one; on conflict it
    /// is overwritten only when a value was passed. Example: updating code X at orden 3 with no
    /// orden keeps 3, and inserting new code Y when the max is 7 gives 8.
    /// </summary>
    private void UpsertCore(SqliteConnection cn, SqliteTransaction tx, PriceBankEntry entry, int? orden)
    {
 using var cmd = cn.CreateCommand();
 cmd.Transaction = tx;
 cmd.CommandText =
 @"INSERT INTO price_bank (codigo, descripcion, unidad, categoria, mat_uf, mo_uf, moneda, proveedor, marca, fecha_precio, origen_precio, proyecto_origen, actualizado_en, mat_clp, mo_clp, rendimiento_dh, dia_pareja, mo_formula_tipo, mo_porcentaje_material, mo_factor_base, orden)
VALUES ($codigo, $descripcion, $unidad, $categoria, $mat, $mo, $moneda, $proveedor, $marca, $fecha, $origen, $proyecto, $actualizado, $matclp, $moclp, $rend, $pareja, $formulamo, $pormo, $factorbase,
    COALESCE($orden, (SELECT orden FROM price_bank WHERE codigo = $codigo), (SELECT COALESCE(MAX(orden), 0) + 1 FROM price_bank)))
ON CONFLICT(codigo) DO UPDATE SET
    descripcion = excluded.descripcion,
    unidad = excluded.unidad,
    categoria = excluded.categoria,
    mat_uf = excluded.mat_uf,
    mo_uf = excluded.mo_uf,
    moneda = excluded.moneda,
    proveedor = excluded.proveedor,
    marca = excluded.marca,
    fecha_precio = excluded.fecha_precio,
    origen_precio = excluded.origen_precio,
    proyecto_origen = excluded.proyecto_origen,
    actualizado_en = excluded.actualizado_en,
    mat_clp = excluded.mat_clp,
    mo_clp = excluded.mo_clp,
    rendimiento_dh = excluded.rendimiento_dh,
    dia_pareja = excluded.dia_pareja,
    mo_formula_tipo = excluded.mo_formula_tipo,
    mo_porcentaje_material = excluded.mo_porcentaje_material,
    mo_factor_base = excluded.mo_factor_base,
    orden = CASE WHEN $orden IS NOT NULL THEN excluded.orden ELSE price_bank.orden END;";
 // The key is trimmed and upper-cased here, matching the normalization in GetByCodigo and Delete.
 cmd.Parameters.AddWithValue("$codigo", (entry.Codigo ?? "").Trim().ToUpperInvariant());
 cmd.Parameters.AddWithValue("$descripcion", entry.Descripcion ?? "");
 cmd.Parameters.AddWithValue("$unidad", entry.Unidad ?? "");
 cmd.Parameters.AddWithValue("$categoria", entry.Categoria ?? "");
 cmd.Parameters.AddWithValue("$mat", entry.MatUf);
 cmd.Parameters.AddWithValue("$mo", entry.MoUf);
 cmd.Parameters.AddWithValue("$matclp", entry.MatClp);
 cmd.Parameters.AddWithValue("$moclp", entry.MoClp);
 cmd.Parameters.AddWithValue("$rend", entry.RendimientoDh);
 cmd.Parameters.AddWithValue("$pareja", entry.DiaXPareja);
 cmd.Parameters.AddWithValue("$formulamo", entry.MoFormulaTipo ?? "");
 cmd.Parameters.AddWithValue("$pormo", entry.MoPorcentajeMaterial);
 cmd.Parameters.AddWithValue("$factorbase", entry.MoFactorBase);
 // A blank currency is stored as 'CLP' and a blank origin as 'Banco de precios'. Other null text
 // fields become '' rather than NULL to satisfy the NOT NULL columns.
 cmd.Parameters.AddWithValue("$moneda", string.IsNullOrWhiteSpace(entry.MonedaPrecio) ? "CLP" : entry.MonedaPrecio);
 cmd.Parameters.AddWithValue("$proveedor", entry.Proveedor ?? "");
 cmd.Parameters.AddWithValue("$marca", entry.Marca ?? "");
 // Dates are written in round-trip 'o' format so that ReadDate can restore their kind.
 cmd.Parameters.AddWithValue("$fecha", entry.FechaPrecio.ToString("o", CultureInfo.InvariantCulture));
 cmd.Parameters.AddWithValue("$origen", string.IsNullOrWhiteSpace(entry.OrigenPrecio)
 ? "Banco de precios"
 : entry.OrigenPrecio);
 cmd.Parameters.AddWithValue("$proyecto", entry.ProyectoOrigen ?? "");
 // actualizado_en is stamped from AppClock at write time; entry.ActualizadoEn is not written.
 cmd.Parameters.AddWithValue("$actualizado", AppClock.Now.ToString("o", CultureInfo.InvariantCulture));
 // A null orden becomes SQL NULL, which lets the COALESCE and CASE in the statement keep or derive
 // the position.
 cmd.Parameters.AddWithValue("$orden", orden ?? (object)DBNull.Value);
 cmd.ExecuteNonQuery();
 }

 private static List<PriceBankEntry> ReadAll(SqliteCommand cmd)
 {
 var list = new List<PriceBankEntry>();
 using var reader = cmd.ExecuteReader();
 while (reader.Read()) list.Add(Map(reader));
 return list;
 }

 /// <summary>
 /// Reads by ordinal in SelectColumns order: NULLs become '' for text, 0 for numbers and
 /// DateTime.MinValue for dates. Column 19 is guarded by FieldCount, so mo_factor_base defaults to
 /// 0 when it is absent.
 /// </summary>
 private static PriceBankEntry Map(SqliteDataReader r) => new()
{
    Codigo = ReadText(r, 0),
    Descripcion = ReadText(r, 1),
    Unidad = ReadText(r, 2),
    Categoria = ReadText(r, 3),
    MatUf = ReadDecimal(r, 4),
    MoUf = ReadDecimal(r, 5),
    MonedaPrecio = ReadText(r, 6),
    Proveedor = ReadText(r, 7),
    Marca = ReadText(r, 8),
    FechaPrecio = ReadDate(r, 9),
    OrigenPrecio = ReadText(r, 10),
    ProyectoOrigen = ReadText(r, 11),
    ActualizadoEn = ReadDate(r, 12),
    MatClp = ReadDecimal(r, 13),
    MoClp = ReadDecimal(r, 14),
    RendimientoDh = ReadDecimal(r, 15),
    DiaXPareja = ReadDecimal(r, 16),
    MoFormulaTipo = ReadText(r, 17),
    MoPorcentajeMaterial = ReadDecimal(r, 18),
    MoFactorBase = r.FieldCount > 19 ? ReadDecimal(r, 19) : 0
};

    /// <summary>
    /// Every call opens a fresh connection against the configured path with one fallback allowed,
    /// and callers dispose it with using.
    /// </summary>
    private SqliteConnection Open() => OpenWithFallback(DatabasePath, true);

    /// <summary>
    /// On SQLite error code 14, or on access or IO errors, it retries once against the temp
    /// fallback path with allowFallback false, so a second failure propagates. The fallback applies
    /// to that connection only and is not stored in databasePath.
    /// </summary>
    private static SqliteConnection OpenWithFallback(string path, bool allowFallback)
    {
        try
        {
            // The folder is created first, then EnsureSchema runs on every new connection, so
            // callers never see an unmigrated file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var cn = new SqliteConnection("Data Source=" + path);
            cn.Open();
            EnsureSchema(cn);
            return cn;
        }
        catch (SqliteException ex) when (allowFallback && ex.SqliteErrorCode == 14)
        {
            return OpenWithFallback(CreateTempFallbackDatabasePath(ex), false);
        }
        catch (UnauthorizedAccessException ex) when (allowFallback)
        {
            return OpenWithFallback(CreateTempFallbackDatabasePath(ex), false);
        }
        catch (IOException ex) when (allowFallback)
        {
            return OpenWithFallback(CreateTempFallbackDatabasePath(ex), false);
        }
    }

    private static string ResolveDatabasePath(string? databasePath)
    {
        // Explicit paths get no fallback, so a folder error is thrown. Only the default path is
        // redirected to the temp file on access or IO errors.
        if (!string.IsNullOrWhiteSpace(databasePath))
        {
            EnsureDirectoryOrThrow(databasePath);
            return databasePath!;
        }

        string defaultPath = GetDefaultDatabasePath();
        try
        {
            EnsureDirectoryOrThrow(defaultPath);
            return defaultPath;
        }
        catch (UnauthorizedAccessException ex)
        {
            return CreateTempFallbackDatabasePath(ex);
        }
        catch (IOException ex)
        {
            return CreateTempFallbackDatabasePath(ex);
        }
    }

    private static void EnsureDirectoryOrThrow(string path)
    {
        string? dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and in that case nothing is created.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    private static string CreateTempFallbackDatabasePath(Exception ex)
    {
        // Every fallback points at the same file, so repeated failures share one temp database.
        // Each call logs a warning with the cause.
        string fallbackDir = Path.Combine(Path.GetTempPath(), "MileTo", "PriceBank");
        Directory.CreateDirectory(fallbackDir);
        AppLog.Warning("BancoPrecios", $"No se pudo usar la base de precios principal; se usará '{fallbackDir}'.", ex);
        return Path.Combine(fallbackDir, "banco_precios.db");
    }

    private static string GetDefaultDatabasePath()
        => ProductPaths.PriceBankDatabaseFile();

    /// <summary>
    ///     Esquema versionado vía PRAGMA user_version. Cada migración corre si
    ///     la versión actual &lt; N y se invoca por orden. Permite actualizaciones de la aplicación
    ///     sin pérdida de datos.
    /// </summary>
    private static void EnsureSchema(SqliteConnection cn)
    {
        using (var v = cn.CreateCommand())
        {
            v.CommandText = "PRAGMA user_version;";
 // user_version is read once, and every block below compares against this value. Example: a
 // database at version 3 runs the v4, v5 and v6 steps in that order within this call.
 int version = Convert.ToInt32(v.ExecuteScalar(), CultureInfo.InvariantCulture);
 if (version >= LatestSchemaVersion)
 {
 EnsureRequiredColumns(cn);
 return;
 }

 // ── v0 → v1: tabla base ─────────────────────────────────────────────────
 if (version < 1)
 {
 // Each step runs in its own transaction and sets user_version inside it. A failure rolls back
 // only that step and leaves the version at the last completed one, so the next Open retries from
 // there.
 using var tx = cn.BeginTransaction();
 try
 {
 Execute(cn, tx, @"CREATE TABLE IF NOT EXISTS price_bank (
    codigo TEXT PRIMARY KEY,
    descripcion TEXT NOT NULL DEFAULT '',
    unidad TEXT NOT NULL DEFAULT '',
    categoria TEXT NOT NULL DEFAULT '',
    mat_uf REAL NOT NULL DEFAULT 0,
    mo_uf REAL NOT NULL DEFAULT 0,
    moneda TEXT NOT NULL DEFAULT 'CLP',
    proveedor TEXT NOT NULL DEFAULT '',
    marca TEXT NOT NULL DEFAULT '',
    fecha_precio TEXT NOT NULL DEFAULT '',
    origen_precio TEXT NOT NULL DEFAULT '',
    proyecto_origen TEXT NOT NULL DEFAULT '',
    actualizado_en TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_price_bank_desc ON price_bank(descripcion COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_price_bank_cat ON price_bank(categoria COLLATE NOCASE);");
 Execute(cn, tx, "PRAGMA user_version = 1;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Falló la migración v1 del banco de precios; se revierte", ex);
 tx.Rollback();
 throw;
 }
 }

 // ── v1 → v2: índice de texto completo FTS5 ──────────────────────────────
 if (version < 2)
 {
 using var tx = cn.BeginTransaction();
 try
 {
 // price_bank_fts is an external-content FTS5 table over codigo, descripcion and categoria.
 // Existing rows are copied in, and the insert, delete and update triggers keep it in step with
 // later writes, an update being a delete of the old values followed by an insert of the new ones.
 Execute(cn, tx, @"CREATE VIRTUAL TABLE IF NOT EXISTS price_bank_fts
    USING fts5(codigo, descripcion, categoria, content='price_bank', content_rowid='rowid');
INSERT INTO price_bank_fts(rowid, codigo, descripcion, categoria)
    SELECT rowid, codigo, descripcion, categoria FROM price_bank;
CREATE TRIGGER IF NOT EXISTS price_bank_ai AFTER INSERT ON price_bank BEGIN
    INSERT INTO price_bank_fts(rowid, codigo, descripcion, categoria)
        VALUES (new.rowid, new.codigo, new.descripcion, new.categoria);
END;
CREATE TRIGGER IF NOT EXISTS price_bank_ad AFTER DELETE ON price_bank BEGIN
    INSERT INTO price_bank_fts(price_bank_fts, rowid, codigo, descripcion, categoria)
        VALUES ('delete', old.rowid, old.codigo, old.descripcion, old.categoria);
END;
CREATE TRIGGER IF NOT EXISTS price_bank_au AFTER UPDATE ON price_bank BEGIN
    INSERT INTO price_bank_fts(price_bank_fts, rowid, codigo, descripcion, categoria)
        VALUES ('delete', old.rowid, old.codigo, old.descripcion, old.categoria);
    INSERT INTO price_bank_fts(rowid, codigo, descripcion, categoria)
        VALUES (new.rowid, new.codigo, new.descripcion, new.categoria);
END;");
 Execute(cn, tx, "PRAGMA user_version = 2;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Falló la migración FTS5 del banco de precios; se revierte", ex);
 tx.Rollback();
 throw;
 }
 }

 // ── v2 → v3: precios en CLP + campo orden ───────────────────────────────
 if (version < 3)
 {
 using var tx = cn.BeginTransaction();
 try
 {
 // Existing rows get 0 for both CLP prices and for orden, so they sort among themselves by rowid.
 Execute(cn, tx, @"ALTER TABLE price_bank ADD COLUMN mat_clp REAL NOT NULL DEFAULT 0;
ALTER TABLE price_bank ADD COLUMN mo_clp REAL NOT NULL DEFAULT 0;
ALTER TABLE price_bank ADD COLUMN orden INTEGER NOT NULL DEFAULT 0;");
 Execute(cn, tx, "PRAGMA user_version = 3;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Falló la migración v3 (orden/CLP) del banco de precios; se revierte", ex);
 tx.Rollback();
 throw;
 }
 }

 // ── v3 → v4: rendimiento (def/h), día-pareja (d/pareja) ─
 if (version < 4)
 {
 using var tx = cn.BeginTransaction();
 try
 {
 Execute(cn, tx, @"ALTER TABLE price_bank ADD COLUMN rendimiento_dh REAL NOT NULL DEFAULT 0;
ALTER TABLE price_bank ADD COLUMN dia_pareja REAL NOT NULL DEFAULT 0;");
 Execute(cn, tx, "PRAGMA user_version = 4;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Falló la migración v4 (rendimiento) del banco de precios; se revierte", ex);
 tx.Rollback();
 throw;
 }
 }

 // ── v4 -> v5: tipo de fórmula y porcentaje de mano de obra sobre material
 if (version < 5)
 {
 using var tx = cn.BeginTransaction();
 try
 {
 // Existing rows get an empty formula type and 2.5 as mo_porcentaje_material.
 Execute(cn, tx, @"ALTER TABLE price_bank ADD COLUMN mo_formula_tipo TEXT NOT NULL DEFAULT '';
ALTER TABLE price_bank ADD COLUMN mo_porcentaje_material REAL NOT NULL DEFAULT 2.5;");
 Execute(cn, tx, "PRAGMA user_version = 5;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Fallo migracion v5", ex);
 tx.Rollback();
 throw;
 }
 }

 // ── v5 → v6: mo_factor_base separa el factor de la MO persistida (mo_clp).
 //     v6 recupera el factor desde mo_clp existente.
 if (version < 6)
 {
 using var tx = cn.BeginTransaction();
 try
 {
 // For rows whose formula is 'Factor' or blank and whose mo_clp is positive, mo_clp is copied into
 // an unset mo_factor_base; then blank types with positive mo_clp are labelled 'Factor'. Example:
 // a row with type '' and mo_clp 1.3 ends with mo_factor_base 1.3 and type 'Factor'.
 Execute(cn, tx, @"ALTER TABLE price_bank ADD COLUMN mo_factor_base REAL NOT NULL DEFAULT 0;
UPDATE price_bank SET mo_factor_base = mo_clp WHERE (mo_formula_tipo = 'Factor' OR mo_formula_tipo = '') AND mo_clp > 0 AND mo_factor_base = 0;
UPDATE price_bank SET mo_formula_tipo = 'Factor' WHERE (mo_formula_tipo IS NULL OR mo_formula_tipo = '') AND mo_clp > 0;");
 Execute(cn, tx, "PRAGMA user_version = 6;");
            tx.Commit();
 }
 catch (Exception ex)
 {
 AppLog.Critical("BancoPrecios", "Falló la migración v6 (mo_factor_base) del banco de precios; se revierte", ex);
 tx.Rollback();
 throw;
 }
 }

 // Running the column check after the migration chain too means both paths through this method end
 // with the same set of columns.
 EnsureRequiredColumns(cn);
 }
 }

 private static void EnsureRequiredColumns(SqliteConnection cn)
 {
 var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 using (var pragma = cn.CreateCommand())
 {
 pragma.CommandText = "PRAGMA table_info(price_bank);";
 using (var reader = pragma.ExecuteReader())
 {
 while (reader.Read())
 existingColumns.Add(reader.GetString(1));
 }
 }

 // Sin columnas, la tabla price_bank no existe todavía: no hay nada que completar.
 if (existingColumns.Count == 0)
 return;

 // Each missing column is added in its own transaction, so earlier additions stay committed if a
 // later one fails.
 foreach (var (columnName, ddl) in RequiredPriceBankColumns)
 {
 if (existingColumns.Contains(columnName)) continue;

 using var tx = cn.BeginTransaction();
 try
 {
 Execute(cn, tx, ddl);
 tx.Commit();
 }
 catch (Exception ex)
 {
 tx.Rollback();
 AppLog.Critical("BancoPrecios", $"Falló el añadido de la columna faltante '{columnName}'.", ex);
 throw;
 }
 }
 }

 /// <summary>
 /// Runs the SQL text on the given transaction, including the multi-statement scripts used by the
 /// migrations.
 /// </summary>
 private static void Execute(SqliteConnection cn, SqliteTransaction tx, string sql)
 {
 using var cmd = cn.CreateCommand();
 cmd.Transaction = tx;
 cmd.CommandText = sql;
 cmd.ExecuteNonQuery();
 }

 private static string ReadText(SqliteDataReader reader, int index)
 => reader.IsDBNull(index) ? "" : reader.GetString(index);

 /// <summary>
 /// NULL reads as 0; other stored values are converted to decimal with the invariant culture.
 /// </summary>
 private static decimal ReadDecimal(SqliteDataReader reader, int index)
 => reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

 /// <summary>
 /// Dates are written in round-trip "o" format. They are read back with RoundtripKind and converted
 /// to local time when they carry a zone, and any text that cannot be parsed, including an empty string, becomes
 /// DateTime.MinValue.
 /// </summary>
 private static DateTime ReadDate(SqliteDataReader reader, int index)
 => DateTime.TryParse(
 ReadText(reader, index),
 CultureInfo.InvariantCulture,
 DateTimeStyles.RoundtripKind,
 out DateTime parsed)
 ? (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime())
 : DateTime.MinValue;
}
