using System.Text.Json.Serialization;

namespace MileTo;

[JsonSerializable(typeof(ProjectFileData))]
[JsonSourceGenerationOptions(WriteIndented = false)]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
{
}
