/*
 * Maps free-text family names to a fixed set of canonical families and works out each family's
 * presentation markup, discount and factor. Every lookup first runs the name through Normalize, so
 * matching is against upper-case text with the acute accents on vowels removed. FollowAssignment
 * settles where a family is grouped, in this order: already canonical, then an explicit
 * assignment, then the built-in synonym table. ResolveFactor reads the project variables
 * "MarkupFactor_" and "MarkupDiscount_" plus the normalized name. When no variable exists it falls
 * back to DefaultMarkup, and it then combines the two through
 * ExcelCostosBridge.PresentationFactor.
 */
namespace MileTo;

/// <summary>
/// Defaults de presentacion por familia: normalizacion de nombres, familia canonica
/// de destino y markup/descuento resueltos desde las variables del proyecto.
/// </summary>
public static class FamilyPresentationDefaults
{
    public static string Normalize(string? name)
    {
        // Blank or null names are treated as the ACCESORIOS family.
        if (string.IsNullOrWhiteSpace(name)) return "ACCESORIOS";
        // Only acute vowels are replaced, so Ñ and Ü stay as they are. Example: " Iluminación "
        // becomes "ILUMINACION".
        return name.Trim().ToUpperInvariant()
            .Replace("Á", "A")
            .Replace("É", "E")
            .Replace("Í", "I")
            .Replace("Ó", "O")
            .Replace("Ú", "U");
    }

    public static bool IsCanonical(string? normalized)
    {
        // This is an exact, case-sensitive match against ten names, including both "ENCHUFES" and
        // "ENCHUFES Y TOMACORRIENTES", so the input must already be normalized.
        return normalized switch
        {
            "CONDUCTORES" or "ILUMINACION" or "MOVIMIENTOS" or "CANALIZACION" or "TABLEROS"
                or "ENCHUFES" or "EQUIPOS" or "ACCESORIOS" or "ENCHUFES Y TOMACORRIENTES"
                or "COMISIONAMIENTO" => true,
            _ => false
        };
    }

    public static string NaturalCanonicalTarget(string? normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // A whitespace-only string is returned unchanged, and only null becomes ACCESORIOS.
            return normalized ?? "ACCESORIOS";
        }

        // The switch below matches the key from ElectricalFamilyCatalog.ClaveCanonica, not the raw
        // input.
        var clave = ElectricalFamilyCatalog.ClaveCanonica(normalized);
        return clave switch
        {
            "CANALIZACION" or "ESCALERILLAS" or "CAJA DE PASO" or "CANALIZACIONES" or "CANALIZADO"
                or "ABRAZADERA" or "CANALIZADOS" or "ESCALERILLA" or "SOPORTACION" or "ABRAZADERAS"
                or "BANDEJAS" or "BANJEJAS" or "TUBERIAS" or "CANALETA" or "SOPORTES" or "BANDEJA"
                or "CONDUIT" or "BANJEJA" or "TUBERIA" or "SOPORTE" or "TUBERIAS CONDUIT"
                or "TUBERIA CONDUIT" or "DUCTOS" or "DUCTO" or "CAJAS" or "CANALETAS" or "CAJA"
                or "CAJAS DE DERIVACION" or "SOPORTACIONES" => "CANALIZACION",

            "MALLA TIERRA" or "SUBALIMENTADOR" or "MALLA A TIERRA" or "ELECTRODOS" or "CONDUCTORES"
                or "ALIMENTADOR" or "CABLEADO" or "CORDONES" or "ALAMBRES" or "ALAMBRE" or "TIERRAS"
                or "SUBALIMENTADORES" or "PUESTAS A TIERRA" or "MALLAS DE TIERRA" or "BARRA COPPERWELD"
                or "PUESTA A TIERRA" or "MALLAS A TIERRA" or "CABLES" or "CORDON" or "TIERRA" or "CABLE"
                or "CONDUCTOR" or "CABLEADOS" or "ALIMENTADORES" or "OBRAS CIVILES" => "CONDUCTORES",

            "PROTECCIONES" or "PROTECCION" or "AUTOMATICO" or "DISYUNTORES" or "AUTOMATICOS"
                or "DIFERENCIAL" or "TABLEROS" or "ARMARIOS" or "GABINETE" or "FUSIBLES" or "TABLERO"
                or "ARMARIO" or "FUSIBLE" or "GABINETES" or "DISYUNTOR" or "DIFERENCIALES" => "TABLEROS",

            "MAQUINARIA" or "INVERSORES" or "PARARRAYOS" or "GENERADORES" or "DUCTO BARRA"
                or "MAQUINARIAS" or "SUBESTACION" or "INVERSOR" or "EQUIPOS" or "TRANSFORMADORES"
                or "EQUIPO" or "TRAFOS" or "CELDAS" or "TRAFO" or "GENERADOR" or "TRANSFORMADOR"
                or "MEDIA TENSION" or "SUBESTACIONES" or "GRUPO ELECTROGENO" or "GRUPO ELECTROGENOS"
                or "UPS" or "SISTEMA DE REMARCACION" or "MEDIA TENSION ELECTRICA" or "MT" => "EQUIPOS",

            "LUMINARIAS" or "ILUMINACION" or "PROYECTORES" or "LAMPARAS" or "LAMPARA" or "FOCOS"
                or "LUMINARIA" or "PROYECTOR" or "FOCO" or "LUCES DE EMERGENCIA"
                or "EQUIPOS DE EMERGENCIA" => "ILUMINACION",

            "TOMACORRIENTES" or "ARTEFACTOS" or "INTERRUPTOR" or "ENCHUFES" or "ENCHUFE" or "PLACAS"
                or "PLACA" or "ARTEFACTO" or "TOMACORRIENTE" or "INTERRUPTORES"
                or "ENCHUFES Y TOMACORRIENTES" => "ENCHUFES Y TOMACORRIENTES",

            "PRENSACABLES" or "FERRETERIA" or "TERMINALES" or "ACCESORIOS" or "FIJACIONES"
                or "PRENSACABLE" or "TERMINAL" or "PERNOS" or "ACCESORIO" or "TORNILLOS"
                or "DOCUMENTACION Y TRAMITES" => "ACCESORIOS",

            _ => string.IsNullOrEmpty(clave) ? "ACCESORIOS" : clave
        };
    }

    /// <summary>
    /// Familia canonica a la que se asigna <paramref name="family"/>: la asignacion explicita
    /// si apunta a una canonica, si no el destino natural; en otro caso la misma familia.
    /// </summary>
    public static string FollowAssignment(IReadOnlyDictionary<string, string>? assigned, string? family)
    {
        var normalized = Normalize(family);
        // A canonical family is never redirected, even if the assignment map has an entry for it.
        if (IsCanonical(normalized)) return normalized;

        // The map is looked up with the normalized name, so its keys must match that form unless
        // the dictionary's comparer says otherwise.
        if (assigned != null && assigned.TryGetValue(normalized, out var destino) && !string.IsNullOrWhiteSpace(destino))
        {
            var destinoNormalizado = Normalize(destino);
            // An explicit assignment to a non-canonical target keeps the family as it is, and it
            // does not fall back to the natural target.
            return IsCanonical(destinoNormalizado) ? destinoNormalizado : normalized;
        }

        var natural = NaturalCanonicalTarget(normalized);
        return IsCanonical(natural) ? natural : normalized;
    }

    public static decimal DefaultMarkup(string? normalizedFamily)
    {
        return DefaultMarkup(normalizedFamily, 0m);
    }

    public static decimal DefaultMarkup(string? normalizedFamily, decimal porDefecto)
    {
        // Any positive porDefecto overrides the per-family table for every family.
        if (porDefecto > 0m) return porDefecto;

        // These values match PresetFactoresEstandar; families that are not listed, including
        // unknown ones, get 1.45.
        return NaturalCanonicalTarget(normalizedFamily) switch
        {
            "CONDUCTORES" or "CANALIZACION" => 1.72m,
            "TABLEROS" => 1.44m,
            "ILUMINACION" => 1.45m,
            "EQUIPOS" => 1.43m,
            "ACCESORIOS" => 1.36m,
            "ENCHUFES" or "ENCHUFES Y TOMACORRIENTES" => 1.45m,
            "MOVIMIENTOS" or "COMISIONAMIENTO" => 1.45m,
            _ => 1.45m
        };
    }

    public static decimal ResolveMarkup(IReadOnlyDictionary<string, decimal>? variables, string? family)
    {
        return ResolveMarkup(variables, family, 0m);
    }

    public static decimal ResolveMarkup(IReadOnlyDictionary<string, decimal>? variables, string? family, decimal porDefecto)
    {
        var normalized = Normalize(family);
        // A project variable found here is returned unclamped; the 1–5 limit is applied later only
        // through ResolveFactor.
        if (variables != null && variables.TryGetValue("MarkupFactor_" + normalized, out var factor))
        {
            return factor;
        }
        return DefaultMarkup(normalized, porDefecto);
    }

    public static decimal ResolveDiscountPct(IReadOnlyDictionary<string, decimal>? variables, string? family)
    {
        var normalized = Normalize(family);
        // A missing variable means no discount; a value that is found is held to [0, 100].
        if (variables == null || !variables.TryGetValue("MarkupDiscount_" + normalized, out var descuento))
        {
            return 0m;
        }
        return MarkupPolicy.ClampPct(descuento);
    }

    public static decimal ResolveFactor(IReadOnlyDictionary<string, decimal>? variables, string? family)
    {
        return ResolveFactor(variables, family, 0m);
    }

    public static decimal ResolveFactor(IReadOnlyDictionary<string, decimal>? variables, string? family, decimal porDefecto)
    {
        // Example: MarkupFactor_TABLEROS = 1.5 and MarkupDiscount_TABLEROS = 20 give 1.5 × 0.8 =
        // 1.2. The variables are keyed by the family's own normalized name, not by its assigned
        // canonical family.
        return ExcelCostosBridge.PresentationFactor(
            ResolveMarkup(variables, family, porDefecto),
            ResolveDiscountPct(variables, family));
    }
}
