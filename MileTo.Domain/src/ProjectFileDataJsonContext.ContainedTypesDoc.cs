using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Source-generated serialization context for
/// <see cref="ProjectFileData"/> and the types it contains.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
