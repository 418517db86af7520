/*
 * Holds a fixed in-memory catalogue of help topics for the quantity-takeoff toolbar and serves it
 * three ways: lookup by id, free-text search, and the full ordered list. The catalogue is built
 * once by a static field initializer, and the shown code never changes it, so every call reads the
 * same ten topics in the same order. GetTopic never returns null, because an unknown id falls back
 * to the first entry. Search returns a lazily filtered view over the same topic objects rather
 * than copies of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo.Wpf.Shell;

/// <summary>
/// Static, so every caller shares the single _topics list, and these members offer no way to add,
/// remove or reload topics at run time.
/// </summary>
public static class HelpTopicRepository
{
    /// <summary>
    /// Declaration order matters in three places: GetTopic falls back to the first element (the
    /// Ctrl+F search topic), AllTopics exposes this order unchanged, and Search keeps it in its
    /// results. Every topic here has the same Category value, so any query that is a substring of
    /// that category text returns all ten topics.
    /// </summary>
    private static readonly List<HelpTopic> _topics =
    [
        // ====================================================================
        // BARRA DE CUBICACIÓN (Ctrl+F, Alt+A, Alt+D, Ins, Ctrl+D, Supr, etc.)
        // ====================================================================
        new HelpTopic
        {
            // GetTopic matches Ids ordinally and without regard to case, so Ids need to be unique
            // regardless of case. If two Ids differed only by case, the earlier one would always
            // be returned, and the later one could only be reached through Search or AllTopics.
            Id = "search",
            Category = "Barra de Cubicación",
            Title = "Buscar en Tabla de Cubicación",
            Shortcut = "Ctrl+F",
            Subtitle = "Filtro dinámico y resaltado de texto en tiempo real",
            Icon = "🔍",
            WhatIsIt = "Es una barra de búsqueda instantánea integrada en la tabla de materiales. Permite escribir cualquier fragmento de texto, código de insumo o valor y salta automáticamente a las filas coincidentes.",
            WhenToUse = "Úsalo en partidas con muchos materiales (más de 15 líneas) o cuando necesites encontrar rápidamente un conductor específico (ej. 'EVA 2.5'), un automático o una tubería sin tener que desplazarte manualmente.",
            RealExampleTitle = "Ejemplo Real: Auditoría de conductores libres de halógeno",
            RealExampleStory = "En un presupuesto de oficinas corporativas con exigencia de norma SEC RIC N°04, necesitas verificar si todos los cables presupuestados son libres de halógeno tipo EVA o si quedó algún cable NYA antiguo. Presionas Ctrl+F, escribes 'NYA' y el sistema te confirma de inmediato si existe algún ítem obsoleto para reemplazar.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Abrir el buscador", "Haz clic en el icono de lupa o presiona Ctrl+F desde cualquier casilla de la planilla."),
                new HelpStep("2", "Escribir el término", "Digita el código o descripción (ej: '2.5', 'EMT', 'Legrand'). Las coincidencias se iluminan de inmediato en amarillo."),
                new HelpStep("3", "Limpiar y cerrar", "Presiona la tecla Escape (Esc) para limpiar el filtro y volver a ver la lista completa.")
            },
            EstimatorTip = "No necesitas escribir palabras completas; con escribir '20mm' o 'curva c' encontrarás todas las líneas relacionadas.",
            CommonMistakes = "Olvidar limpiar el buscador pensando que se borraron materiales: si ves menos filas de lo normal, presiona Esc para desactivar el filtro activo."
        },
        new HelpTopic
        {
            Id = "matriz",
            Category = "Barra de Cubicación",
            Title = "Vista Cubicación por Matriz",
            Shortcut = "Alt+A",
            Subtitle = "Distribución espacial por sectores arquitectónicos y pisos",
            Icon = "▦",
            WhatIsIt = "Muestra la planilla de cubicación en forma de matriz de doble entrada: las filas son los materiales y las columnas son los sectores de la obra (Subterráneo 1, Piso 1, Piso 2, Áreas Comunes, etc.).",
            WhenToUse = "Es el modo estándar cuando el proyecto tiene planos por niveles. Permite ingresar las mediciones directas que tomas de cada plano por piso, sumando automáticamente el total.",
            RealExampleTitle = "Ejemplo Real: Cubicar tuberías de alimentación por piso",
            RealExampleStory = "Al medir el plano de canalizaciones del alimentador general, mides 12 metros en el Subterráneo 1 y 28 metros en el Piso 1. En la columna 'Sub-1' escribes 12 y en 'Piso 1' escribes 28. QubiCost suma automáticamente 40 metros en la columna Total sin usar calculadora.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Activar la vista", "Presiona el botón de cuadrícula ▦ o el atajo Alt+A."),
                new HelpStep("2", "Ubicar la celda de sector", "Desplázate con las flechas del teclado hasta la columna del piso que estás midiendo."),
                new HelpStep("3", "Digitar la medición", "Escribe la cantidad (ej. 15.5) y presiona Enter. El subtotal y el precio total de la partida se actualizan en el acto.")
            },
            EstimatorTip = "Puedes usar fórmulas matemáticas directas en las casillas (ej: '=12+8.5*2') y QubiCost calculará el resultado exacto.",
            CommonMistakes = "Ingresar el total de la obra en una sola columna en vez de repartirlo entre los pisos correspondientes, perdiendo trazabilidad para compras."
        },
        new HelpTopic
        {
            Id = "detalle",
            Category = "Barra de Cubicación",
            Title = "Vista Detalle de Recursos",
            Shortcut = "Alt+D",
            Subtitle = "Desglose financiero con precios unitarios, rendimientos y códigos",
            Icon = "☰",
            WhatIsIt = "Presenta la partida en formato de lista corrida analítica, mostrando el código maestro del insumo, unidad de medida, cantidad consolidada, precio unitario de compra y costo total.",
            WhenToUse = "Úsala para revisar costos unitarios, ajustar márgenes, negociar compras con proveedores o verificar que ningún material tenga precio en cero.",
            RealExampleTitle = "Ejemplo Real: Chequeo de precios unitarios antes de emitir oferta",
            RealExampleStory = "Antes de cerrar la oferta económica de un tablero de fuerza, cambias a Vista Detalle (Alt+D) y ordenas mentalmente los ítems: detectas que el interruptor de 3x160A representa el 60% del costo total del tablero. Te enfocas en cotizar ese insumo clave con el proveedor mayorista.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Cambiar a Vista Detalle", "Haz clic en el icono de lista ☰ o presiona Alt+D."),
                new HelpStep("2", "Revisar columnas clave", "Examina el precio unitario ($ P.U.) y el total de cada insumo."),
                new HelpStep("3", "Editar precios si es necesario", "Haz doble clic sobre el precio unitario para ajustarlo manualmente según cotización de último minuto.")
            },
            EstimatorTip = "Si un precio unitario aparece en rojo o en cero, significa que ese insumo no tiene cotización en el banco de precios y afectará el margen.",
            CommonMistakes = "Intentar repartir cantidades por pisos desde esta vista: el detalle muestra el total global consolidado; para repartir por pisos usa Vista Matriz (Alt+A)."
        },
        new HelpTopic
        {
            Id = "zonalibre",
            Category = "Barra de Cubicación",
            Title = "Modo Zona Libre (Global)",
            Shortcut = "Botón 🌐",
            Subtitle = "Cálculo directo continuo sin desglose obligatorio de sectores",
            Icon = "🌐",
            WhatIsIt = "Modo de cubicación simplificado donde solo se ingresa una cantidad total única para el material, sin obligar a detallar en qué piso o sector se instala.",
            WhenToUse = "Ideal para anteproyectos, presupuestos preliminares de rápida entrega, obras lineales de un solo piso (galpones, bodegas) o partidas globales de mano de obra y trámites TE1.",
            RealExampleTitle = "Ejemplo Real: Presupuesto express de un galpón industrial",
            RealExampleStory = "Un cliente pide una estimación en 30 minutos para la iluminación de una bodega abierta de 800 m². No hay pisos ni subterráneos. Activas Modo Zona Libre, ingresas 30 campanas LED de 150W y 250m de cable directamente en una sola casilla. Listo en 5 minutos.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Activar Zona Libre", "Haz clic en el botón de globo terráqueo 🌐 en la barra superior."),
                new HelpStep("2", "Ingresar metrajes directos", "Coloca la cantidad total en la columna única de cantidad."),
                new HelpStep("3", "Asignar partida", "QubiCost transfiere esa cantidad directa al presupuesto general.")
            },
            EstimatorTip = "Si más adelante el cliente aprueba el proyecto y exige entrega por etapas, puedes cambiar a 'Por Zonas' sin perder los totales.",
            CommonMistakes = "Usar Zona Libre en edificios de 15 pisos con entregas por avance de obra, ya que la constructora te exigirá saber cuánto material va por piso."
        },
        new HelpTopic
        {
            Id = "porzonas",
            Category = "Barra de Cubicación",
            Title = "Modo Por Zonas / Pisos",
            Shortcut = "Botón 🏢",
            Subtitle = "Estructura vertical por subterráneos, niveles y departamentos",
            Icon = "🏢",
            WhatIsIt = "Activa la sectorización arquitectónica vertical del proyecto, habilitando las columnas configuradas en las Zonas del Proyecto (Sub-2, Sub-1, Piso 1 al N, Cubierta, etc.).",
            WhenToUse = "Obligatorio en proyectos de edificación en altura, condominios residenciales y obras con programación de avances por niveles o sectores.",
            RealExampleTitle = "Ejemplo Real: Edificio habitacional de 10 pisos",
            RealExampleStory = "El ITO solicita la lista de compra exclusiva para la losa del Piso 3. Como cubicaste en Modo Por Zonas, filtras la columna Piso 3 y obtienes exactamente los metros de tubería y cajas que deben despacharse a obra para esa fecha sin despilfarros.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Activar Por Zonas", "Presiona el botón de edificio 🏢."),
                new HelpStep("2", "Comprobar sectores", "Verifica que las cabeceras coincidan con los niveles de tu plano."),
                new HelpStep("3", "Completar la matriz", "Registra las mediciones de cada sector respectivo.")
            },
            EstimatorTip = "Si tienes 5 pisos idénticos (pisos tipo), cúbica el Piso 2 y usa la función de tipologías o multiplica la columna para ahorrar horas de trabajo.",
            CommonMistakes = "Dejar columnas vacías por error cuando el material sí se instala en ese nivel, generando descuadres en el pedido de obra."
        },
        new HelpTopic
        {
            Id = "add",
            Category = "Barra de Cubicación",
            Title = "Agregar Material a Partida",
            Shortcut = "Tecla Insert / +",
            Subtitle = "Inserción de nuevo renglón de insumo técnico",
            Icon = "＋",
            WhatIsIt = "Agrega una nueva fila de insumo a la partida activa para incorporar conductores, canalizaciones, artefactos, protecciones o mano de obra.",
            WhenToUse = "Cada vez que al revisar el plano detectes un componente adicional necesario para armar la partida (ej. abrazaderas, conectores, coplas o tarugos).",
            RealExampleTitle = "Ejemplo Real: Completar fijaciones para tubería EMT",
            RealExampleStory = "Cubicaste 100 metros de tubería EMT de 20mm pero falta la ferretería de soporte. Presionas la tecla 'Insert', escribes 'Abrazadera Caddy 20mm', unidad 'u', cantidad 60 y precio unitario. La partida queda técnicamente completa y costeada.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Presionar Insert o (+)", "Haz clic en el botón '+' azul o pulsa la tecla Insert de tu teclado."),
                new HelpStep("2", "Seleccionar o escribir insumo", "Escribe el nombre o selecciona desde el banco sugerido."),
                new HelpStep("3", "Definir unidad y metraje", "Especifica unidad (m, u, kg, cj) y la cantidad requerida.")
            },
            EstimatorTip = "Escribe el código maestro si te lo sabes de memoria para autocompletar la descripción y el precio al instante.",
            CommonMistakes = "Agregar insumos que ya estaban en otra partida similar en lugar de usar 'Duplicar fila' para ahorrar tiempo."
        },
        new HelpTopic
        {
            Id = "duplicate",
            Category = "Barra de Cubicación",
            Title = "Duplicar Fila Seleccionada",
            Shortcut = "Ctrl+D",
            Subtitle = "Clonación instantánea de insumo y mediciones",
            Icon = "📋",
            WhatIsIt = "Copia exactamente la fila seleccionada con todas sus mediciones por piso, factores de desperdicio y fórmulas a una nueva línea.",
            WhenToUse = "Cuando tienes un insumo gemelo que lleva las mismas medidas pero cambia de color, calibre o especificación (ej. Fase roja, Neutro blanco y Tierra verde en el mismo ducto).",
            RealExampleTitle = "Ejemplo Real: Circuitos de enchufes con 3 conductores idénticos",
            RealExampleStory = "Mediste 180 metros de tubería para enchufes. El circuito lleva 3 conductores: Fase, Neutro y Tierra. Cubicas el conductor Fase (180m). Luego presionas Ctrl+D dos veces: ya tienes los 3 cables con 180m exactos en 2 segundos; solo renombras el color o código de cada uno.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Seleccionar la fila origen", "Haz clic sobre el material que ya tiene las mediciones cargadas."),
                new HelpStep("2", "Presionar Ctrl+D", "Pulsa Ctrl+D o el botón 📋 de la barra."),
                new HelpStep("3", "Ajustar la variante", "Cambia el calibre o la descripción técnica en la fila duplicada.")
            },
            EstimatorTip = "Es la herramienta más productiva para cableado trifásico: cubica una fase completa y clona para las otras dos.",
            CommonMistakes = "Olvidar cambiar el código o color en la copia, dejando dos filas con el mismo insumo duplicado sin querer."
        },
        new HelpTopic
        {
            Id = "delete",
            Category = "Barra de Cubicación",
            Title = "Eliminar Material de Partida",
            Shortcut = "Tecla Supr",
            Subtitle = "Remover fila y recalcular costos inmediatamente",
            Icon = "🗑️",
            WhatIsIt = "Elimina permanentemente el insumo seleccionado de la partida activa y actualiza en tiempo real los costos directos y márgenes del proyecto.",
            WhenToUse = "Para retirar materiales descartados por cambio de diseño o errores de ingreso.",
            RealExampleTitle = "Ejemplo Real: Modificación de especificación técnica",
            RealExampleStory = "La constructora envía una adenda informando que ya no se colocarán placas de acero inoxidable sino de policarbonato blanco. Seleccionas las placas de acero inoxidable, presionas 'Supr', confirmas y el costo se reajusta al instante.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Marcar la fila", "Haz clic en la fila que deseas remover."),
                new HelpStep("2", "Presionar Supr", "Presiona la tecla Supr (Delete) o el icono de papelera 🗑️."),
                new HelpStep("3", "Verificar recálculo", "Observa cómo el total de la partida disminuye automáticamente.")
            },
            EstimatorTip = "Si te equivocas, puedes presionar Ctrl+Z (Deshacer) para recuperar la fila eliminada.",
            CommonMistakes = "Presionar Supr teniendo seleccionada toda la partida en lugar de una sola fila de material."
        },
        new HelpTopic
        {
            Id = "replace",
            Category = "Barra de Cubicación",
            Title = "Buscar y Reemplazar Material",
            Shortcut = "Ctrl+H",
            Subtitle = "Sustitución en lote en todo el presupuesto",
            Icon = "🔍▾",
            WhatIsIt = "Permite cambiar un material por otro en todas las partidas del presupuesto en un solo clic, sin perder ninguna de las mediciones ya realizadas.",
            WhenToUse = "Para cambiar de marca por quiebre de stock en el mercado o para cotizar alternativas de ahorro (Value Engineering).",
            RealExampleTitle = "Ejemplo Real: Reemplazo masivo por quiebre de stock",
            RealExampleStory = "Tu distribuidor te avisa que no hay stock nacional de Tubo Conduit PVC 20mm y ofrece Tubo Conduit Cañería de 20mm al mismo precio. En vez de editar 45 partidas una por una, abres Ctrl+H, seleccionas el material origen y el nuevo. En 1 segundo las 45 partidas quedan actualizadas.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Abrir herramienta", "Presiona Ctrl+H o el menú de Reemplazar."),
                new HelpStep("2", "Elegir insumo origen y destino", "Selecciona el material actual y el nuevo insumo del banco."),
                new HelpStep("3", "Ejecutar reemplazo", "Revisa la lista de partidas afectadas y presiona 'Aplicar a todo el proyecto'.")
            },
            EstimatorTip = "Ideal para presentar 'Opción A' y 'Opción B' a un cliente con diferentes marcas de artefactos.",
            CommonMistakes = "Reemplazar un material con unidad en metros por uno con unidad en unidades (ej. cable por cajas), lo que distorsionaría los cálculos."
        },
        new HelpTopic
        {
            Id = "family",
            Category = "Barra de Cubicación",
            Title = "Cambio de Línea o Familia Masivo",
            Shortcut = "Ctrl+Shift+H",
            Subtitle = "Ingeniería de valor y migración de series completas",
            Icon = "🔄",
            WhatIsIt = "Reemplaza una serie completa de aparatos o conductores (ej: interruptor simple, doble, combinación, enchufe normal y enchufe schuko) por otra serie equivalente.",
            WhenToUse = "Para comparar el costo total de instalar la línea estándar (económica) vs una línea de lujo (arquitectónica) en todo un edificio.",
            RealExampleTitle = "Ejemplo Real: Comparativa de costo entre dos líneas de artefactos",
            RealExampleStory = "El mandante quiere saber cuánto se encarece la obra si cambia de la línea Bticino Matix a Legrand Arteor. Abres Ctrl+Shift+H, seleccionas la familia de origen y la familia destino. QubiCost mapea cada módulo equivalente y te entrega la diferencia exacta de presupuesto en pesos.",
            Steps = new List<HelpStep>
            {
                new HelpStep("1", "Abrir cambio de familia", "Presiona Ctrl+Shift+H."),
                new HelpStep("2", "Seleccionar familias", "Elige la familia actual y la familia de destino."),
                new HelpStep("3", "Revisar mapeo técnico", "Confirma que cada aparato se corresponda correctamente y aplica el cambio.")
            },
            EstimatorTip = "Genera un clon o versión del proyecto antes de cambiar familias para presentar ambas alternativas al mandante.",
            CommonMistakes = "No revisar insumos especiales de la serie (como dimmers o tomas RJ45) que puedan requerir bastidores distintos."
        }
    ];

    /// <summary>
    /// Looks up a topic by Id using an ordinal, case-insensitive comparison, so "SEARCH" and
    /// "search" both return the first topic. A null or unknown id makes FirstOrDefault yield null,
    /// because string.Equals with a null argument returns false, and the ?? then substitutes the
    /// first topic, so callers always get something to display. For example, GetTopic("Matriz")
    /// returns the matrix-view topic, while GetTopic("xyz") returns the Ctrl+F search topic.
    /// First() cannot throw here because the initializer fills the list.
    /// </summary>
    public static HelpTopic GetTopic(string id) =>
        _topics.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? _topics.First();

    /// <summary>
    /// Filters topics by a substring of seven text fields: Title, Subtitle, Shortcut, WhatIsIt,
    /// RealExampleTitle, RealExampleStory and Category. WhenToUse, Steps, EstimatorTip,
    /// CommonMistakes and Id are not searched, so text that appears only in those fields produces
    /// no hit.
    /// </summary>
    public static IEnumerable<HelpTopic> Search(string query)
    {
        // A null, empty or whitespace-only query means no filter. The backing list itself is
        // returned, in declaration order.
        if (string.IsNullOrWhiteSpace(query))
            return _topics;
        // The query is trimmed and lowered once, and each field is lowered per comparison, so the
        // ordinal Contains below behaves case-insensitively. Lowercasing keeps accents:
        // "CUBICACIÓN" matches the category, but "cubicacion" without the accent does not.
        // Example: " Ctrl+D " becomes "ctrl+d" and matches the duplicate-row topic through its
        // Shortcut and its story.
        var q = query.Trim().ToLowerInvariant();
        // A match in any one field is enough, since the tests are joined with ||. The result is a
        // deferred LINQ query, so it is evaluated again on each enumeration, lowercasing every
        // field of every topic each time. A caller that needs a stable count or several passes
        // should materialize it with ToList.
        return _topics.Where(t =>
            t.Title.ToLowerInvariant().Contains(q) ||
            t.Subtitle.ToLowerInvariant().Contains(q) ||
            t.Shortcut.ToLowerInvariant().Contains(q) ||
            t.WhatIsIt.ToLowerInvariant().Contains(q) ||
            t.RealExampleTitle.ToLowerInvariant().Contains(q) ||
            t.RealExampleStory.ToLowerInvariant().Contains(q) ||
            t.Category.ToLowerInvariant().Contains(q));
    }

    /// <summary>
    /// Exposes the backing list through a read-only interface without copying it. Callers see the
    /// topics in declaration order, as the same instances that GetTopic and Search return.
    /// </summary>
    public static IReadOnlyList<HelpTopic> AllTopics => _topics;
}
