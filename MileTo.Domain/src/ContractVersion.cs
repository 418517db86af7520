using System.Security.Cryptography;
using System.Text;

namespace MileTo;

/// <summary>
/// Identifica una versión de un contrato.
/// </summary>
public sealed record ContractVersionId(string Value)
{
    public static ContractVersionId New() => new(Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A null value throws immediately; empty strings are not rejected here.
    /// </summary>
    public static ContractVersionId From(string value) => new(value ?? throw new ArgumentNullException(nameof(value)));
    public override string ToString() => Value;
}

/// <summary>
/// Una versión es un snapshot inmutable del contrato en un momento dado.
/// El hash garantiza integridad para auditoría.
/// </summary>
public sealed class ContractVersion
{
    public required ContractVersionId Id { get; init; }
    public required ContractId ContractId { get; init; }

    /// <summary>
    /// Número secuencial de la versión (1, 2, 3...). Se calcula en el use case.
    /// </summary>
    public int VersionNumber { get; set; }

    /// <summary>
    /// Snapshot del contrato serializado como JSON.
    /// </summary>
    public string SnapshotJson { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA-256 del snapshot, calculado al momento de crear la versión.
    /// Usado para detectar modificaciones accidentales o inválidas durante el seguimiento.
    /// </summary>
    public string Hash { get; set; } = string.Empty;

    /// <summary>
    /// Justificación opcional. Por ejemplo: "Aumentó el presupuesto en $5M por obra adicional".
    /// </summary>
    public string Comments { get; set; } = string.Empty;

    /// <summary>
    /// Guarda quién creó esta versión. ESENCIAL para auditoría.
    /// </summary>
    public string CreatedBy { get; init; } = string.Empty;

    /// <summary>
    /// Cuándo se creó la versión. Inmutable.
    ///
    ///  NUNCA hagas: CreatedUtc = DateTime.UtcNow (en el constructor)
    /// Siempre asignar explícitamente en el use case con un ITimeProvider.
    /// </summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Indica si esta versión está aprobada.
    /// </summary>
    public bool IsApproved { get; set; }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes: always 64 characters. Any change to the JSON
    /// text, including whitespace or property order, yields a different hash, so snapshots must be
    /// serialized identically to compare.
    /// </summary>
    public static string ComputeHash(string snapshotJson)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(snapshotJson));
        // Lowercasing keeps stored hashes comparable as plain strings, since Convert.ToHexString
        // emits uppercase.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
