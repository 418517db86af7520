using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Contexto de serialización generado por el compilador para <see cref="ProjectFileData"/>.
/// Evita reflexión en tiempo de ejecución y garantiza AOT-compatibilidad (trimming / Native AOT).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
