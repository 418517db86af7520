/*
 * Holds a fixed, process-wide list of project templates: one blank template and four preset
 * budgets, each preset being a two-level numbered outline. BuildCatalog builds the list once, on
 * the first read of All, by calling each builder in a set order. Blank then searches that shared
 * list for the template flagged EsEnBlanco. In every preset, each whole-number row is followed by
 * its dotted child rows, so a template reads as a group line followed by that group's items.
 */
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Holds no state apart from the lazily built list; All and Blank both read through TemplatesLazy,
/// so no builder runs more than once per process.
/// </summary>
public static class ProjectTemplateCatalog
{
    /// <summary>
    /// A Lazy&lt;T&gt; created from a delegate defaults to thread-safe execution-and-publication
    /// mode. Concurrent first reads therefore run BuildCatalog once, and every caller receives the
    /// same list instance.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ProjectTemplate>> TemplatesLazy = new(BuildCatalog);

    /// <summary>
    /// Returns the same list object on every call after the first; the templates inside it are
    /// built once and shared by all readers.
    /// </summary>
    public static IReadOnlyList<ProjectTemplate> All => TemplatesLazy.Value;

    /// <summary>
    /// Runs a linear search on each access. First throws InvalidOperationException when nothing
    /// matches, but BuildBlankTemplate is the only builder that sets EsEnBlanco to true, so exactly
    /// one template matches.
    /// </summary>
    public static ProjectTemplate Blank => All.First(t => t.EsEnBlanco);

    /// <summary>
    /// The order of the Add calls is the order that All exposes, with the blank template at index
    /// 0. If a second template had EsEnBlanco set to true, Blank would return whichever came first
    /// here.
    /// </summary>
    private static IReadOnlyList<ProjectTemplate> BuildCatalog()
    {
        var list = new List<ProjectTemplate>();

        list.Add(BuildBlankTemplate());
        list.Add(BuildResidentialBuildingTemplate());
        list.Add(BuildIndustrialWarehouseTemplate());
        list.Add(BuildSolarPvPlantTemplate());
        list.Add(BuildCommercialRetailTemplate());

        return list;
    }

    /// <summary>
    /// The only template with EsEnBlanco true and the only one with zero rows; Blank depends on
    /// that flag to find it.
    /// </summary>
    private static ProjectTemplate BuildBlankTemplate()
    {
        // Filas uses Array.Empty, the runtime's single cached empty array, instead of allocating a
        // new empty list.
        return new ProjectTemplate
        {
            Id = "blank",
            Nombre = "Presupuesto en Blanco",
            Subtitulo = "Sin partidas preconfiguradas",
            Descripcion = "Inicia un proyecto limpio desde cero para importar una tabla o crear partidas manualmente.",
            NormaSec = "General",
            Icono = "📄",
            EsEnBlanco = true,
            Filas = Array.Empty<ProjectTemplateItemRow>()
        };
    }

    /// <summary>
    /// Thirty-one rows: six whole-number rows coded 1 to 6, followed by twenty-five dotted rows.
    /// The groups have three, five, five, five, four and three children respectively.
    /// </summary>
    private static ProjectTemplate BuildResidentialBuildingTemplate()
    {
        // Row arguments are positional: code, text, a boolean, a unit string and a decimal. The
        // boolean is true exactly on the whole-number codes, and each of those rows carries GL and
        // 1m. Dotted rows carry GL, UN or ML with values such as 150m or 240m. Every dotted code,
        // for example 2.4, sits after its parent code 2 and before the next whole-number code.
        return new ProjectTemplate
        {
            Id = "residential_building",
            Nombre = "Edificio Residencial en Altura",
            Subtitulo = "Vivienda colectiva y servicios comunes",
            Descripcion = "Estructura completa para edificios habitacionales: empalmes, tableros generales, shaft eléctrico vertical, departamentos tipo, servicios comunes y certificación SEC TE1.",
            NormaSec = "RIC N° 01, 02, 03, 08, 10",
            Icono = "🏢",
            EsEnBlanco = false,
            Filas = new List<ProjectTemplateItemRow>
            {
                new("1", "OBRAS PRELIMINARES Y FAENAS", true, "GL", 1m),
                new("1.1", "Empalme provisorio y tablero de faena certificado", false, "GL", 1m),
                new("1.2", "Trazados, replanteos y canalizaciones primarias", false, "GL", 1m),
                new("1.3", "Protecciones provisorias y faenas de montaje", false, "GL", 1m),

                new("2", "ALIMENTADORES Y TABLEROS GENERALES", true, "GL", 1m),
                new("2.1", "Tablero General de Servicios Comunes (TGSC) autosoportado", false, "UN", 1m),
                new("2.2", "Tablero de Emergencia y Transferencia Automática (TTA)", false, "UN", 1m),
                new("2.3", "Banco de medidores concentrados y nichos normativos (RIC N° 01)", false, "GL", 1m),
                new("2.4", "Alimentador principal libre de halógeno H07Z1-K / EVA", false, "ML", 150m),
                new("2.5", "Escalerillas portaconductores en shaft vertical con sello cortafuego", false, "ML", 45m),

                new("3", "DEPARTAMENTOS TIPO", true, "GL", 1m),
                new("3.1", "Tablero de Distribución de Alumbrado y Enchufes (TDA)", false, "UN", 40m),
                new("3.2", "Circuitos de alumbrado embutido LED con interruptores 9/12 y 9/15", false, "UN", 120m),
                new("3.3", "Circuitos de enchufes generales 10A/16A con protección diferencial", false, "UN", 240m),
                new("3.4", "Circuitos especiales de fuerza cocina y logia 16A (RIC N° 10)", false, "UN", 80m),
                new("3.5", "Alimentación termoeléctrico y aire acondicionado", false, "UN", 40m),

                new("4", "SERVICIOS COMUNES Y EQUIPOS", true, "GL", 1m),
                new("4.1", "Iluminación de pasillos, cajas de escala y accesos con sensores", false, "UN", 60m),
                new("4.2", "Alumbrado de emergencia autónomo con autonomía 90 min (RIC N° 08)", false, "UN", 30m),
                new("4.3", "Fuerza y control para sala de bombas de agua potable", false, "GL", 1m),
                new("4.4", "Fuerza sistema de presurización de cajas de escala", false, "GL", 1m),
                new("4.5", "Alimentación eléctrica portones vehiculares y control de acceso", false, "GL", 1m),

                new("5", "PUESTA A TIERRA Y CORRIENTES DÉBILES", true, "GL", 1m),
                new("5.1", "Malla de puesta a tierra de protección y servicio (RIC N° 06)", false, "GL", 1m),
                new("5.2", "Citofonía digital intercomunicada y control de accesos", false, "GL", 1m),
                new("5.3", "Canalizaciones para corrientes débiles y fibra óptica (Ley de Ductos)", false, "GL", 1m),
                new("5.4", "Sistema de Circuito Cerrado de Televisión (CCTV)", false, "GL", 1m),

                new("6", "ENSAYOS Y CERTIFICACIÓN SEC", true, "GL", 1m),
                new("6.1", "Pruebas de aislación, continuidad y medición de resistividad", false, "GL", 1m),
                new("6.2", "Planos As-Built y carpeta técnica de obra", false, "GL", 1m),
                new("6.3", "Declaración y tramitación TE1 ante SEC", false, "GL", 1m)
            }
        };
    }

    /// <summary>
    /// Twenty-six rows in six groups, with four, three, four, three, three and three children
    /// respectively.
    /// </summary>
    private static ProjectTemplate BuildIndustrialWarehouseTemplate()
    {
        // Follows the same positional row layout and unit strings as the residential template. The
        // dotted rows restart at .1 under each new whole-number code, so 3.1 directly follows 2.3.
        return new ProjectTemplate
        {
            Id = "industrial_warehouse",
            Nombre = "Galpón Industrial / Fabril",
            Subtitulo = "Fuerza motriz e infraestructura industrial",
            Descripcion = "Especializado para plantas productivas, centros logísticos y maestranzas: subestación, distribución pesada, iluminación High-Bay, circuitos trifásicos y mallas profundas.",
            NormaSec = "RIC N° 04, 06, 10, 11",
            Icono = "🏭",
            EsEnBlanco = false,
            Filas = new List<ProjectTemplateItemRow>
            {
                new("1", "EMPALME Y SUBESTACIÓN DEDICADA", true, "GL", 1m),
                new("1.1", "Acometida de media tensión y celdas de seccionamiento", false, "GL", 1m),
                new("1.2", "Transformador trifásico en aceite / seco con cuba de contención", false, "UN", 1m),
                new("1.3", "Tablero General de Fuerza y Alumbrado (TGFA) IP55", false, "UN", 1m),
                new("1.4", "Banco automático de condensadores para corrección de factor de potencia", false, "UN", 1m),

                new("2", "CANALIZACIONES INDUSTRIALES", true, "GL", 1m),
                new("2.1", "Bandejas portacables tipo escalerilla galvanizada en caliente", false, "ML", 220m),
                new("2.2", "Tuberías Conduit de acero galvanizado (CAG) a la vista", false, "ML", 350m),
                new("2.3", "Cajas de paso y derivación estancas IP66", false, "UN", 45m),

                new("3", "FUERZA MOTRIZ Y MAQUINARIA", true, "GL", 1m),
                new("3.1", "Tableros de Distribución de Fuerza Seccionales (TDF)", false, "UN", 4m),
                new("3.2", "Alimentadores trifásicos para maquinaria y compresores", false, "ML", 180m),
                new("3.3", "Tomas de corriente industriales CEE trifásicas 3P+N+T 32A/63A", false, "UN", 18m),
                new("3.4", "Circuitos de parada de emergencia y enclavamientos de seguridad", false, "GL", 1m),

                new("4", "ILUMINACIÓN INDUSTRIAL HIGH-BAY", true, "GL", 1m),
                new("4.1", "Luminarias industriales tipo campana LED UFO High-Bay 150W/200W IP65", false, "UN", 36m),
                new("4.2", "Proyectores LED exteriores perimetrales sobre poste", false, "UN", 12m),
                new("4.3", "Tablero de control y encendido por contactores / fotoceldas", false, "UN", 1m),

                new("5", "PUESTA A TIERRA EQUIPOTENCIAL Y PARARRAYOS", true, "GL", 1m),
                new("5.1", "Malla de tierra profunda con soldadura exotérmica (RIC N° 06)", false, "GL", 1m),
                new("5.2", "Anillo equipotencial perimetral a estructura metálica", false, "ML", 120m),
                new("5.3", "Sistema de captación de descargas atmosféricas (pararrayos)", false, "UN", 1m),

                new("6", "PRUEBAS, PROTOCOLOS Y TRAMITACIÓN TE1", true, "GL", 1m),
                new("6.1", "Inspección termográfica de tableros y conexiones bajo carga", false, "GL", 1m),
                new("6.2", "Protocolo de medición de resistencia de puesta a tierra", false, "GL", 1m),
                new("6.3", "Tramitación y certificación TE1 Industrial ante SEC", false, "GL", 1m)
            }
        };
    }

    /// <summary>
    /// Twenty-four rows in six groups, with two, four, three, four, two and three children
    /// respectively.
    /// </summary>
    private static ProjectTemplate BuildSolarPvPlantTemplate()
    {
        // Row 2.2 carries 1200m, the largest quantity in the catalog; every whole-number row here
        // still carries GL and 1m like those in the other presets.
        return new ProjectTemplate
        {
            Id = "solar_pv_plant",
            Nombre = "Planta Solar Fotovoltaica PMGD / On-Grid",
            Subtitulo = "Generación renovable y medición neta",
            Descripcion = "Diseñado para instalaciones fotovoltaicas industriales, techos solares y plantas PMGD bajo el pliego técnico RIC N° 19 y ley de Net Billing / PMGD.",
            NormaSec = "RIC N° 19, RIC N° 06",
            Icono = "☀️",
            EsEnBlanco = false,
            Filas = new List<ProjectTemplateItemRow>
            {
                new("1", "ESTRUCTURAS Y MONTAJE MECÁNICO", true, "GL", 1m),
                new("1.1", "Hincado de perfiles o anclaje sobre cubierta metálica", false, "GL", 1m),
                new("1.2", "Estructura de montaje coplanar / inclinada de aluminio anodizado", false, "GL", 1m),

                new("2", "CAMPO FOTOVOLTAICO (LADO DC)", true, "GL", 1m),
                new("2.1", "Módulos fotovoltaicos monocristalinos Tier-1 (550W+)", false, "UN", 200m),
                new("2.2", "Cableado solar especializado 1x6mm² 1500V resistente a rayos UV", false, "ML", 1200m),
                new("2.3", "Conectores MC4 originales IP68 y fusibles gPV", false, "GL", 1m),
                new("2.4", "Caja combinadora de strings (String Box) con seccionador y SPD DC", false, "UN", 2m),

                new("3", "INVERSORES Y CONVERSIÓN", true, "GL", 1m),
                new("3.1", "Inversores solares trifásicos On-Grid de string con MPPT múltiple", false, "UN", 2m),
                new("3.2", "Sistema de monitoreo remoto y comunicaciones Modbus/RS485", false, "GL", 1m),
                new("3.3", "Sensores de radiación solar y temperatura de módulo", false, "UN", 2m),

                new("4", "CONEXIÓN AC E INTERCONEXIÓN", true, "GL", 1m),
                new("4.1", "Tablero de Agrupación y Evacuación AC con protecciones termomagnéticas", false, "UN", 1m),
                new("4.2", "Descargadores de sobretensión tipo SPD AC Clase I+II", false, "UN", 1m),
                new("4.3", "Interruptor motorizado con protección anti-isla (relé de red)", false, "UN", 1m),
                new("4.4", "Empalme bidireccional y equipo de medición con módem autorizado", false, "GL", 1m),

                new("5", "SISTEMA DE PUESTA A TIERRA Y EQUIPOTENCIALIDAD", true, "GL", 1m),
                new("5.1", "Malla a tierra de campo fotovoltaico e inversores", false, "GL", 1m),
                new("5.2", "Aterramiento de estructuras y marcos de módulos con grapas dentadas", false, "GL", 1m),

                new("6", "ENSAYOS Y CERTIFICACIÓN SEC TE4", true, "GL", 1m),
                new("6.1", "Pruebas de curva I-V, tensión de circuito abierto (Voc) e Isc", false, "GL", 1m),
                new("6.2", "Informe técnico de puesta en marcha y manual de operación", false, "GL", 1m),
                new("6.3", "Declaración y tramitación TE4 ante la SEC", false, "GL", 1m)
            }
        };
    }

    /// <summary>
    /// Twenty-four rows in five groups, with three, five, four, four and three children. It is the
    /// only preset with fewer than six groups, so its codes stop at 5.3.
    /// </summary>
    private static ProjectTemplate BuildCommercialRetailTemplate()
    {
        // The Id values are distinct lowercase keys across all five templates; BuildCatalog adds
        // whatever the builders return without comparing Ids.
        return new ProjectTemplate
        {
            Id = "commercial_retail",
            Nombre = "Local Comercial / Retail / Oficinas",
            Subtitulo = "Comercio, climatización y datos",
            Descripcion = "Adecuado para locales en centros comerciales, strip centers y oficinas corporativas: tableros con respaldo UPS, iluminación focalizada LED, circuitos HVAC y cableado estructurado.",
            NormaSec = "RIC N° 02, 08, 10",
            Icono = "🏬",
            EsEnBlanco = false,
            Filas = new List<ProjectTemplateItemRow>
            {
                new("1", "EMPALME Y TABLERO GENERAL", true, "GL", 1m),
                new("1.1", "Tablero General de Alumbrado y Fuerza (TGAF) embutido/sobrepuesto", false, "UN", 1m),
                new("1.2", "Sistema ininterrumpido de potencia (UPS On-Line) para cajas y servidores", false, "UN", 1m),
                new("1.3", "Tablero seccional de computación y corrientes débiles", false, "UN", 1m),

                new("2", "ILUMINACIÓN COMERCIAL Y ARQUITECTÓNICA", true, "GL", 1m),
                new("2.1", "Rieles electrificados trifásicos con focos proyectores LED orientables", false, "ML", 48m),
                new("2.2", "Paneles LED 60x60 embutidos en cielo americano para oficinas", false, "UN", 24m),
                new("2.3", "Tiras LED decorativas en faldones y vitrinas comerciales", false, "ML", 35m),
                new("2.4", "Iluminación de emergencia y señalética de escape (RIC N° 08)", false, "UN", 12m),
                new("2.5", "Alimentación de letrero luminoso exterior con reloj programador", false, "GL", 1m),

                new("3", "CIRCUITOS DE FUERZA Y CLIMATIZACIÓN", true, "GL", 1m),
                new("3.1", "Circuitos de enchufes normales para servicio y vitrinas", false, "UN", 32m),
                new("3.2", "Circuitos de enchufes regulados UPS para terminales POS y cajas", false, "UN", 16m),
                new("3.3", "Alimentación eléctrica para equipos de aire acondicionado (HVAC)", false, "UN", 4m),
                new("3.4", "Fuerza para cortina de aire en acceso principal", false, "UN", 1m),

                new("4", "CORRIENTES DÉBILES, RED DE DATOS Y SEGURIDAD", true, "GL", 1m),
                new("4.1", "Puntos de red de datos Cat6 con placas dobles y certificación de enlace", false, "UN", 20m),
                new("4.2", "Gabinete mural Rack de 9U con patch panel y ordenadores", false, "UN", 1m),
                new("4.3", "Canalización y cableado para cámaras de seguridad CCTV", false, "GL", 1m),
                new("4.4", "Sistema de detección temprana de humo y alarma de incendio", false, "GL", 1m),

                new("5", "PUESTA A TIERRA Y CERTIFICACIÓN TE1", true, "GL", 1m),
                new("5.1", "Conexión a malla a tierra del centro comercial y electrodo local", false, "GL", 1m),
                new("5.2", "Ensayos de aislamiento y rotulación integral de circuitos", false, "GL", 1m),
                new("5.3", "Declaración SEC TE1 para habilitación comercial", false, "GL", 1m)
            }
        };
    }
}
