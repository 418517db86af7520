using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// AOT-compatible JSON serializer context for <see cref="ProjectFileData"/> and its nested types.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext { }
