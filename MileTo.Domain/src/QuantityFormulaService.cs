/*
 * Parses and evaluates quantity formulas with a recursive-descent parser that computes values as
 * it reads, without building a syntax tree. Evaluate trims the text, drops one leading '=', starts
 * parsing at the lowest-precedence level and then requires that only spaces remain. From loosest
 * to tightest, precedence is: one comparison, then + and −, then * and /, then ^, then unary signs
 * with postfix %, then numbers, parentheses, names and calls. Every parse error is a
 * FormulaException and, like decimal overflow, comes back as a failed result with value 0 instead
 * of being thrown. TryParseNumberLiteral is shared by the parser and IsFormulaLike, so both read
 * numbers with the same comma and dot rules.
 */
using System.Globalization;

namespace MileTo;

/// <summary>
/// Motor de fórmulas de cantidad: evalúa el dialecto descrito en <see cref="QuantityFormulaDialect"/>
/// (números con coma o punto decimal, + − * / ^, paréntesis, %, comparaciones, variables y funciones
/// con argumentos separados por ';').
/// </summary>
public static class QuantityFormulaService
{
    /// <summary>
    /// Evalúa la expresión. Un '=' inicial se ignora. Los nombres se buscan en <paramref name="variables"/>
    /// sin distinguir mayúsculas; las referencias estructurales y las variables del proyecto que no estén
    /// allí valen cero, como indica <see cref="QuantityFormulaDialect"/>.
    /// </summary>
    public static QuantityFormulaResult Evaluate(string? expression, IReadOnlyDictionary<string, decimal>? variables = null)
    {
        var text = (expression ?? "").Trim();
        if (text.StartsWith('=')) text = text[1..].Trim();
        // Checked after stripping '=', so a lone "=" also reports an empty formula.
        if (text.Length == 0) return new QuantityFormulaResult(0m, false, "La fórmula está vacía.");
        try
        {
            var parser = new Parser(text, variables);
            var value = parser.ParseComparison();
            // AtEnd skips trailing spaces, so Position points at the first leftover character,
            // counted in the text after the '=' was removed; e.g. "1<2<3" stops after one
            // comparison and reports the second '<'.
            if (!parser.AtEnd) return new QuantityFormulaResult(0m, false, $"Carácter inesperado '{parser.Current}' en la posición {parser.Position + 1}.");
            return new QuantityFormulaResult(value, true, null);
        }
        catch (FormulaException ex)
        {
            return new QuantityFormulaResult(0m, false, ex.Message);
        }
        catch (OverflowException)
        {
            // Decimal arithmetic, the int cast of a digit count and the double-to-decimal cast in
            // Pow can all throw OverflowException, so it is turned into a failed result here.
            return new QuantityFormulaResult(0m, false, "El resultado excede el rango numérico.");
        }
    }

    /// <summary>
    /// Comprueba que la expresión use solo el dialecto: sin variables propias, todo nombre debe ser una
    /// función, una referencia estructural o una variable del proyecto.
    /// </summary>
    public static QuantityFormulaResult ValidateDialect(string? expression) => Evaluate(expression, null);

    /// <summary>
    /// Indica si el texto es una fórmula y no un número simple: empieza por '=' o contiene operadores,
    /// paréntesis o nombres.
    /// </summary>
    public static bool IsFormulaLike(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (t.StartsWith('=')) return true;
        // Checked before the character scan so signed literals such as "-5" or "1.234,5" count as
        // plain numbers despite their '-' or separators.
        if (TryParseNumberLiteral(t, out _)) return false;
        return t.Any(c => char.IsLetter(c) || "+-*/^()%<>;".Contains(c));
    }

    /// <summary>
    /// Lee un número simple con signo opcional. Con coma y punto a la vez, el último es el separador
    /// decimal y el otro el de miles ("1.234,5" y "1,234.5" valen 1234,5); uno solo es decimal.
    /// </summary>
    public static bool TryParseNumberLiteral(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        int lastComma = t.LastIndexOf(','), lastDot = t.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            // Example: in "1.234,5" the last comma comes after the last dot, so dots are thousands
            // separators: "1234,5", then "1234.5", which gives 1234.5. With only one kind of
            // separator nothing is removed and it is read as the decimal point.
            var thousands = lastComma > lastDot ? "." : ",";
            t = t.Replace(thousands, "");
        }
        t = t.Replace(',', '.');
        // Only a leading sign and a decimal point are allowed; exponents, inner spaces or a second
        // decimal point make the parse fail.
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Nombre de variable válido: letra o '_' seguido de letras, dígitos o '_', que no sea una función.</summary>
    public static bool IsValidVariableName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var t = name.Trim();
        if (!(char.IsLetter(t[0]) || t[0] == '_')) return false;
        // ParseName also accepts '.', but a valid variable name never contains one, so dotted
        // names can only be functions or structural references.
        return t.All(c => char.IsLetterOrDigit(c) || c == '_') && !QuantityFormulaDialect.IsFunction(t);
    }

    /// <summary>Clave con que se guarda una variable válida en el diccionario de la fórmula.</summary>
    public static string NormalizeVariableName(string name) => (name ?? "").Trim();

    private sealed class FormulaException(string message) : Exception(message);

    private sealed class Parser(string text, IReadOnlyDictionary<string, decimal>? variables)
    {
        private int pos;

        public int Position => pos;
        public bool AtEnd { get { SkipSpaces(); return pos >= text.Length; } }
        public char Current => pos < text.Length ? text[pos] : '\0';

        public decimal ParseComparison()
        {
            var left = ParseAdditive();
            SkipSpaces();
            // Two-character operators are tried first so "<=" is not read as "<" followed by "=".
            // Only one comparison is taken; a chained one is left unread and fails in Evaluate
            // unless it is parenthesized.
            foreach (var op in new[] { "<>", "<=", ">=", "=", "<", ">" })
            {
                if (string.CompareOrdinal(text, pos, op, 0, op.Length) != 0) continue;
                pos += op.Length;
                var right = ParseAdditive();
                bool r = op switch
                {
                    "<>" => left != right,
                    "<=" => left <= right,
                    ">=" => left >= right,
                    "=" => left == right,
                    "<" => left < right,
                    _ => left > right
                };
                // True and false become 1 and 0, so comparisons work inside arithmetic: (5>3)*10
                // is 10.
                return r ? 1m : 0m;
            }
            return left;
        }

        private decimal ParseAdditive()
        {
            var value = ParseTerm();
            while (true)
            {
                if (Accept('+')) value += ParseTerm();
                else if (Accept('-')) value -= ParseTerm();
                else return value;
            }
        }

        private decimal ParseTerm()
        {
            var value = ParsePower();
            while (true)
            {
                if (Accept('*')) value *= ParsePower();
                else if (Accept('/'))
                {
                    var divisor = ParsePower();
                    // Checked before dividing, so a zero divisor becomes a formula error rather
                    // than a DivideByZeroException.
                    if (divisor == 0m) throw new FormulaException("División por cero.");
                    value /= divisor;
                }
                else return value;
            }
        }

        private decimal ParsePower()
        {
            // Repeated ^ folds left to right: 2^3^2 is (2^3)^2 = 64. Operands come from
            // ParseUnary, so -2^2 is (-2)^2 = 4.
            var value = ParseUnary();
            while (Accept('^')) value = Pow(value, ParseUnary());
            return value;
        }

        private decimal ParseUnary()
        {
            if (Accept('-')) return -ParseUnary();
            if (Accept('+')) return ParseUnary();
            // Each % divides by 100 and binds tighter than ^: 50% is 0.5 and 50%% is 0.005.
            var value = ParsePrimary();
            while (Accept('%')) value /= 100m;
            return value;
        }

        private decimal ParsePrimary()
        {
            SkipSpaces();
            if (pos >= text.Length) throw new FormulaException("La fórmula termina de forma incompleta.");
            if (Accept('('))
            {
                // Parentheses restart at the comparison level, which lets a comparison appear
                // inside a larger expression.
                var inner = ParseComparison();
                Expect(')');
                return inner;
            }
            char c = text[pos];
            if (char.IsDigit(c) || c == '.' || c == ',') return ParseNumber();
            if (char.IsLetter(c) || c == '_') return ParseName();
            throw new FormulaException($"Carácter inesperado '{c}' en la posición {pos + 1}.");
        }

        private decimal ParseNumber()
        {
            int start = pos;
            // A separator is consumed only when a digit follows, so "1,5" reads as 1.5 while "1."
            // stops before the dot. A literal mixing both separators is resolved by
            // TryParseNumberLiteral.
            while (pos < text.Length && (char.IsDigit(text[pos]) || ((text[pos] == '.' || text[pos] == ',') && pos + 1 < text.Length && char.IsDigit(text[pos + 1]))))
                pos++;
            var literal = text[start..pos];
            if (!TryParseNumberLiteral(literal, out var value)) throw new FormulaException($"Número no válido '{literal}'.");
            return value;
        }

        private decimal ParseName()
        {
            // Dots are part of the token so dotted function names such as REDONDEAR.MAS read as
            // one name.
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.')) pos++;
            var name = text[start..pos];
            SkipSpaces();
            // A name is a call only when '(' follows, possibly after spaces; otherwise the same
            // text is looked up as a variable.
            if (pos < text.Length && text[pos] == '(')
            {
                pos++;
                var args = new List<decimal>();
                SkipSpaces();
                if (!Accept(')'))
                {
                    do args.Add(ParseComparison()); while (Accept(';'));
                    Expect(')');
                }
                return CallFunction(name, args);
            }
            if (variables != null)
            {
                // The exact lookup uses the dictionary's own comparer; the loop adds
                // case-insensitive matching for dictionaries with a case-sensitive comparer.
                // Variables are searched before structural references, so a variable with the same
                // name wins.
                if (variables.TryGetValue(name, out var v)) return v;
                foreach (var kv in variables)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            if (QuantityFormulaDialect.StructuralReferences.TryGetValue(name, out var structural)) return structural;
            throw new FormulaException($"Variable desconocida '{name}'.");
        }

        private static decimal CallFunction(string name, List<decimal> args)
        {
            if (!QuantityFormulaDialect.IsFunction(name)) throw new FormulaException($"Función desconocida '{name}'.");
            void Arity(int min, int max)
            {
                if (args.Count < min || args.Count > max) throw new FormulaException($"Número de argumentos no válido para {name.ToUpperInvariant()}.");
            }
            // The optional second argument is the number of decimals, truncated toward zero; when
            // it is missing, the count is 0.
            int Digits() => args.Count > 1 ? (int)decimal.Truncate(args[1]) : 0;
            switch (name.ToUpperInvariant())
            {
                case "SUMA": case "SUM": Arity(1, int.MaxValue); return args.Sum();
                // Arity guarantees at least one argument, so the average never divides by zero.
                case "PROMEDIO": case "AVERAGE": Arity(1, int.MaxValue); return args.Sum() / args.Count;
                case "MAX": case "MAXIMO": Arity(1, int.MaxValue); return args.Max();
                case "MIN": case "MINIMO": Arity(1, int.MaxValue); return args.Min();
                // Negative digits round to the left of the point: ROUND(1234;-2) scales by 0.01 to
                // 12.34, rounds to 12 and divides back to 1200.
                case "REDONDEAR": case "ROUND": Arity(1, 2); return RoundTo(args[0], Digits(), MidpointRounding.AwayFromZero);
                case "REDONDEAR.MAS": case "REDONDEARMAS": case "ROUNDUP": Arity(1, 2); return RoundTo(args[0], Digits(), MidpointRounding.AwayFromZero, awayAlways: true);
                case "REDONDEAR.MENOS": case "REDONDEARMENOS": case "ROUNDDOWN": Arity(1, 2); return RoundTo(args[0], Digits(), MidpointRounding.ToZero);
                // Floor, not truncation: ENTERO(-2.5) is -3.
                case "ENTERO": case "INT": Arity(1, 1); return decimal.Floor(args[0]);
                case "ABS": Arity(1, 1); return Math.Abs(args[0]);
                case "RAIZ": case "SQRT":
                    Arity(1, 1);
                    if (args[0] < 0m) throw new FormulaException("RAIZ de un número negativo.");
                    // Computed through double, so the result has double rather than full decimal
                    // precision.
                    return (decimal)Math.Sqrt((double)args[0]);
                case "POTENCIA": case "POWER": Arity(2, 2); return Pow(args[0], args[1]);
                // Any other recognized function takes 2 or 3 arguments and acts as a conditional:
                // it returns the second argument when the first is non-zero, otherwise the third,
                // or 0 if there is no third.
                default: Arity(2, 3); return args[0] != 0m ? args[1] : (args.Count > 2 ? args[2] : 0m);
            }
        }

        private static decimal RoundTo(decimal value, int digits, MidpointRounding mode, bool awayAlways = false)
        {
            var factor = Pow(10m, digits);
            var scaled = value * factor;
            // ROUNDUP moves away from zero even when the value is not at a midpoint: with 0
            // digits, 2.01 becomes 3 and -2.01 becomes -3. The mode argument is not used on this
            // path.
            var rounded = awayAlways
                ? (scaled >= 0m ? decimal.Ceiling(scaled) : decimal.Floor(scaled))
                : mode == MidpointRounding.ToZero ? decimal.Truncate(scaled) : Math.Round(scaled, 0, mode);
            return rounded / factor;
        }

        private static decimal Pow(decimal b, decimal e)
        {
            // Whole exponents up to 64 in magnitude use repeated multiplication, which keeps exact
            // decimal results; 0^0 gives 1.
            if (e == decimal.Truncate(e) && Math.Abs(e) <= 64m)
            {
                decimal result = 1m;
                for (int i = 0; i < (int)Math.Abs(e); i++) result *= b;
                if (e >= 0m) return result;
                // A negative exponent takes the reciprocal, so 0 raised to a negative power is
                // reported as division by zero.
                if (result == 0m) throw new FormulaException("División por cero.");
                return 1m / result;
            }
            var d = Math.Pow((double)b, (double)e);
            // A fractional power of a negative base, such as (-8)^0.5, yields NaN and is rejected
            // here. Results too large for decimal throw in the cast below, and Evaluate catches
            // that.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new FormulaException("Potencia no válida.");
            return (decimal)d;
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        private bool Accept(char c)
        {
            // Every token check skips whitespace first, so spaces are allowed between any two
            // tokens.
            SkipSpaces();
            if (pos < text.Length && text[pos] == c) { pos++; return true; }
            return false;
        }

        private void Expect(char c)
        {
            if (!Accept(c)) throw new FormulaException($"Se esperaba '{c}' en la posición {pos + 1}.");
        }
    }
}
