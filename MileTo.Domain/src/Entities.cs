/*
 * Defines the domain data: projects, items, measurement sheets and priced resources, budget
 * headers and lines, clients, and result records for conversion and validation. Each entity starts
 * with a new GUID string as its Id, and records refer to one another through string Id fields such
 * as ProyectoId, ItemId and CabeceraPresupuestoId. ProyectoTransform, TransformItem and
 * TransformCubicacion nest those entities into one tree of a project, its items, their
 * cubicaciones and their rows. EstadoMedicionHelper converts between the EstadoMedicion enum, its
 * int values and its canonical strings, and MedicionValidator uses it to check one measurement
 * row.
 */
namespace MileTo;

using System.Text.Json.Serialization;

// ── Proyecto (Presupuesto) ─────────────────────────────────────────────────────

public sealed class Proyecto
{
    /// <summary>
    /// Every new instance gets a fresh GUID string; a deserializer or caller that sets Id replaces
    /// it. Required strings start empty rather than null, and a null FechaModificacion means the
    /// record has no modification time yet.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Nombre { get; set; } = string.Empty;
    public int Orden { get; set; }
    public string? Nota { get; set; }
    public string UsuarioModificacion { get; set; } = string.Empty;
    public DateTime? FechaModificacion { get; set; }
}

// ── Item ──────────────────────────────────────────────────────────────────────

public sealed class Item
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ProyectoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// The default equals EstadoMedicionHelper.ToStringCanonical(EstadoMedicion.Nuevo), so a new
    /// item's state passes EstadoMedicionHelper.IsValid.
    /// </summary>
    public string Estado { get; set; } = "Nuevo";
    public int Orden { get; set; }
    public string? Notas { get; set; }
    public string? ParrafoCompleto { get; set; }
    public string? ParrafoUsuario { get; set; }
    public string UsuarioModificacion { get; set; } = string.Empty;
    public DateTime? FechaModificacion { get; set; }
}

// ── Cubicacion ─────────────────────────────────────────────────────────────────

public sealed class Cubicacion
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ItemId { get; set; } = string.Empty;
    public string? Plano { get; set; }
    public string? Codigo { get; set; }
    public string? RevisionProyecto { get; set; }
    /// <summary>
    /// Starts at 1, not 0. MediaAnchura below is nullable, so null means no value was given, which
    /// is different from zero.
    /// </summary>
    public int ColumnasCantidad { get; set; } = 1;
    public decimal? MediaAnchura { get; set; }
    public int Orden { get; set; }
    public string UsuarioModificacion { get; set; } = string.Empty;
    public DateTime? FechaModificacion { get; set; }
}

// ── CubicacionRow ───────────────────────────────────────────────────────────────

// ── MeasurementLineRow ──────────────────────────────────────────────────────────

// ── Recurso ─────────────────────────────────────────────────────────────────────

public sealed class Recurso
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Codigo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public string? RecursoAvanzado { get; set; }
    public string? RecursoDescripcion { get; set; }
    public string? RecursoAlias { get; set; }
    public string Unidad { get; set; } = string.Empty;
    public string? Capitulo { get; set; }
    public string? Marca { get; set; }
    public decimal Precio { get; set; }
    public string UsuarioModificacion { get; set; } = string.Empty;
    public DateTime? FechaModificacion { get; set; }

    /// <summary>
    /// Uses decimal arithmetic, so there is no binary rounding: Precio 12.50 and cantidad 3 give
    /// 37.50. A negative cantidad gives a negative total, and a product beyond the decimal range
    /// throws OverflowException.
    /// </summary>
    public decimal CalcularTotal(decimal cantidad)
    {
        return Precio * cantidad;
    }
}

// ── Presupuesto ─────────────────────────────────────────────────────────────────

internal static class NumeroPresupuesto
{
    /// <summary>
    /// Random.Shared can be used from several threads at once. CabeceraPresupuesto's property
    /// initializer calls this method, so each header object gets a number when it is constructed.
    /// </summary>
    public static string Generate()
    {
        // Reads UtcNow once, so the year, month and day come from the same date. The random
        // suffix is six padded digits, so numbers keep one length and rarely collide on the same
        // day. For 2025-03-07 with draw 7 the result is "TPM250307000007".
        var ahora = DateTimeOffset.UtcNow;
        return "TPM" 
            + (ahora.Year - 2000)
            + ahora.Month.ToString("D2")
            + ahora.Day.ToString("D2")
            + Random.Shared.Next(0, 1_000_000).ToString("D6");
    }
}

public sealed class CabeceraPresupuesto
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// The name must be fully qualified because the property NumeroPresupuesto hides the class of
    /// the same name inside this type. The initializer runs on every construction, including
    /// deserialization, and then any stored value overwrites it, so each construction draws a
    /// random number.
    /// </summary>
    public string NumeroPresupuesto { get; set; } = MileTo.NumeroPresupuesto.Generate();
    public string? Estado { get; set; }
    public string? Cliente { get; set; }
    public string? Proyecto { get; set; }
    public string? CondicionesPago { get; set; }
    public string? NumeroUnidades { get; set; }
    /// <summary>
    /// Both timestamps are read separately at construction, so they can differ by a few ticks.
    /// Unlike the entities above, they are not nullable.
    /// </summary>
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
}

public sealed class LineaPresupuesto
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ItemId { get; set; } = string.Empty;
    public string CabeceraPresupuestoId { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public string? Nota { get; set; }
    public int Orden { get; set; }
    public string? Piso { get; set; }
    public string? Capitulo { get; set; }
    public string? Marca { get; set; }
    public decimal Precio { get; set; }
    public string? Unidad { get; set; }
    public decimal Unidades { get; set; }
    public string? UsuarioModificacion { get; set; }
    public DateTime FechaModificacion { get; set; } = DateTime.UtcNow;
}

// ── Cliente y PresupuestoItem ───────────────────────────────────────────────────

public sealed class Cliente
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// CIF defaults to empty and is never null by default, while NIF and the address fields are
    /// nullable.
    /// </summary>
    public string CIF { get; set; } = string.Empty;
    public string? NIF { get; set; }
    public string? Direccion { get; set; }
    public string? CP { get; set; }
    public string? Poblacion { get; set; }
    public string? Provincia { get; set; }
}

public sealed class PresupuestoItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string CabeceraPresupuestoId { get; set; } = string.Empty;
    public string? ParrafoCompleto { get; set; }
    public string? ParrafoUsuario { get; set; }
    public string UsuarioModificacion { get; set; } = string.Empty;
    public DateTime? FechaModificacion { get; set; }
}

// ── ConversionResult ────────────────────────────────────────────────────────────

public sealed class ConversionResult
{
    /// <summary>
    /// Empty collection defaults mean that none of the lists is null unless a caller sets it to
    /// null.
    /// </summary>
    public IReadOnlyList<ConversionActionEntry> Actions { get; set; } = [];
    public IReadOnlyList<ConversionLogEntry> Warnings { get; set; } = [];
    public IReadOnlyList<ConversionLogEntry> Errors { get; set; } = [];

    /// <summary>
    /// Only Errors decides success, so a result that has warnings and no errors still counts as
    /// successful.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0;
}

public sealed class ConversionActionEntry
{
    public string Tipo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Typed as Guid, while the entities above store their Ids as strings.
    /// </summary>
    public Guid EntidadId { get; set; }
}

public sealed class ConversionLogEntry
{
    public string Mensaje { get; set; } = string.Empty;
    public int Linea { get; set; }
    public string? Columna { get; set; }
}

// ── Recursos de conversión (lookup) ─────────────────────────────────────────────

public sealed class RecursoConversion
{
    /// <summary>
    /// null! only silences the nullable warning; Recurso stays null at run time until it is
    /// assigned.
    /// </summary>
    public Recurso Recurso { get; set; } = null!;
    public string TipoRecurso { get; set; } = "MOA";
}

// ── ProyectoTransform (Pipeline) ─────────────────────────────────────────────────

public sealed class ProyectoTransform
{
    /// <summary>
    /// Same null! pattern. Items starts empty, and each level of the tree adds its own list: Items,
    /// then Cubicaciones, then Rows.
    /// </summary>
    public Proyecto Proyecto { get; set; } = null!;
    public List<TransformItem> Items { get; set; } = [];
}

public sealed class TransformItem
{
    public Item Item { get; set; } = null!;
    public List<TransformCubicacion> Cubicaciones { get; set; } = [];
}

public sealed class TransformCubicacion
{
    public Cubicacion Cubicacion { get; set; } = null!;
    public List<CubicacionRow> Rows { get; set; } = [];
}

public sealed class ProjectMetadata
{
    /// <summary>
    /// JsonPropertyOrder fixes the serialized order as FileVersion, Name, CreatedAt, Version,
    /// whatever the declaration order. CreatedAt is kept as a round-trip "o" string of a UTC time,
    /// ending in Z.
    /// </summary>
    [JsonPropertyOrder(1)] public int FileVersion { get; set; } = 1;
    [JsonPropertyOrder(2)] public string? Name { get; set; }
    [JsonPropertyOrder(3)] public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    [JsonPropertyOrder(4)] public string? Version { get; set; } = "1.0.0";
}

// ── Estado de Medición ───────────────────────────────────────────────────────────

/// <summary>
/// Estados posibles de una medición.
/// </summary>
public enum EstadoMedicion
{
    /// <summary>
    /// The numeric values must stay in step with the int overload of ToStringCanonical and the
    /// order of GetAllValid; renumbering them would map ints to the wrong text.
    /// </summary>
    Nuevo = 0,
    PendienteRevisar = 1,
    RevisarExcepcion = 2,
    RevisarPredecible = 3,
    Revisado = 4,
    Mal = 5
}

/// <summary>
/// Helper estático para validación y conversión de estados de medición.
/// </summary>
public static class EstadoMedicionHelper
{
    /// <summary>
    /// Convierte un string a EstadoMedicion.
    /// </summary>
    /// <param name="estado">String de estado (case-insensitive).</param>
    /// <returns>EstadoMedicion parseado.</returns>
    /// <exception cref="InvalidOperationException">Si el estado no es válido.</exception>
    public static EstadoMedicion Parse(string estado)
    {
        // Lower-casing makes the match case-insensitive, so "REVISADO" gives Revisado. Nothing is
        // trimmed and accents are compared as written, so "Nuevo " and "Revisar excepción" both
        // throw. A null estado throws NullReferenceException before the switch runs.
        return estado.ToLowerInvariant() switch
        {
            "nuevo" => EstadoMedicion.Nuevo,
            "pendiente de revisar" => EstadoMedicion.PendienteRevisar,
            "revisar excepcion" => EstadoMedicion.RevisarExcepcion,
            "revisar predecible" => EstadoMedicion.RevisarPredecible,
            "revisado" => EstadoMedicion.Revisado,
            "mal" => EstadoMedicion.Mal,
            _ => throw new InvalidOperationException(
                $"Estado de medición inválido: '{estado}'. " +
                $"Valores aceptados: Nuevo, Pendiente de revisar, Revisar excepcion, " +
                $"Revisar predecible, Revisado, Mal")
        };
    }

    /// <summary>
    /// Intenta parsear un string a EstadoMedicion.
    /// </summary>
    /// <returns>true si el parseo fue exitoso.</returns>
    public static bool TryParse(string estado, out EstadoMedicion result)
    {
        // Catches only InvalidOperationException, so a null input still throws
        // NullReferenceException out of TryParse. When parsing fails, result is set to Nuevo, so
        // callers must check the return value.
        try
        {
            result = Parse(estado);
            return true;
        }
        catch (InvalidOperationException)
        {
            result = EstadoMedicion.Nuevo;
            return false;
        }
    }

    /// <summary>
    /// Convierte EstadoMedicion a su representación string canónica.
    /// </summary>
    public static string ToStringCanonical(EstadoMedicion estado)
    {
        // Returns exactly the strings that Parse accepts, so Parse(ToStringCanonical(x)) returns x
        // for all six members. A value cast from an int outside 0–5 reaches the default arm and
        // throws.
        return estado switch
        {
            EstadoMedicion.Nuevo => "Nuevo",
            EstadoMedicion.PendienteRevisar => "Pendiente de revisar",
            EstadoMedicion.RevisarExcepcion => "Revisar excepcion",
            EstadoMedicion.RevisarPredecible => "Revisar predecible",
            EstadoMedicion.Revisado => "Revisado",
            EstadoMedicion.Mal => "Mal",
            _ => throw new InvalidOperationException($"Estado desconocido: {estado}")
        };
    }

    /// <summary>
    /// Convierte un enum int a su representación string canónica.
    /// </summary>
    /// <param name="estado">Valor int del enum (0-5).</param>
    /// <returns>String canónico.</returns>
    /// <exception cref="InvalidOperationException">Si el valor no está en el rango del enum.</exception>
    public static string ToStringCanonical(int estado)
    {
        // Matches on the raw number: 3 gives "Revisar predecible", and 6 or -1 throws.
        return estado switch
        {
            0 => "Nuevo",
            1 => "Pendiente de revisar",
            2 => "Revisar excepcion",
            3 => "Revisar predecible",
            4 => "Revisado",
            5 => "Mal",
            _ => throw new InvalidOperationException($"Estado desconocido: {estado}")
        };
    }

    /// <summary>
    /// Valida si un string es un estado válido.
    /// </summary>
    public static bool IsValid(string estado)
    {
        // Validity is found by trying to parse and catching the exception for invalid text, so
        // each invalid string costs a thrown exception.
        return TryParse(estado, out _);
    }

    /// <summary>
    /// Obtiene todos los estados válidos como array.
    /// </summary>
    public static string[] GetAllValid()
    {
        // The array lists the states in enum order, so an element's index equals its
        // EstadoMedicion value. A new array is built on each call, so callers can change it
        // freely.
        return
[
            "Nuevo",
            "Pendiente de revisar",
            "Revisar excepcion",
            "Revisar predecible",
            "Revisado",
            "Mal"
        ];
    }
}

// ── ValidationResult ──────────────────────────────────────────────────────────

public class ValidationResult
{
    /// <summary>
    /// The property has no setter, but the list itself can be changed. AddError appends to it and
    /// keeps duplicates.
    /// </summary>
    public List<string> Errors { get; } = new();

    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Always the opposite of IsValid.
    /// </summary>
    public bool HasError => Errors.Count > 0;

    public void AddError(string error)
    {
        Errors.Add(error);
    }
}

// ── MedicionValidator ─────────────────────────────────────────────────────────

public static class MedicionValidator
{
    /// <summary>
    /// Every check runs, so all problems are reported at once: a row with Unidades 0 and Signo 0
    /// gets two errors. A null or empty Estado skips the state check, and any other value must be
    /// accepted by EstadoMedicionHelper.IsValid. A null value throws NullReferenceException on the
    /// first check.
    /// </summary>
    public static ValidationResult Validate(MeasurementLineRow value)
    {
        ValidationResult result = new ValidationResult();

        if (value.Unidades == 0)
            result.AddError("Unidades no puede ser cero");

        if (value.Signo == 0)
            result.AddError("Signo no puede ser cero");

        if (!string.IsNullOrEmpty(value.Estado) && !EstadoMedicionHelper.IsValid(value.Estado))
            result.AddError($"Estado inválido: {value.Estado}");

        return result;
    }
}
