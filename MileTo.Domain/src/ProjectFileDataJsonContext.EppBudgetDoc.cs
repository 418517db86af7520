using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Contexto source-generated para serialización AOT-safe de ProjectFileData.
/// Cubre también el sub-objeto EppBudgetData.
/// </summary>
[JsonSerializable(typeof(ProjectFileData))]
[JsonSourceGenerationOptions(WriteIndented = false)]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext;
