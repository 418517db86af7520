/*
 * Holds the data rows of a budgeting project file and a few helpers. The rows cover a six-category
 * operating-expense template, itemized budget lines, materials with CLP prices and derived values,
 * direct and indirect labor, negotiated discounts, and settings for the offer document (company,
 * client, boilerplate texts and signature). GastoOperacionalPlantilla is the only part with real
 * control flow. CreateClean builds six fresh zeroed categories on each call, and EnsureComplete
 * uses it to fill a project's GastosOperacionales, either wholesale when the list is empty or by
 * inserting clones of just the missing codes in code order. CodeHelper.Normalize backs
 * MaterialRow.CodigoNormalizado and CodeHelper.Match. Most other types are mutable property bags
 * whose initializers seed new rows, several with a fresh Guid-based Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MileTo;

/// <summary>
/// Helper central para la Plantilla de Gastos Operacionales.
/// Garantiza que las 6 categorías base de la plantilla estén siempre disponibles,
/// aunque el proyecto se haya guardado sin alguna de ellas.
///
/// Uso típico:
///   1. `GastoOperacionalPlantilla.EnsureComplete(data)` completa las categorías faltantes.
///   2. `CreateClean` entrega la plantilla limpia para reemplazar el contenido actual.
/// </summary>
public static class GastoOperacionalPlantilla
{
    /// <summary>
    /// Devuelve las 6 categorías originales de la plantilla con
    /// MontoClp = 0 e ítems con cantidad y precio 0. Si el proyecto ya tenía
    /// gastos cargados, el llamador decide si reemplazar o fusionar.
    /// </summary>
    public static List<GastoOperacionalRow> CreateClean()
    {
        // Capacidad preasignada: 6 categorías fijas.
        var list = new List<GastoOperacionalRow>(capacity: 6);
        // SetCount makes Count 6 with null slots so the span below can be written by index. All
        // six slots must be assigned before returning, and adding a seventh category means raising
        // this count too, or span[6] throws.
        CollectionsMarshal.SetCount(list, 6);
        // The span aliases the list's backing array, so it stays valid only while the list is not
        // grown; nothing adds to the list between here and the return.
        var span = CollectionsMarshal.AsSpan(list);
        // Each tuple is (item concept, unit). For an empty project, EnsureComplete adds this list
        // as is, so the 3.1 to 3.6 order written here is the order the project gets.
        span[0] = Row("3.1", "Gastos de oficina",
            ("Instalación de faena (oficina, bodega, container)", "GL"),
            ("Teléfono e internet", "mes"),
            ("Radios de comunicación (arriendo)", "mes"),
            ("Implementos de oficina", "mes"),
            ("Gastos bancarios y notariales", "mes"));
        span[1] = Row("3.2", "Arriendos y mant. herramientas",
            ("Arriendo de grúas", "día"),
            ("Arriendo plataformas elevadoras", "día"),
            ("Arriendo de andamios", "mes"),
            ("Mantención herramientas menores", "mes"),
            ("Fletes internos en obra", "GL"));
        span[2] = Row("3.3", "Movilización y viáticos",
            ("Pasajes MO directa", "día"),
            ("Viáticos MO indirecta", "mes"),
            ("Arriendo / traslado en bus", "viaje"));
        span[3] = Row("3.4", "Transporte de materiales / fletes",
            ("Vehículo de terreno (arriendo + combustible)", "mes"),
            ("Fletes especiales (conductores, tableros)", "GL"));
        span[4] = Row("3.5", "Costos por EPP",
            ("EPP indumentaria MO directa", "GL"),
            ("EPP indumentaria MO indirecta", "GL"),
            ("EPP accesorios opcionales", "GL"));
        span[5] = Row("3.6", "Trámites y documentación",
            ("Ensayos eléctricos y protocolos", "GL"),
            ("Boletas de garantía", "un"),
            ("Certificaciones SEC", "GL"),
            ("Trámites municipales y permisos", "GL"));
        // Each call returns new row objects with new Ids, so a caller can keep or mutate the
        // result without affecting rows handed to other callers.
        return list;
    }

    /// <summary>
    /// Garantiza que `data` tenga al menos las 6 categorías de la plantilla.
    /// Cada categoría ausente se inserta ordenada por código.
    /// No sobreescribe categorías existentes.
    /// </summary>
    public static bool EnsureComplete(ProjectFileData data)
    {
        // A null project returns false, the same value as a complete list, so the result alone
        // does not tell the two cases apart.
        if (data == null) return false;
        // A null list is replaced by an empty one, which then takes the empty-list path below and
        // receives all six categories.
        data.GastosOperacionales ??= [];
        var current = data.GastosOperacionales;
        var clean = CreateClean();
        var anyMoved = false;
        // For an empty list, the freshly built rows are added directly without cloning, since
        // CreateClean's objects are not shared with anyone; the method reports true.
        if (current.Count == 0)
        {
            current.AddRange(clean);
            return true;
        }
        foreach (var std in clean)
        {
            // Presence is decided by code alone, compared case-insensitively. An existing category
            // with a matching code is left untouched even if its concept or items differ, and
            // duplicate codes already in the list stay as they are.
            var found = current.Any(c =>
                string.Equals(c.Codigo, std.Codigo, StringComparison.OrdinalIgnoreCase));
            if (found) continue;
            // Insertar manteniendo el orden alfabético por código (3.1 → 3.6).
            var insertIdx = current.FindIndex(c =>
                string.Compare(c.Codigo, std.Codigo, StringComparison.OrdinalIgnoreCase) > 0);
            // FindIndex returns -1 when no existing code is greater, so the category goes at the
            // end.
            if (insertIdx < 0)
                current.Add(CloneCategory(std));
            else
                current.Insert(insertIdx, CloneCategory(std));
            anyMoved = true;
        }
        // True only when at least one category was inserted; an already complete list comes back
        // unchanged with false.
        return anyMoved;
    }

    /// <summary>
    /// Builds new objects copying the code, the concept and each item's concept, unit, quantity and
    /// unit price, with the row amounts set to 0. Detalle is not copied, and the copy gets its own
    /// Id from the property initializer.
    /// </summary>
    private static GastoOperacionalRow CloneCategory(GastoOperacionalRow src)
    {
        return new GastoOperacionalRow
        {
            Codigo = src.Codigo,
            Concepto = src.Concepto,
            MontoClp = 0m,
            Uf = 0m,
            Items = [.. src.Items.Select(i => new GastoOperacionalItemRow
            {
                Concepto = i.Concepto,
                Unidad = i.Unidad,
                Cantidad = i.Cantidad,
                PrecioUnitarioClp = i.PrecioUnitarioClp,
            })],
        };
    }

    /// <summary>
    /// Builds one category with amounts at 0 and one item per (Concepto, Unidad) tuple, in argument
    /// order; with no tuples the category has an empty Items list.
    /// </summary>
    internal static GastoOperacionalRow Row(string codigo, string concepto, params (string Concepto, string Unidad)[] items)
    {
        return new GastoOperacionalRow
        {
            Codigo = codigo,
            Concepto = concepto,
            MontoClp = 0m,
            Uf = 0m,
            Items = [.. items.Select(i => new GastoOperacionalItemRow
            {
                // Cantidad y precio en 0: el usuario los completa.
                Concepto = i.Concepto,
                Unidad = i.Unidad,
                Cantidad = 0m,
                PrecioUnitarioClp = 0m,
            })],
        };
    }
}

/// <summary>
/// One operating-expense category; Codigo is the key EnsureComplete matches and orders on, and
/// Items holds its lines.
/// </summary>
public sealed class GastoOperacionalRow
{
    /// <summary>
    /// The default Id is a new Guid in "N" format, 32 hex digits without hyphens, so each
    /// constructed row gets a distinct value unless it is overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public string Detalle { get; set; } = "";
    public decimal MontoClp { get; set; }
    public decimal Uf { get; set; }
    // Items de la subpartida
    public List<GastoOperacionalItemRow> Items { get; set; } = [];
}
/// <summary>
/// Pairs an index with the Ids of removed rows. The one-argument constructor below fills
/// RemovedItemIds with an empty array, so that path gives an empty list rather than null.
/// </summary>
public sealed record ItemizadoMutationResult(
    int SelectedIndex,
    IReadOnlyList<string> RemovedItemIds)
{
    /// <summary>Resultado que no elimina partidas.</summary>
    public ItemizadoMutationResult(int selectedIndex) : this(selectedIndex, Array.Empty<string>()) { }
}

public sealed class ItemizadoRow
{
    /// <summary>
    /// PartidaId gets a new Guid per instance while Id starts empty; the two identifiers are set
    /// independently.
    /// </summary>
    public Guid PartidaId { get; set; } = Guid.NewGuid();
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public string WBSCode { get; set; } = "";
    public string ParentId { get; set; } = "";
    public int NivelJerarquico { get; set; }
    public bool EsTitulo { get; set; }
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "GL";
    /// <summary>
    /// The JSON names are crossed: Cantidad is read and written as "CantidadCubicada", and
    /// CantidadOriginal as "Cantidad". Changing either attribute changes which stored value lands
    /// in which property.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("CantidadCubicada")]
    public decimal Cantidad { get; set; }
    /// <summary>
    /// CantidadOriginal defaults to 1, while Cantidad defaults to 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("Cantidad")]
    public decimal CantidadOriginal { get; set; } = 1m;
    public string CantidadFormula { get; set; } = string.Empty;
    /// <summary>
    /// Both are nullable, so null means no value has been set, which is distinct from a price of 0.
    /// </summary>
    public decimal? PrecioVentaCongeladoClp { get; set; }
    public DateTime? FechaPrecioVentaCongelado { get; set; }
    public bool ExcluidoCubicacion { get; set; }
    public string MotivoNoCubicar { get; set; } = "";
    public string Observaciones { get; set; } = "";
}
/// <summary>
/// Helper central para normalizar y comparar códigos de materiales/MO.
/// Trim + ToUpperInvariant + colapso de espacios internos. NO remueve guiones
/// ni separadores numéricos: `2.1.1` ≠ `2-1-1`.
/// </summary>
public static class CodeHelper
{
    /// <summary>
    /// Example: "  ab   c " trims and uppercases to "AB   C". One Replace pass turns the three
    /// spaces into two, and a second pass leaves "AB C". Only the space character is collapsed, so
    /// tabs inside the code stay. Null, empty or whitespace-only input returns "".
    /// </summary>
    public static string Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var trimmed = code.Trim().ToUpperInvariant();
        // Colapso iterativo de espacios múltiples (raro, pero defensivo).
        while (trimmed.Contains("  ")) trimmed = trimmed.Replace("  ", " ");
        return trimmed;
    }

    /// <summary>
    /// Two null or blank codes both normalize to "" and therefore match each other.
    /// </summary>
    public static bool Match(string? a, string? b) =>
        Normalize(a) == Normalize(b);
}
public sealed class MaterialRow
{
    public string Codigo { get; set; } = "";
    /// <summary>
    /// Recomputed from Codigo on every read, so it follows edits to Codigo with no separate update.
    /// </summary>
    public string CodigoNormalizado => CodeHelper.Normalize(Codigo);
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Subcategoria { get; set; } = "";
    public string Subcategoria2 { get; set; } = "";
    public string TipoInstalacion { get; set; } = "";
    public string EspecificacionTecnica { get; set; } = "";
    public decimal? DiasInstalacionMaterial { get; set; }
    public int MinimoMaterial { get; set; }
    public decimal MatClp { get; set; }            // MAT $ (CLP)
    public decimal MoClp { get; set; }             // MO $ (CLP)
    // UF derivadas de los CLP con el valor UF aplicado en RecalcularUf.
    public decimal MatUf { get; set; }
    public decimal MoUf { get; set; }
    public decimal UfUsadaClp { get; set; }         // valor UF aplicado en la última conversión

    /// <summary>Precio MAT en CLP; si falta, usa MatUf cuando supera 1000.</summary>
    public decimal MatClpConFallback => MatClp > 0 ? MatClp : (MatUf > 1000 ? MatUf : 0);
    /// <summary>Precio MO en CLP; si falta, usa MoUf cuando supera 15.</summary>
    public decimal MoClpConFallback => MoClp > 0 ? MoClp : (MoUf > 15 ? MoUf : 0);

    /// <summary>Recalcula los valores UF desde la fuente de verdad CLP.</summary>
    public void RecalcularUf(decimal valorUfClp)
    {
        // Both values are recomputed whatever valorUfClp is; only the recorded rate below is
        // guarded.
        MatUf = PriceConversion.ClpToUf(MatClp, valorUfClp);
        MoUf = PriceConversion.ClpToUf(MoClp, valorUfClp);
        // A zero or negative rate leaves UfUsadaClp at its previous value, which then may not be
        // the rate used for the values just computed.
        if (valorUfClp > 0)
            UfUsadaClp = valorUfClp;
    }

    /// <summary>Indica si el precio tiene 180 días o más.</summary>
    public bool RequiereRevisionPrecio
    {
        get
        {
            // default(DateTime) is treated as "no date" and never flags a review.
            if (FechaPrecio == default) return false;
            // Counts whole calendar days, ignoring time of day. A price dated 180 days ago flags
            // and 179 does not; a future date gives a negative count and no flag.
            return (System.DateTime.Today - FechaPrecio.Date).Days >= 180;
        }
    }

    /// <summary>Días desde la fecha de precio hasta hoy.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PrecioAntiguedadDias
    {
        get
        {
            if (FechaPrecio == default) return 0;
            // A future FechaPrecio gives 0 instead of a negative age.
            return System.Math.Max(0, (System.DateTime.Today - FechaPrecio.Date).Days);
        }
    }

    public string MonedaPrecio { get; set; } = "CLP";
    public string Proveedor { get; set; } = "";
    public string Marca { get; set; } = "";
    public string EquivalenciaKey { get; set; } = "";
    public string OrigenPrecio { get; set; } = "Lista de precios";
    /// <summary>
    /// Set to the construction day, so a newly created row has age 0 and no review flag until
    /// FechaPrecio is changed.
    /// </summary>
    public DateTime FechaPrecio { get; set; } = DateTime.Today;
    public string UsuarioPrecio { get; set; } = "";
    public DateTime UltimaActualizacionPrecio { get; set; } = AppClock.Now;
    public PrecioCongeladoRow? PrecioCongelado { get; set; }
    public string EstadoPrecio { get; set; } = "OK";
    // Tipo de fórmula MO asociada al código.
    public string MoFormulaTipo { get; set; } = "";
    // Parámetros de derivación MAT→MO por código.
    public decimal RendimientoDh { get; set; }
    public decimal DiaXPareja { get; set; }
    public decimal MoFactorBase { get; set; }
    public decimal MoPorcentajeMaterial { get; set; } = 2.5m;
    public string Observaciones { get; set; } = "";
}
public sealed class MoDirectaRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Tag { get; set; } = "";                       // e.g., APTO_MO_2.1, APTO_MO_2.2 — dynamic
    public string Cargo { get; set; } = "";
    public int Dotacion { get; set; }
    public decimal SueldoMensualClp { get; set; }                // CLP/Mes
    public List<int> DotacionMensual { get; set; } = [];     // Per-month deployment count
}
/// <summary>
/// FraccionEfectiva example: FraccionObra 1.5 gives 1, -0.2 gives 0, and 0.5 stays 0.5.
/// </summary>
public sealed class MoIndirectaRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Tag { get; set; } = "";                       // e.g., CONST_CON_COMP, JORNAL
    public string Cargo { get; set; } = "";
    public int Dotacion { get; set; }
    public decimal FraccionObra { get; set; } = 1;               // Fraction of one person's time on this project (1 = full time). Editable per row.
    public decimal SueldoMensualClp { get; set; }              // CLP/Mes Base
    public List<int> DotacionMensual { get; set; } = [];     // Per-month deployment count

    // FraccionEfectiva: fracción acotada al rango [0…1] para el cálculo,
    // sin alterar el dato persistido en FraccionObra.
    public decimal FraccionEfectiva =>
        Math.Clamp(FraccionObra, 0m, 1m);
}
public static class Money
{
    /// <summary>
    /// Rounds to whole pesos with halves away from zero: 2.5 becomes 3 and -2.5 becomes -3, where
    /// Math.Round's default banker's rounding would give 2 and -2.
    /// </summary>
    public static decimal Round(decimal clp) => Math.Round(clp, 0, MidpointRounding.AwayFromZero);
}
public sealed class MoProjectionTaskRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public int[] CantidadesMensuales { get; set; } = [];
}
public sealed class NegotiatedDiscountRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public decimal DescuentoPct { get; set; }
    /// <summary>
    /// Both checks run independently, so a blank code with a 150% discount yields two messages, and
    /// an empty list means the row passed. The bounds are inclusive, so 0 and 100 pass. The "0.##"
    /// format shows at most two decimals, e.g. 120.5 prints as "Descuento 120.5% fuera de rango
    /// [0-100].".
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(Codigo)) issues.Add("El descuento negociado necesita un código de material/equipo.");
        if (DescuentoPct < 0 || DescuentoPct > 100) issues.Add($"Descuento {DescuentoPct:0.##}% fuera de rango [0-100].");
        return issues;
    }
}
public sealed class OfferPlanReferenceRow
{
    public string Revision { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Disciplina { get; set; } = "Electricidad";
}
public sealed class OfferProductSpecificationRow
{
    public string Categoria { get; set; } = "";
    public string Marca { get; set; } = "";
    public string Especificacion { get; set; } = "";
}
/// <summary>
/// Offer settings whose initializers provide the defaults for a new offer: company and recipient
/// data, boilerplate texts, inclusion flags, template choices and signature data.
/// </summary>
public sealed class OfferPdfSettings
{
    public string CompanyName { get; set; } = "";
    public string CompanyRut { get; set; } = "";
    public string CompanyAddress { get; set; } = "";
    public string CompanyPhone { get; set; } = "";
    public string CompanyEmail { get; set; } = "";
    public string CompanyWebsite { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string ClientLogoPath { get; set; } = "";
    public string OfferNumber { get; set; } = "";
    public string RevisionTag { get; set; } = "Rev 0";
    public string OfferTitle { get; set; } = "PRESUPUESTO INSTALACIONES ELÉCTRICAS";
    public DateTime OfferDate { get; set; } = DateTime.Today;
    public string RecipientName { get; set; } = "Sr.";
    public string RecipientCompany { get; set; } = "";
    public string ClientRut { get; set; } = "";
    public string ClientAddress { get; set; } = "";
    /// <summary>Kilómetro de la obra que cita la carta de oferta.</summary>
    public decimal ClientKilometer { get; set; }
    public string Reference { get; set; } = "Presupuesto Instalaciones Eléctricas";
    public string MontajeText { get; set; } = "Instalaciones Eléctricas y Canalización de corrientes débiles.";
    public string ProjectDuration { get; set; } = "18 meses";
    public int ValidityDays { get; set; } = 30;
    public bool IncludeIvaNote { get; set; } = true;
    public bool UseManualNetAmountUf { get; set; }
    public decimal ManualNetAmountUf { get; set; }
    public bool ShowUnitPricesInItemizado { get; set; } = true;
    public bool ShowCostComponentDistribution { get; set; } = true;
    public bool OcultarGgYUtilidadEnResumen { get; set; } = true;
    public int TemplateOption { get; set; } = 1;
    public int ExcelTemplateOption { get; set; } = 1;
    /// <summary>
    /// In raw string literals the lines between the quote marks become the text, joined by
    /// newlines. Because the closing quotes sit at column 0, nothing is stripped and there is no
    /// leading or trailing newline. Each line is one clause.
    /// </summary>
    public string ScopeText { get; set; } = """
Suministro y montaje de tableros eléctricos y sus equipamientos.
Suministro y montaje de alimentadores generales y de distribución.
Suministro y montaje de escalerillas y bandejas porta conductores según proyecto.
Montaje de equipos de iluminación.
Canalización y cableado de distribución de iluminación, enchufes, computación, fuerza y climatización.
Canalización y enlauchado de sistemas de corrientes débiles según proyecto.
""";
    public string ExclusionsText { get; set; } = """
No se incluyen equipos de la compañía eléctrica, celda de medida ni pagos por ningún concepto a la distribuidora de la zona.
No se incluye el suministro de equipos de iluminación.
No se incluye suministro ni montaje de tableros de otras especialidades, salvo los indicados en proyecto.
No se incluye el sistema de cableado estructurado, CCTV, detección de incendio, citofonía, control de acceso ni otros sistemas de corrientes débiles.
No se incluyen izamientos ni desplazamientos de materiales y equipos (verticales y horizontales), los cuales deben ser considerados por la constructora.
No se consideran obras civiles: cámaras, excavaciones, retapes, compactados, bases de montaje, calados, pinturas, etc.
No se consideran los circuitos no proyectados en cuadro de carga ni en diagramas unilineales.
""";
    /// <summary>
    /// Each line follows a "label : value" layout.
    /// </summary>
    public string CommercialConditionsText { get; set; } = """
Monto : De acuerdo con el valor neto indicado en la oferta comercial.
Impuestos : Se debe agregar 19% IVA.
Moneda del contrato : El contrato será firmado en Unidades de Fomento (UF).
Anticipo : 15% contado.
Saldo : Estados de pago mensuales conforme a avance de obra (pago a 30 días de recepción de factura).
Suministro de equipos : Facturados y cobrados al 100% del suministro, según programa oficial de obra.
Plazo : Según duración indicada en la oferta.
Póliza de garantía de ejecución inmediata : 15% por anticipo y 5% por fiel cumplimiento.
Retenciones : 5% de cada estado de pago hasta enterar un 5% del monto total de la oferta.
Devolución de retenciones : Canjeable por pólizas de garantía a la recepción provisoria de la obra.
Multas : 0,1% (1 por mil) por cada día de atraso imputable al contratista.
Tope de multas : 5% del monto del contrato.
""";
    public string NormativeAssumptionsText { get; set; } = """
Cumplimiento estricto de la normativa eléctrica vigente en Chile según los Pliegos Técnicos Normativos RIC (N° 01 al N° 19) de la SEC y DS N° 8/2019.
Todos los materiales, conductores, canalizaciones y aparamenta de protección consideran certificación y sello SEC.
Se considera la tramitación y obtención de la declaración de puesta en servicio TE1 ante la SEC para la recepción final.
""";
    public string ObservationsText { get; set; } = """
Se consultan las siguientes marcas de equipos o similar calidad, previa aprobación por parte de la ITO.
""";
    public bool IncludeEquipmentBrands { get; set; } = true;
    public string EquipmentBrandsText { get; set; } = """
Tableros Eléctricos : BETEL, EMBU o equivalente técnico.
Equipamiento de tableros : Schneider Electric, Legrand o equivalente técnico.
Generadores Eléctricos : ELECTROPOWER o equivalente técnico.
Artefactos : Living Light o equivalente técnico.
""";
    public bool IncludeDrawingList { get; set; } = true;
    public List<OfferPlanReferenceRow> Planos { get; set; } = [];
    public List<OfferProductSpecificationRow> Productos { get; set; } = [];
    public bool IncludePresentationLetter { get; set; } = true;
    public string PresentationLetterTitle { get; set; } = "CARTA DE PRESENTACIÓN";
    /// <summary>
    /// The empty line becomes a blank line between the two paragraphs.
    /// </summary>
    public string PresentationLetterText { get; set; } = """
Mediante la presente, adjuntamos nuestra oferta por las obras eléctricas y canalizaciones de corrientes débiles, para la ejecución de las instalaciones del proyecto indicado. El alcance, exclusiones, condiciones comerciales, marcas y listado de antecedentes forman parte integral de esta oferta.

En caso de cualquier consulta, por favor sírvase dirigirla a nuestros contactos indicados al pie de esta carta.
""";
    public bool PageBreakAfterPresentationLetter { get; set; }
    public string SignatureName { get; set; } = "";
    public string SignatureRut { get; set; } = "";
    public string SignatureRole { get; set; } = "";
    public string SignatureRegistroSec { get; set; } = "";
    public string SignatureSecClass { get; set; } = "Clase A";
    public string SignaturePhone { get; set; } = "";
    public string SignatureEmail { get; set; } = "";
    public string SignatureImagePath { get; set; } = "";
    /// <summary>
    /// Width and height both default to 0.
    /// </summary>
    public int SignatureWidthMm { get; set; }
    public int SignatureHeightMm { get; set; }
}
