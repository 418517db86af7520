using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Serializador fuente-generado (source-gen STJ 10) para <see cref="ProjectFileData"/>.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}
