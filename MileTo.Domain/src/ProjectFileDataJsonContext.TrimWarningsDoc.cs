using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Contexto fuente para serializar <see cref="ProjectFileData"/> sin reflexión (evita IL2026/IL3050 en AOT).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
