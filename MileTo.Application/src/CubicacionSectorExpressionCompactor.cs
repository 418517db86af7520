namespace MileTo;

/// <summary>
/// Quita columnas de sector vacías al final; conserva huecos intermedios.
/// </summary>
public static class CubicacionSectorExpressionCompactor
{
    /// <summary>
    /// For example ["a","","b"," "] gives ["a","","b"]; returns an empty array when all entries are
    /// blank.
    /// </summary>
    public static string[] TrimTrailingEmpty(string[] expressions)
    {
        if (expressions is null || expressions.Length == 0)
            return [];

        int last = expressions.Length - 1;
        while (last >= 0 && string.IsNullOrWhiteSpace(expressions[last]))
            last--;

        if (last < 0)
            return [];

        var result = new string[last + 1];
        Array.Copy(expressions, result, result.Length);
        return result;
    }
}
