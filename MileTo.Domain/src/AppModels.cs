using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Datos del selector "Ítems Orientativos" (vista Electrical). Equivalente a EPP_PLANTILLA del src/app.js.
/// </summary>
public class EppItemRow
{
    /// <summary>Identificador del ítem.</summary>
    public string Id { get; set; } = "";
    /// <summary>Descripción del concepto.</summary>
    public string Concepto { get; set; } = "";
    /// <summary>Cantidad por defecto.</summary>
    public decimal Cantidad { get; set; } = 1;
    /// <summary>Precio unitario CLP por defecto.</summary>
    public decimal PrecioUnitarioClp { get; set; }
}

/// <summary>
/// Fila del resumen de estado de pagos mensual.
/// </summary>
public class EstadoPagoMesRow
{
    /// <summary>Cantidad de ejecución del mes (para curva S).</summary>
    public decimal Cantidad { get; set; }
    /// <summary>Descripción del concepto (sección o ítem).</summary>
    public string Concepto { get; set; } = "";
    /// <summary>Columna MESn (acumulado del mes).</summary>
    public decimal Mes { get; set; }
}

/// <summary>
/// Sección del catálogo ITEMS ENERGIZACIÓN sheets/js (orden = columna LUGAR).
/// </summary>
public class EppSeccionRow
{
    /// <summary>Clave única de la sección.</summary>
    public string Id { get; set; } = "";
    /// <summary>Título (reemplazo de {#cliente}).</summary>
    public string Titulo { get; set; } = "";
    /// <summary>Texto breve bajo SECCIÓN / esquina del encabezado (columna 5 del .xls).</summary>
    public string Badge { get; set; } = "";
    /// <summary>Ítems dentro de la sección (texto por defecto; el usuario edita tras cargar).</summary>
    public List<EppItemRow> Items { get; set; } = new();
}

/// <summary>
/// Configuración del estado de valoración <c>sheets/js/EstadoPago.js</c> (.mat valorizaciones).
/// </summary>
public class EstadoPagoConfig
{
    /// <summary>Año de la primera hoja (<c>hojasIncluidas[0]</c> del .mat).</summary>
    public int Anio { get; set; }
    /// <summary>Mes de inicio: 1 Enero … 12 Diciembre.</summary>
    public int MesInicio { get; set; }
    /// <summary>Cantidad de meses a generar (hojas).</summary>
    public int CantMeses { get; set; }
    /// <summary>R3: anticipo (fracción 0–1).</summary>
    public decimal AnticipoPct { get; set; }
    /// <summary>R4: retención (fracción 0–1).</summary>
    public decimal RetencionPct { get; set; }
    /// <summary>IVA sobre base venta tras r3 y r4 (fracción 0–1). <c>NIVA=0.19</c> en EstadoPago.js.</summary>
    public decimal IvaPct { get; set; }
}

/// <summary>
/// JSON source generation context for the project file data (compact, non-indented output).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}
