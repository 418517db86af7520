using System.Text.Json.Serialization;

namespace MileTo;

// Source generation avoids reflection-based serializer construction for ProjectFileData.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}
