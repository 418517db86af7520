using System.Text.Json.Serialization;
using MileTo;

namespace MileTo
{
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(ProjectFileData))]
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
}
