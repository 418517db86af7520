using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>Source-generated serializer context for AOT portability.</summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
