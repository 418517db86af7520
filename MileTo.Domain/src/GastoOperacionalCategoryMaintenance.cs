/*
 * Ensures the mobilisation category of the operating-expense list contains a bus-transfer line.
 * The category is found by code "3.3" or by a concept containing "Movilización". Existing lines
 * are matched by substring, and a zero-quantity, zero-price line is appended only when none
 * matches.
 */
namespace MileTo;

/// <summary>Asegura ítems obligatorios en categorías del GO (3.3 bus).</summary>
public static class GastoOperacionalCategoryMaintenance
{
    public const string TrasladoBusConcepto = "Arriendo / traslado en bus";
    public const string TrasladoBusUnidad = "viaje";

    public static bool IsMovilizacionCategory(string? codigo, string? concepto) =>
        string.Equals(codigo, "3.3", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrWhiteSpace(concepto)
            && concepto.Contains("Movilización", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any concept containing "bus" in any casing counts as a match, so a differently worded bus
    /// line prevents the default from being added.
    /// </summary>
    public static bool HasTrasladoBusItem(IEnumerable<string> itemConceptos) =>
        itemConceptos.Any(c => c.Contains("bus", StringComparison.OrdinalIgnoreCase)
                || c.Contains("Arriendo / traslado", StringComparison.OrdinalIgnoreCase));

    /// <summary>Agrega slot de bus si falta (cantidad 0 hasta que ingenieros completen días).</summary>
    public static bool EnsureTrasladoBusItem(IList<GastoOperacionalRow> categories)
    {
        // Only the first matching category is handled; the method returns false when no category
        // matches or the line already exists, and true only after adding one.
        var cat = categories.FirstOrDefault(c => IsMovilizacionCategory(c.Codigo, c.Concepto));
        if (cat == null)
            return false;

        // A null item list is replaced with an empty one before the check.
        cat.Items ??= [];
        if (HasTrasladoBusItem(cat.Items.Select(i => i.Concepto)))
            return false;

        cat.Items.Add(new GastoOperacionalItemRow
        {
            Concepto = TrasladoBusConcepto,
            Unidad = TrasladoBusUnidad,
            Cantidad = 0m,
            PrecioUnitarioClp = 0m
        });
        return true;
    }
}
