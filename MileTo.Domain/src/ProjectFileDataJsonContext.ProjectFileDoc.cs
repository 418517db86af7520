using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// JSON serialization context for project file source generation.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
