namespace MileTo;

/// <summary>
/// Normaliza precios de recursos en APUs para evitar doble conversión CLP→UF→CLP.
///
/// Detecta recursos cuyo precio quedó guardado en UF en vez de CLP, comparando
/// contra el catálogo de materiales, y los corrige al valor CLP.
/// </summary>
public static class ApuPriceNormalizer
{
    /// <summary>
    /// Normaliza todos los recursos de todos los APUs. Retorna el número de recursos corregidos.
    /// </summary>
    public static int Normalize(ProjectFileData data)
    {
        if (data?.Apus is null || data.Apus.Count == 0)
        {
            return 0;
        }

        // Falls back to 39000 CLP per UF when the project value is missing or not positive.
        var valorUf = data.Proyecto?.ValorUfClp > 0 ? data.Proyecto.ValorUfClp : PriceConversion.DefaultValorUfClp;
        var matDict = (data.Materiales ?? [])
            .Where(m => !string.IsNullOrWhiteSpace(m.Codigo))
            .GroupBy(m => CodeHelper.Normalize(m.Codigo))
            .ToDictionary(g => g.Key, g => g.First());

        var corregidos = 0;
        foreach (var apu in data.Apus)
        {
            if (apu?.Recursos is null)
            {
                continue;
            }

            foreach (var rec in apu.Recursos)
            {
                MaterialRow? mat = null;
                if (!string.IsNullOrWhiteSpace(rec.CodigoMaterial))
                {
                    matDict.TryGetValue(CodeHelper.Normalize(rec.CodigoMaterial), out mat);
                }

                // Only unit price fixes are counted; hourly value fixes are applied but not
                // counted.
                if (TryFix(rec.PrecioUf, mat, valorUf, out var fixedPrecio))
                {
                    rec.PrecioUf = fixedPrecio;
                    corregidos++;
                }

                if (TryFix(rec.ValorHHUf, mat, valorUf, out var fixedHH))
                {
                    rec.ValorHHUf = fixedHH;
                }
            }
        }

        return corregidos;
    }

    /// <summary>
    /// Intenta corregir un precio. Retorna true y deja corregido con el valor CLP correcto.
    /// </summary>
    private static bool TryFix(decimal precio, MaterialRow? material, decimal valorUfClp, out decimal corregido)
    {
        corregido = precio;

        // Zero or negative prices are never changed.
        if (precio <= decimal.Zero)
        {
            return false;
        }

        // Caso principal: el material del catálogo tiene un MaterialRow.
        if (material is not null)
        {
            // Si el precio ya coincide con MatClp → no tocar.
            if (material.MatClp > 0 && NearlyEqual(precio, material.MatClp))
            {
                return false;
            }

            // Si el precio coincide con MatUf (guardado como UF en vez de CLP) → corregir.
            if (material.MatUf > 0 && NearlyEqual(precio, material.MatUf))
            {
                // Prefers the catalogue CLP price, then its fallback, then converting the stored
                // value, e.g. 0.5 at 39000 gives 19500.
                corregido = material.MatClp > 0
                    ? material.MatClp
                    : material.MatClpConFallback > 0
                        ? material.MatClpConFallback
                        : Math.Round(precio * valorUfClp, MidpointRounding.AwayFromZero);

                // A correction that lands on the same value is not reported.
                return !NearlyEqual(corregido, precio);
            }

            // Precio distinto pero sin relación clara → no tocar.
            return false;
        }

        // Sin MaterialRow → heurística: precio muy pequeño convertido erróneamente a CLP.
        // Si precio < 1.0, casi seguro es UF (ej. 0.85 UF ≈ $33,150 CLP).
        // Un recurso individual de 0.85 UF no tiene sentido como CLP.
        if (precio < 1.0m)
        {
            // Any price below 1 with no catalogue row is converted, so a real CLP price under 1
            // would be multiplied too.
            corregido = Math.Round(precio * valorUfClp, MidpointRounding.AwayFromZero);
            return corregido != precio; // siempre true para <1
        }

        return false;
    }

    private static bool NearlyEqual(decimal a, decimal b)
    {
        var abs = Math.Abs(a - b);
        // An absolute tolerance handles values near zero where the relative one shrinks to
        // nothing.
        if (abs <= 0.000001m)
        {
            return true;
        }

        var scale = Math.Max(Math.Abs(a), Math.Abs(b));
        // Relative tolerance of 0.05% of the larger value, e.g. 10000 and 10004 match.
        return abs <= scale * 0.0005m;
    }
}
