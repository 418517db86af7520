using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo
{
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(ProjectFileData))]
    public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext
    {
    }
}
