using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Reglas de dependencia entre filas. Funciones puras, sin estado ni BD.
///
/// La identidad de una fila es, en orden de preferencia:
///   1. el código (normalizado: minúsculas, sin acentos/espacios), que es la
///      referencia estable del catálogo;
///   2. el Id interno de la fila, que solo existe para agrupar, nunca para
///      identificar una variable.
/// </summary>
public static class OperacionFilaService
{
    /// <summary>
    /// Matches every identifier-shaped token, including function names and structural references.
    /// Only tokens that match a row code become graph edges.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdentificadorRegex =
        new(@"[A-Za-z_][A-Za-z0-9_]*", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Normaliza un código o nombre de variable hacia un identificador estable:
    /// minúsculas, sin acentos, caracteres no alfanuméricos colapsados en "_".
    /// </summary>
    public static string NormalizeVariableKey(string? codigo)
    {
        // Null, empty and whitespace-only input all yield "". Callers treat "" as "no key".
        string crudo = (codigo ?? "").Trim().ToLowerInvariant();
        if (crudo.Length == 0) return "";

        // Output never exceeds the input length, because each input char emits at most one char.
        // Inputs up to 256 chars use the stack and longer ones go to the heap.
        Span<char> buf = crudo.Length <= 256 ? stackalloc char[crudo.Length + 2] : new char[crudo.Length + 2];
        int n = 0;
        bool guionBajo = false;
        foreach (char original in crudo)
        {
            // Only lowercase accents are listed. They are reached because the text was lowercased
            // above.
            char c = original switch
            {
                'à' or 'á' or 'â' or 'ä' => 'a',
                'è' or 'é' or 'ê' or 'ë' => 'e',
                'ì' or 'í' or 'î' or 'ï' => 'i',
                'ò' or 'ó' or 'ô' or 'ö' => 'o',
                'ù' or 'ú' or 'û' or 'ü' => 'u',
                'ñ' => 'n',
                _ => original
            };
            // char.IsLetterOrDigit also accepts non-ASCII letters that are not in the table, so
            // they pass through unchanged.
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                buf[n++] = c;
                guionBajo = false;
            }
            else if (!guionBajo)
            {
                // A run of separators collapses to one "_". For example, "Caño 3/4" gives
                // "cano_3_4".
                buf[n++] = '_';
                guionBajo = true;
            }
        }

        // Leading and trailing "_" are trimmed, so "__" or "--" normalize to "".
        int start = 0, end = n;
        while (start < end && buf[start] == '_') start++;
        while (end > start && buf[end - 1] == '_') end--;
        if (start >= end) return "";

        // Un identificador no puede comenzar por dígito: se prefija para que
        // siga siendo usable como operando.
        var limpio = new string(buf[start..end]);
        // For example, "3 m" becomes "3_m" and then "z_3_m".
        if (!char.IsLetter(limpio[0]) && limpio[0] != '_') limpio = "z_" + limpio;
        return limpio;
    }

    /// <summary>
    /// Construye el diccionario de variables resoluble a partir de un conjunto
    /// de filas. Cada fila aporta su cantidad bajo su código normalizado y bajo
    /// su código tal cual; si dos filas comparten clave, gana la primera.
    /// </summary>
    public static Dictionary<string, decimal> BuildVariables(IEnumerable<(string codigo, decimal cantidad)>? filas)
    {
        // The comparison ignores case, so "Ab" and "AB" are one key, and the first one inserted
        // keeps its value.
        var vars = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (codigo, cantidad) in filas ?? Enumerable.Empty<(string codigo, decimal cantidad)>())
        {
            string norm = NormalizeVariableKey(codigo);
            // The normalized key is inserted before the raw code. When a later row's raw code
            // equals an earlier row's normalized key, the earlier value stays.
            if (norm.Length > 0 && !vars.ContainsKey(norm)) vars[norm] = cantidad;

            string crudo = (codigo ?? "").Trim();
            // The raw code is kept only if the formula service accepts it as a name. This lets
            // formulas reference a code in its original spelling.
            if (crudo.Length > 0 && QuantityFormulaService.IsValidVariableName(crudo) && !vars.ContainsKey(crudo))
                vars[crudo] = cantidad;
        }
        return vars;
    }

    /// <summary>
    /// Returns distinct identifiers from the formula, ignoring case. Null gives an empty set.
    /// </summary>
    public static HashSet<string> ExtraerVariables(string? operacion)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in IdentificadorRegex.Matches(operacion ?? ""))
            set.Add(m.Value);
        return set;
    }

    /// <summary>
    /// A row with any non-blank zone expression or a total expression counts as zoned. Such rows
    /// are left out of the cascade in Resolver.
    /// </summary>
    public static bool TieneZonas(CubicacionRow? row)
    {
        if (row == null) return false;
        if (row.QtyExpressions != null)
            for (int i = 0; i < row.QtyExpressions.Length; i++)
                if (!string.IsNullOrWhiteSpace(row.QtyExpressions[i])) return true;
        return !string.IsNullOrWhiteSpace(row.TotalExpression);
    }

    /// <summary>
    /// Recalcula en cascada las filas cuyo campo Cantidad está derivado por una
    /// expresión. El orden del resultado sigue el grafo topológico, de modo que
    /// una fila que depende de otra se ubica siempre después de su dependencia.
    /// </summary>
    public static List<CubicacionRow> Resolver(
        IReadOnlyList<CubicacionRow>? rows,
        List<string>? advertencias = null)
    {
        var actualizadas = new List<CubicacionRow>();
        // Returns only the rows whose quantity changed, so null or empty input yields an empty
        // list.
        if (rows == null || rows.Count == 0) return actualizadas;

        var conOperacion = rows
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r!.Operacion) && !TieneZonas(r))
            .ToList();
        if (conOperacion.Count == 0) return actualizadas;

        // Variables come from all rows, not only formula rows, so plain quantities feed the
        // formulas.
        var vars = BuildVariables(rows.Where(r => r != null).Select(r => (r!.Codigo, r!.Cantidad)));

        // Índice de dependencias: a partir del identificador usado en la
        // operación se busca la fila cuyo código normalizado coincide.
        var porCodigo = new Dictionary<string, CubicacionRow>(StringComparer.OrdinalIgnoreCase);
        // Only formula rows are graph nodes. A reference to a plain row adds no edge, and its
        // value is read straight from vars.
        foreach (var r in conOperacion)
        {
            string norm = NormalizeVariableKey(r.Codigo);
            if (norm.Length > 0 && !porCodigo.ContainsKey(norm)) porCodigo[norm] = r;
        }

        var adyacentes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var gradoEntrante = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in conOperacion)
        {
            // A row with no usable code falls back to its Id. Two such rows without an Id both map
            // to "".
            string key = RowKey(r);
            gradoEntrante[key] = 0;
            adyacentes[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        foreach (var r in conOperacion)
        {
            string key = RowKey(r);
            foreach (string ident in ExtraerVariables(r.Operacion))
            {
                // Identifiers that are not codes of formula rows, such as functions, cells or
                // zones, are ignored here.
                if (!porCodigo.TryGetValue(ident, out var padre)) continue;
                string padreKey = RowKey(padre);
                // A self-reference adds no edge. The row is evaluated against its own current
                // quantity.
                if (string.Equals(padreKey, key, StringComparison.OrdinalIgnoreCase)) continue;
                // Cada fila guarda las filas de las que necesita la cantidad.
                // Se deduplica para que una misma dependencia citada dos veces
                // no aumente el grado entrante por partida doble.
                if (adyacentes[key].Add(padreKey)) gradoEntrante[key]++;
            }
        }

        // This is Kahn's algorithm. It starts with the rows that depend on no other formula row.
        var cola = new Queue<string>(gradoEntrante.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var orden = new List<string>();
        while (cola.Count > 0)
        {
            var key = cola.Dequeue();
            orden.Add(key);
            // Scans every node to find the ones that depend on key, which is a quadratic pass over
            // the nodes.
            foreach (var dependiente in adyacentes.Where(kv => kv.Value.Contains(key)).Select(kv => kv.Key))
            {
                gradoEntrante[dependiente]--;
                if (gradoEntrante[dependiente] == 0) cola.Enqueue(dependiente);
            }
        }

        // Rows still holding incoming edges were never dequeued. This covers rows in a cycle and
        // also rows downstream of one, and both get the cycle warning.
        var ciclicas = new HashSet<string>(gradoEntrante.Where(kv => kv.Value > 0).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);

        // Si dos filas comparten código, la clave del grafo es la misma para las
        // dos; se conserva la primera instancia para no duplicar la actualización.
        var porClave = conOperacion
            .GroupBy(r => RowKey(r), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        static string RowKey(CubicacionRow row)
        {
            string norm = NormalizeVariableKey(row.Codigo);
            return norm.Length > 0 ? norm : (row.Id ?? "");
        }

        static string Label(CubicacionRow row)
        {
            string d = (row.Descripcion ?? "").Trim();
            if (d.Length > 0) return d;
            string c = (row.Codigo ?? "").Trim();
            return c.Length > 0 ? c : "sin código";
        }

        // Warnings are written only when a list was supplied. The cyclic rows are still skipped
        // either way.
        if (ciclicas.Count > 0 && advertencias != null)
        {
            foreach (string key in ciclicas)
                advertencias.Add($"Fila '{Label(porClave[key])}' Participa en un ciclo de operaciones; no se recalculó.");
        }

        foreach (string key in orden)
        {
            var row = porClave[key];
            // Rows run in topological order, so vars already holds the recalculated values of
            // every dependency.
            var res = QuantityFormulaService.Evaluate(row.Operacion, vars);
            if (!res.Success)
            {
                advertencias?.Add($"Operación '{row.Operacion}' en fila '{Label(row)}': {res.Error}");
                // A failed formula leaves the row's quantity as it was. Dependents then evaluate
                // against that old value.
                continue;
            }
            // An unchanged value is neither reported nor needs to be pushed into vars again.
            if (row.Cantidad == res.Value) continue;

            row.Cantidad = res.Value;
            actualizadas.Add(row);

            // El valor recién calculado pasa a alimentar a las filas siguientes
            // del recorrido topológico.
            string norm = NormalizeVariableKey(row.Codigo);
            // Only the normalized key is overwritten. A raw-code entry added by BuildVariables
            // keeps the old value.
            if (norm.Length > 0) vars[norm] = res.Value;
        }

        return actualizadas;
    }
}
