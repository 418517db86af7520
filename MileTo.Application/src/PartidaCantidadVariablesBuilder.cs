namespace MileTo;

/// <summary>
/// Diccionario de variables de cantidad de partida (<c>R1</c>, <c>U1</c>, <c>C1</c>, <c>F1</c>, …) a partir de las cantidades de recursos.
/// </summary>
public static class PartidaCantidadVariablesBuilder
{
    public static Dictionary<string, decimal> Build(IReadOnlyList<decimal>? resourceQuantities)
    {
        int rs = resourceQuantities?.Count ?? 0;
        // Variables always exist at least up to index 100 so formulas can refer to R1 through R100
        // even when there are fewer resources; the missing ones are 0.
        int cap = Math.Max(rs, 100);

        // R, U, C and F are four names for the same quantity. For example, 3 quantities give R1 to
        // R3 with their values, R4 to R100 as 0, and 400 keys in total, which matches the preset
        // capacity of cap * 4.
        Dictionary<string, decimal> d = new(cap * 4, StringComparer.OrdinalIgnoreCase);

        for (int j = 0; j < cap; j++)
        {
            decimal v = resourceQuantities is not null && j < rs
                ? resourceQuantities[j]
                : 0m;

            d[$"R{j + 1}"] = v;
            d[$"U{j + 1}"] = v;
            d[$"C{j + 1}"] = v;
            d[$"F{j + 1}"] = v;
        }

        return d;
    }
}
