/*
 * Upserts the materials catalogue into materiales within the caller's transaction, keyed by codigo
 * rather than by a generated id. Every row gets a code that is unique within the call before it is
 * written: a blank code is derived from the list position, a duplicate gets a numeric suffix, and
 * the chosen code is written back onto the row. Descriptive fields and the four prices are stored
 * both as columns and inside the row's JSON. Nothing is deleted, so codes missing from the list
 * remain in the table.
 */
namespace MileTo.Infrastructure;

using Microsoft.Data.Sqlite;
using System.Text.Json;

internal static class SqliteMaterialesStore
{
    internal static void Save(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<MaterialRow> rows,
        string now)
    {
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO materiales (codigo, sort_order, descripcion, unidad, categoria, subcategoria, subcategoria2, tipo_instalacion, especificacion_tecnica, mat_uf, mo_uf, mat_clp, mo_clp, json, updated_at)
VALUES ($codigo, $sort_order, $descripcion, $unidad, $categoria, $subcategoria, $subcategoria2, $tipo_instalacion, $especificacion_tecnica, $mat_uf, $mo_uf, $mat_clp, $mo_clp, $json, $updated_at)
ON CONFLICT(codigo) DO UPDATE SET
    sort_order = excluded.sort_order,
    descripcion = excluded.descripcion,
    unidad = excluded.unidad,
    categoria = excluded.categoria,
    subcategoria = excluded.subcategoria,
    subcategoria2 = excluded.subcategoria2,
    tipo_instalacion = excluded.tipo_instalacion,
    especificacion_tecnica = excluded.especificacion_tecnica,
    mat_uf = excluded.mat_uf,
    mo_uf = excluded.mo_uf,
    mat_clp = excluded.mat_clp,
    mo_clp = excluded.mo_clp,
    json = excluded.json,
    updated_at = excluded.updated_at;
""";
        insert.Parameters.Add("$codigo", SqliteType.Text);
        insert.Parameters.Add("$sort_order", SqliteType.Integer);
        insert.Parameters.Add("$descripcion", SqliteType.Text);
        insert.Parameters.Add("$unidad", SqliteType.Text);
        insert.Parameters.Add("$categoria", SqliteType.Text);
        insert.Parameters.Add("$subcategoria", SqliteType.Text);
        insert.Parameters.Add("$subcategoria2", SqliteType.Text);
        insert.Parameters.Add("$tipo_instalacion", SqliteType.Text);
        insert.Parameters.Add("$especificacion_tecnica", SqliteType.Text);
        insert.Parameters.Add("$mat_uf", SqliteType.Real);
        insert.Parameters.Add("$mo_uf", SqliteType.Real);
        insert.Parameters.Add("$mat_clp", SqliteType.Real);
        insert.Parameters.Add("$mo_clp", SqliteType.Real);
        insert.Parameters.Add("$json", SqliteType.Text);
        insert.Parameters.Add("$updated_at", SqliteType.Text);
        insert.Prepare();

        // Codes already assigned in this save are compared ignoring case, so "abc" and "ABC" count
        // as duplicates and the second one is renamed.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A blank code becomes MAT_ followed by the 1-based position in six digits, so the row
            // at index 4 gets MAT_000005; other codes only lose surrounding whitespace.
            var codigo = string.IsNullOrWhiteSpace(row.Codigo) ? $"MAT_{i + 1:000000}" : row.Codigo.Trim();
            // On a clash, the current count of used codes is appended as a three-digit suffix and
            // the check repeats; if "A" and "B" are taken and another "A" arrives, it becomes
            // "A_002".
            while (!used.Add(codigo))
            {
                codigo = codigo + "_" + used.Count.ToString("000");
            }

            // Writing the final code back before serializing keeps the JSON column, the key column
            // and the caller's object in agreement.
            row.Codigo = codigo;
            insert.Parameters["$codigo"].Value = row.Codigo;
            insert.Parameters["$sort_order"].Value = i;
            insert.Parameters["$descripcion"].Value = row.Descripcion ?? "";
            insert.Parameters["$unidad"].Value = row.Unidad ?? "";
            insert.Parameters["$categoria"].Value = row.Categoria ?? "";
            insert.Parameters["$subcategoria"].Value = row.Subcategoria ?? "";
            insert.Parameters["$subcategoria2"].Value = row.Subcategoria2 ?? "";
            insert.Parameters["$tipo_instalacion"].Value = row.TipoInstalacion ?? "";
            insert.Parameters["$especificacion_tecnica"].Value = row.EspecificacionTecnica ?? "";
            // The prices are cast to double to fit the REAL columns, and null text fields above
            // are stored as empty strings.
            insert.Parameters["$mat_uf"].Value = (double)row.MatUf;
            insert.Parameters["$mo_uf"].Value = (double)row.MoUf;
            insert.Parameters["$mat_clp"].Value = (double)row.MatClp;
            insert.Parameters["$mo_clp"].Value = (double)row.MoClp;
            insert.Parameters["$json"].Value = JsonSerializer.Serialize(row, SqliteStoreHelpers.JsonOptions);
            insert.Parameters["$updated_at"].Value = now;
            insert.ExecuteNonQuery();
        }
    }
}
