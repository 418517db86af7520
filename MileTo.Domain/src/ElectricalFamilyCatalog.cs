/*
 * Turns free-text electrical family names into one canonical upper-case key and merges name lists
 * so spelling variants appear once. ClaveCanonica passes the name through
 * FamilyPresentationDefaults.Normalize and collapses separators. It then applies prefix and
 * substring rules before an exact alias table. CombinarFamiliasConOcultas keys every name, drops
 * hidden and already-seen keys, keeps the first original spelling, appends the standard names last
 * and sorts the result.
 */
using System.Text;

namespace MileTo;

/// <summary>
/// Catálogo canónico de familias eléctricas. Evita duplicados por variantes de escritura
/// y mapea alias a una clave única antes de persistir.
/// </summary>
public static class ElectricalFamilyCatalog
{
    /// <summary>Nombres estándar que siempre deben estar disponibles en la aplicación.</summary>
    public static readonly IReadOnlyList<string> FamiliasEstandar =
    [
        "Conductores",
        "Canalización",
        "Tableros",
        "Protecciones",
        "Iluminación",
        "Enchufes y tomacorrientes",
        "Equipos",
        "Transformadores",
        "Grupo electrógeno",
        "Celdas",
        "UPS",
        "Ducto de barra",
        "Pararrayos",
        "Obras civiles",
        "Sistema de remarcación",
        "Documentación y trámites",
        "Media tensión",
        "Puesta a tierra",
        "Accesorios",
    ];

    /// <summary>Clave canónica en mayúsculas, sin acentos ni duplicados de escritura.</summary>
    public static string ClaveCanonica(string? nombre)
    {
        // An empty key means "skip" to CombinarFamiliasConOcultas.
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return string.Empty;
        }

        var sinAcentos = FamilyPresentationDefaults.Normalize(nombre);
        var compacto = Compactar(sinAcentos);
        // Text made only of punctuation compacts to empty and is treated like a blank name.
        if (compacto.Length == 0)
        {
            return string.Empty;
        }

        // These pattern checks run before the alias table and accept longer text, so "CELDAS MT"
        // becomes "CELDAS" instead of reaching the "MT" alias. Anything containing "TRAMITE"
        // becomes the documentation key.
        if (EsUps(compacto)) return "UPS";
        if (EsCeldas(compacto)) return "CELDAS";
        if (EsPararrayos(compacto)) return "PARARRAYOS";
        if (EsObrasCiviles(compacto)) return "OBRAS CIVILES";
        if (EsRemarcacion(compacto)) return "SISTEMA DE REMARCACION";
        if (EsDocumentacion(compacto)) return "DOCUMENTACION Y TRAMITES";

        // Matching is exact and ordinal against upper-case literals. For example, "GRUPOS
        // GENERADORES" becomes "GRUPO ELECTROGENO", while "DUCTO" alone maps to canalization and
        // "DUCTO DE BARRA" maps to "DUCTO BARRA". Unlisted text is returned as compacted, so
        // unknown variants differing by more than punctuation stay separate.
        return compacto switch
        {
            "GENERADOR" or "GENERADORES" or "GRUPO ELECTROGENO" or "GRUPOS ELECTROGENOS" or "GRUPO GENERADOR" or "GRUPOS GENERADORES" => "GRUPO ELECTROGENO",
            "TRANSFORMADORES" or "TRANSFORMADOR" or "TRAFO" or "TRAFOS" => "TRANSFORMADORES",
            "DUCTO BARRA" or "DUCTOBARRAS" or "DUCTOS DE BARRA" or "DUCTO BARRAS" or "DUCTO DE BARRA" or "DUCTOBARRA" => "DUCTO BARRA",
            "MEDIA TENSION" or "MEDIA TENSION ELECTRICA" or "MT" => "MEDIA TENSION",
            "CONDUCTOR" or "CABLEADOS" or "CONDUCTORES" or "ALIMENTADOR" or "ALIMENTADORES" or "CABLE" or "CABLES" or "CABLEADO" or "ALAMBRES" or "ALAMBRE" => "CONDUCTORES",
            "CANALETAS" or "CANALIZADOS" or "ESCALERILLA" or "DUCTO" or "DUCTOS" or "CANALIZACION" or "ESCALERILLAS" or "CANALIZACIONES" or "CANALIZADO" or "BANDEJAS" or "BANJEJAS" or "TUBERIAS" or "CANALETA" or "BANDEJA" or "CONDUIT" or "BANJEJA" or "TUBERIA" => "CANALIZACION",
            "TABLEROS" or "TABLERO" => "TABLEROS",
            "PROTECCIONES" or "PROTECCION" => "PROTECCIONES",
            "LUMINARIA" or "ILUMINACION" or "LUMINARIAS" => "ILUMINACION",
            "ARTEFACTO" or "ARTEFACTOS" or "ENCHUFES" or "ENCHUFE" or "ENCHUFES Y TOMACORRIENTES" => "ENCHUFES Y TOMACORRIENTES",
            "EQUIPO" or "EQUIPOS" => "EQUIPOS",
            "ACCESORIO" or "ACCESORIOS" => "ACCESORIOS",
            "PUESTA A TIERRA" or "MALLAS A TIERRA" or "TIERRA" or "MALLA TIERRA" or "MALLA A TIERRA" or "TIERRAS" or "PAT" or "MALLAS DE TIERRA" => "PUESTA A TIERRA",
            _ => compacto,
        };
    }

    /// <summary>
    /// Each run of non-alphanumeric characters becomes one space, with none before the first
    /// letter, and a trailing one is trimmed. For example, " U.P.S. " yields "U P S", which EsUps
    /// accepts.
    /// </summary>
    private static string Compactar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        var espacioPendiente = false;
        foreach (var ch in texto)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                espacioPendiente = false;
                continue;
            }

            if (!espacioPendiente && sb.Length > 0)
            {
                sb.Append(' ');
                espacioPendiente = true;
            }
        }

        return sb.ToString().Trim();
    }

    private static bool EsUps(string compacto)
        => compacto == "UPS" || compacto == "U P S";

    private static bool EsCeldas(string compacto)
        => compacto is "CELDA" or "CELDAS"
            || compacto.StartsWith("CELDAS ", StringComparison.Ordinal)
            || compacto.StartsWith("CELDA ", StringComparison.Ordinal);

    /// <summary>
    /// This is a prefix test, so "PARARRAYO" followed by any suffix qualifies.
    /// </summary>
    private static bool EsPararrayos(string compacto)
        => compacto.StartsWith("PARARRAYO", StringComparison.Ordinal);

    private static bool EsObrasCiviles(string compacto)
        => compacto is "OBRA CIVIL" or "OBRAS CIVILES"
            || compacto.StartsWith("OBRA CIVIL ", StringComparison.Ordinal)
            || compacto.StartsWith("OBRAS CIVILES ", StringComparison.Ordinal);

    private static bool EsRemarcacion(string compacto)
        => compacto.Contains("REMARCACION", StringComparison.Ordinal);

    private static bool EsDocumentacion(string compacto)
        => compacto.Contains("DOCUMENTACION", StringComparison.Ordinal)
            || compacto.Contains("TRAMITE", StringComparison.Ordinal)
            || compacto.Contains("AS BUILT", StringComparison.Ordinal);

    /// <summary>Une familias sin duplicar variantes equivalentes.</summary>
    public static IReadOnlyList<string> CombinarFamilias(
        params IEnumerable<string>[] colecciones)
        => CombinarFamiliasConOcultas(null, colecciones);

    /// <summary>Une familias canonicas omitiendo explicitamente borradas/ocultas.</summary>
    public static IReadOnlyList<string> CombinarFamiliasConOcultas(
        IEnumerable<string>? familiasOcultas,
        params IEnumerable<string>[] colecciones)
    {
        // Hidden names go through the same key function, so hiding "Trámites" also hides
        // "Documentación y trámites" when the normalizer removes the accents.
        var ocultas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (familiasOcultas is not null)
        {
            foreach (var nombre in familiasOcultas)
            {
                var clave = ClaveCanonica(nombre);
                if (!string.IsNullOrEmpty(clave))
                {
                    ocultas.Add(clave);
                }
            }
        }

        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resultado = new List<string>();

        // This closure shares the hidden set, the seen-key set and the result list across all
        // input collections.
        void Agregar(string? nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre))
            {
                return;
            }

            // The trimmed original spelling is stored, not the key. The first name seen wins, and
            // caller collections run before the standard list, so a caller's "Cableado" displaces
            // "Conductores".
            var original = nombre.Trim();
            var clave = ClaveCanonica(original);
            if (string.IsNullOrEmpty(clave) || ocultas.Contains(clave))
            {
                return;
            }

            if (vistas.Add(clave))
            {
                resultado.Add(original);
            }
        }

        if (colecciones is not null)
        {
            foreach (var coleccion in colecciones)
            {
                // Null inner collections are skipped rather than failing the whole merge.
                if (coleccion is null)
                {
                    continue;
                }

                foreach (var nombre in coleccion)
                {
                    Agregar(nombre);
                }
            }
        }

        // Standard names are added last, so each is present unless its key is hidden or another
        // spelling of it already appeared.
        foreach (var estandar in FamiliasEstandar)
        {
            Agregar(estandar);
        }

        // Sorting uses the current culture ignoring case, so the output order depends on the
        // thread culture and does not keep insertion order.
        resultado.Sort(StringComparer.CurrentCultureIgnoreCase);
        return resultado;
    }
}
