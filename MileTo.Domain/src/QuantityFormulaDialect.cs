using System;

namespace MileTo;

/// <summary>
/// Vocabulario que el motor de formulas acepta al resolver una partida: las
/// funciones del dialecto y las referencias estructurales de una cubicacion.
/// Estas ultimas no viven en ningun diccionario; se reconocen por su forma y se
/// evaluan a cero, de modo que no se marquen como error.
/// </summary>
public static class QuantityFormulaDialect
{
    /// <summary>
    /// Text shown to users. It must be updated by hand whenever Functions or the recognized
    /// reference forms change.
    /// </summary>
    public const string Summary = "Números, + − * / ^, paréntesis, %, comparaciones, R1..Rn, U1..Un, casillas (C1, F1C1) y funciones SUMA, PROMEDIO, MAX, MIN, REDONDEAR, REDONDEAR.MAS, REDONDEAR.MENOS, ENTERO, ABS, RAIZ, POTENCIA, SI.";

    /// <summary>
    /// Funciones aceptadas por el motor, con sus alias en espanol e ingles.
    /// </summary>
    public static readonly string[] Functions =
    {
        "SUMA", "SUM", "PROMEDIO", "AVERAGE", "MAX", "MAXIMO", "MIN", "MINIMO",
        "REDONDEAR", "ROUND", "REDONDEAR.MAS", "REDONDEARMAS", "ROUNDUP",
        "REDONDEAR.MENOS", "REDONDEARMENOS", "ROUNDDOWN",
        "ENTERO", "INT", "ABS", "RAIZ", "SQRT", "POTENCIA", "POWER", "SI", "IF"
    };

    /// <summary>
    /// Indica si el nombre es una de las <see cref="Functions"/> del dialecto,
    /// sin distinguir mayusculas.
    /// </summary>
    public static bool IsFunction(string name)
    {
        // Leading and trailing spaces are ignored, and so is case. Null or blank returns false.
        return !string.IsNullOrWhiteSpace(name) && FunctionSet.Contains(name.Trim());
    }

    /// <summary>
    /// Reconoce una referencia estructural: fila completa (R1, U12, C3, F2),
    /// celda (F1C2, R1C3, C7Z1), cantidad Q seguida de digitos o zona
    /// (zona1, zona_1).
    /// </summary>
    public static bool IsStructuralReference(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string text = name.Trim();
        // A single letter such as "R" or "C" is never a reference, because at least one digit is
        // required.
        if (text.Length < 2) return false;

        // Una celda con prefijo de fila (R2C3, F1C2, C7Z1) es un identificador
        // unico: se reconoce completo antes de probar el prefijo suelto.
        if (IsCellRef(text, 'F', 'C') || IsCellRef(text, 'R', 'C') || IsCellRef(text, 'C', 'Z'))
            return true;
        // Whole-row forms: R12, U3, C4 and F2. The cell forms were already accepted above.
        if (StartsWithRowPrefix(text, 'R') || StartsWithRowPrefix(text, 'U') ||
            StartsWithRowPrefix(text, 'C') || StartsWithRowPrefix(text, 'F')) return true;
        // Q followed by one or more digits, for example Q5. A bare "Q" is rejected.
        if ((text[0] == 'q' || text[0] == 'Q') && AllDigits(text, 1)) return true;
        if (text.StartsWith("zona", StringComparison.OrdinalIgnoreCase))
        {
            // Both "zona1" and "zona_1" are accepted. "zona" or "zona_" with no digits returns
            // false.
            int i = 4;
            if (i < text.Length && text[i] == '_') i++;
            return AllDigits(text, i);
        }
        return false;
    }

    /// <summary>
    /// Lexico global del proyecto que puede referenciar cualquier partida del
    /// arbol. Tambien se evalua a cero, como las referencias estructurales.
    /// </summary>
    public static bool IsProjectVariable(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && ProjectVariables.Contains(name.Trim());
    }

    /// <summary>
    /// Reconoce R12, U3 o C4: prefijo de fila seguido de digitos y nada mas.
    /// Ojo: la C aqui marca una fila; la celda R2C3 no pasa por esta ruta.
    /// </summary>
    private static bool StartsWithRowPrefix(string text, char prefix)
    {
        if (char.ToUpperInvariant(text[0]) != prefix) return false;
        return AllDigits(text, 1);
    }

    /// <summary>
    /// The accepted form is prefix, digits, column letter, digits, and nothing after. For example,
    /// F1C2 passes and F1C fails.
    /// </summary>
    private static bool IsCellRef(string text, char rowPrefix, char colPrefix)
    {
        if (char.ToUpperInvariant(text[0]) != rowPrefix) return false;
        int i = 1;
        if (!TakeDigits(text, ref i)) return false;
        if (i >= text.Length || char.ToUpperInvariant(text[i]) != colPrefix) return false;
        i++;
        // Requiring the end of the string to be reached rejects trailing text such as "R1C2x".
        return TakeDigits(text, ref i) && i == text.Length;
    }

    private static readonly System.Collections.Generic.HashSet<string> FunctionSet =
        new(Functions, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These names are matched as written, ignoring case. They are not normalized, so "IVA pct"
    /// does not match.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ProjectVariables =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "m2", "metros_cuadrados", "valor_uf", "uf_clp", "dolar_clp",
            "gastos_generales_pct", "utilidad_pct", "herramientas_pct", "mermas_pct",
            "riesgo_pct", "descuento_pct", "iva_pct",
            "cantidad_item", "cantidad_partida", "zonas_total", "q_total"
        };

    private static bool AllDigits(string text, int start)
    {
        int i = start;
        return TakeDigits(text, ref i) && i == text.Length;
    }

    private static bool TakeDigits(string text, ref int i)
    {
        int begin = i;
        while (i < text.Length && char.IsDigit(text[i])) i++;
        return i > begin;
    }

    /// <summary>
    /// Diccionario sintetico que responde cero para las referencias
    /// estructurales y las variables del proyecto, sin enumerar ninguna clave.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, decimal> StructuralReferences { get; } =
        new StructuralReferenceMap();

    /// <summary>
    /// Answers lookups by shape instead of storing entries. Count, Keys and enumeration are always
    /// empty even though TryGetValue succeeds.
    /// </summary>
    private sealed class StructuralReferenceMap : System.Collections.Generic.IReadOnlyDictionary<string, decimal>
    {
        /// <summary>
        /// The indexer throws KeyNotFoundException for names that are not structural references or
        /// project variables.
        /// </summary>
        public decimal this[string key] => TryGetValue(key, out var value)
            ? value
            : throw new System.Collections.Generic.KeyNotFoundException(key);

        public System.Collections.Generic.IEnumerable<string> Keys => System.Array.Empty<string>();
        public System.Collections.Generic.IEnumerable<decimal> Values => System.Array.Empty<decimal>();
        public int Count => 0;

        public bool ContainsKey(string key) => TryGetValue(key, out _);

        public bool TryGetValue(string key, out decimal value)
        {
            if (IsStructuralReference(key) || IsProjectVariable(key))
            {
                // Every recognized reference evaluates to 0, never to a real row value.
                value = 0m;
                return true;
            }
            value = 0m;
            return false;
        }

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, decimal>> GetEnumerator()
            => Empty().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, decimal>> Empty()
        {
            yield break;
        }
    }
}
