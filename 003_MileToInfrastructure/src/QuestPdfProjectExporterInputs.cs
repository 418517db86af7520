namespace MileTo.Infrastructure;

// Optional inputs of QuestPdfProjectExporter.Generate. The generator reads none of their members
// yet; callers may pass them to carry the data along with the JSON payload.

/// <summary>
/// A section of a consolidated offer (several budgets rendered as one document).
/// </summary>
public sealed class ConsolidatedOfferSection
{
}

/// <summary>
/// The context files exported beside the offer document.
/// </summary>
public sealed class ContextExportPackage
{
}

/// <summary>
/// Options of one image (plan, photo) placed in the project export.
/// </summary>
public sealed class ProjectExportImageOptions
{
}
