using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Diferencia de precios entre el banco y un material del proyecto.
/// </summary>
public sealed record PriceBankPriceUpdate(
    string Codigo,
    string Descripcion,
    decimal MatUfAnterior,
    decimal MoUfAnterior,
    decimal MatUfNuevo,
    decimal MoUfNuevo,
    DateTime FechaPrecioAnterior,
    DateTime FechaPrecioNuevo,
    string ProveedorAnterior,
    string ProveedorNuevo,
    string MonedaAnterior,
    string MonedaNueva,
    decimal UfUsadaClpAnterior,
    decimal UfUsadaClpNuevo,
    decimal MatClpNuevo,
    decimal MoClpNuevo,
    decimal MatClpAnterior,
    decimal MoClpAnterior);

/// <summary>
/// Lógica del banco de precios: consolidación, merge por fecha y sincronización con proyectos.
/// </summary>
public sealed class PriceBankService
{
    public string NormalizeCode(string codigo) => (codigo ?? string.Empty).Trim().ToUpperInvariant();

    public PriceBankEntry FromMaterial(MaterialRow material, string proyectoOrigen = "")
    {
        // The entry falls back to CLP for a blank currency, today for a default date, and the
        // current clock for ActualizadoEn.
        if (material == null) throw new ArgumentNullException(nameof(material));
        return new PriceBankEntry
        {
            Codigo = NormalizeCode(material.Codigo),
            Descripcion = material.Descripcion ?? "",
            Unidad = material.Unidad ?? "",
            Categoria = material.Categoria ?? "",
            MatClp = material.MatClp,
            MoClp = material.MoClp,
            MoFormulaTipo = material.MoFormulaTipo ?? "",
            MoFactorBase = material.MoFactorBase,
            MoPorcentajeMaterial = material.MoPorcentajeMaterial,
            RendimientoDh = material.RendimientoDh,
            DiaXPareja = material.DiaXPareja,
            MatUf = material.MatUf,
            MoUf = material.MoUf,
            MonedaPrecio = string.IsNullOrWhiteSpace(material.MonedaPrecio) ? "CLP" : material.MonedaPrecio,
            Proveedor = material.Proveedor ?? "",
            Marca = material.Marca ?? "",
            FechaPrecio = material.FechaPrecio == default ? DateTime.Today : material.FechaPrecio,
            OrigenPrecio = string.IsNullOrWhiteSpace(material.OrigenPrecio) ? "Banco de precios" : material.OrigenPrecio,
            ProyectoOrigen = proyectoOrigen ?? "",
            ActualizadoEn = AppClock.Now
        };
    }

    /// <summary>True si <paramref name="incoming"/> tiene fecha más reciente que <paramref name="existing"/>.</summary>
    public bool IsNewer(PriceBankEntry incoming, PriceBankEntry existing)
    {
        if (incoming == null) return false;
        if (existing == null) return true;
        // Only the calendar day is compared, so two prices from the same day are never newer than
        // each other.
        return incoming.FechaPrecio.Date > existing.FechaPrecio.Date;
    }

    /// <summary>Fusiona dos entradas: gana la de fecha más reciente.</summary>
    public PriceBankEntry Merge(PriceBankEntry existing, PriceBankEntry incoming)
    {
        if (incoming == null) throw new ArgumentNullException(nameof(incoming));
        if (existing == null) return incoming;
        // Equal dates keep the existing entry. In Consolidate this means the first row seen for a
        // code wins a same-day tie.
        if (!IsNewer(incoming, existing)) return existing;
        var merged = incoming.Clone();
        // Only Descripcion, Categoria and Unidad are backfilled from the older entry. A blank in
        // any other field of the newer entry is kept as is.
        if (string.IsNullOrWhiteSpace(merged.Descripcion)) merged.Descripcion = existing.Descripcion;
        if (string.IsNullOrWhiteSpace(merged.Categoria)) merged.Categoria = existing.Categoria;
        if (string.IsNullOrWhiteSpace(merged.Unidad)) merged.Unidad = existing.Unidad;
        return merged;
    }

    /// <summary>Consolida todos los materiales de un proyecto en entradas únicas por código (el más reciente).</summary>
    public IReadOnlyList<PriceBankEntry> Consolidate(IEnumerable<MaterialRow> materiales, string proyectoOrigen = "")
    {
        // Codes are already upper-cased by NormalizeCode. The case-insensitive comparer keeps the
        // keys consistent anyway.
        var byCode = new Dictionary<string, PriceBankEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var mat in materiales ?? Enumerable.Empty<MaterialRow>())
        {
            if (mat == null) continue;
            var code = NormalizeCode(mat.Codigo);
            // Rows whose code is empty or all whitespace are dropped rather than merged under an
            // empty key.
            if (string.IsNullOrEmpty(code)) continue;
            var entry = FromMaterial(mat, proyectoOrigen);
            // Each later row for the same code is merged into the current one, so the entry with
            // the latest date ends up in the result.
            byCode[code] = byCode.TryGetValue(code, out var cur) ? Merge(cur, entry) : entry;
        }

        return byCode.Values.ToList();
    }

    /// <summary>
    /// Diferencias por código entre el proyecto actual y el banco (precios UF o fórmula de ejecución).
    /// </summary>
    public IReadOnlyList<PriceBankPriceUpdate> BuildProjectUpdates(
        IEnumerable<MaterialRow> projectMaterials,
        IReadOnlyDictionary<string, PriceBankEntry> bankByCode,
        decimal valorUfProyecto = 0m)
    {
        var updates = new List<PriceBankPriceUpdate>();
        // An empty or null bank returns an empty list without reading the project materials.
        if (bankByCode == null || bankByCode.Count == 0) return updates;

        foreach (var mat in projectMaterials ?? Enumerable.Empty<MaterialRow>())
        {
            if (mat == null) continue;
            var code = NormalizeCode(mat.Codigo);
            if (string.IsNullOrEmpty(code) || !bankByCode.TryGetValue(code, out var bank)) continue;

            var precioUfCambio =
                bank.MatUf != mat.MatUf ||
                bank.MoUf != mat.MoUf ||
                bank.MatClp != mat.MatClp ||
                bank.MoClp != mat.MoClp;
            // A row is only a candidate when a UF or CLP amount differs, or when the bank's Factor
            // formula parameters differ.
            if (!precioUfCambio && !BaseFactorDifiere(bank, mat)) continue;

            // Prioridad al banco si tiene fecha más nueva, mayor o igual
            bool bancoMasReciente = bank.FechaPrecio.Date >= (mat.FechaPrecio == default ? DateTime.MinValue : mat.FechaPrecio.Date);
            // También actualizar si el material del proyecto no tiene precio y el banco sí.
            // Caso 1: ambos precios del proyecto en cero.
            // Caso 2: el proyecto tiene MO en cero mientras el banco tiene MO.
            bool materialVacio = (mat.MatClp == 0 && mat.MoClp == 0 && mat.MatUf == 0 && mat.MoUf == 0);
            // Project MO counts as empty only when both the CLP and UF fields are zero. Bank MO
            // counts when either is positive.
            bool materialSinMoPeroBancoTieneMo = (mat.MoClp == 0 && mat.MoUf == 0) && (bank.MoClp > 0 || bank.MoUf > 0);
            bool debeActualizar = bancoMasReciente || materialVacio || materialSinMoPeroBancoTieneMo;

            if (!debeActualizar) continue;

            // Calcular el valor UF contra el que se convirtió el precio original (prioridad al guardado en la fila).
            var valorUfOrigen = mat.UfUsadaClp > 0 ? mat.UfUsadaClp : valorUfProyecto;
            var matClpNuevo = ResolveBankMatClp(bank, valorUfOrigen);
            var moClpNuevo = ResolveBankMoClp(bank, valorUfOrigen);

            updates.Add(new PriceBankPriceUpdate(
                code,
                mat.Descripcion ?? "",
                mat.MatUf,
                mat.MoUf,
                bank.MatUf,
                bank.MoUf,
                // Fecha del precio del proyecto (puede ser default si no tiene fecha asignada)
                mat.FechaPrecio == default ? DateTime.MinValue : mat.FechaPrecio,
                bank.FechaPrecio,
                mat.Proveedor ?? "",
                bank.Proveedor ?? "",
                string.IsNullOrWhiteSpace(mat.MonedaPrecio) ? "UF" : mat.MonedaPrecio,
                string.IsNullOrWhiteSpace(bank.MonedaPrecio) ? "UF" : bank.MonedaPrecio,
                mat.UfUsadaClp,
                valorUfOrigen,
                matClpNuevo,
                moClpNuevo,
                mat.MatClp,
                mat.MoClp));
        }

        return updates;
    }

    /// <summary>True si el banco y la fila de proyecto difieren en parámetros de fórmula MO Factor.</summary>
    public static bool BaseFactorDifiere(PriceBankEntry bank, MaterialRow material)
    {
        // Only a bank entry with a Factor formula and a positive base can trigger a difference.
        // Any other formula in the bank never does.
        if (!string.Equals(bank.MoFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase)) return false;
        if (bank.MoFactorBase <= 0) return false;
        // A project row that uses a different formula type counts as differing, even when its base
        // value matches.
        return material.MoFactorBase != bank.MoFactorBase ||
               !string.Equals(material.MoFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase);
    }

    private static decimal ResolveBankMatClp(PriceBankEntry bank, decimal valorUfClp)
    {
        // A stored CLP amount always beats converting from UF. A zero or negative UF amount gives
        // 0.
        if (bank.MatClp > 0) return bank.MatClp;
        if (bank.MatUf <= 0) return 0;
        // When the bank has MO in CLP, the MatUf field goes through the legacy conversion instead
        // of a plain UF-to-CLP conversion.
        if (bank.MoClp > 0)
            return PriceConversion.LegacyUfFieldToClp(bank.MatUf, valorUfClp, isMo: false);
        return PriceConversion.UfToClp(bank.MatUf, valorUfClp);
    }

    private static decimal ResolveBankMoClp(PriceBankEntry bank, decimal valorUfClp)
    {
        if (bank.MoClp > 0) return bank.MoClp;
        if (bank.MoUf <= 0) return 0;
        // This mirrors ResolveBankMatClp. A CLP material price makes MoUf go through the legacy
        // conversion with forMo set.
        if (bank.MatClp > 0)
            return PriceConversion.LegacyUfFieldToClp(bank.MoUf, valorUfClp, isMo: true);
        return PriceConversion.UfToClp(bank.MoUf, valorUfClp);
    }
}
