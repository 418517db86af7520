using QuestPDF.Infrastructure;

namespace MileTo.Infrastructure;

/// <summary>
/// Sets the QuestPDF licence; every PDF exporter calls it before Document.Create.
/// </summary>
public static class QuestPdfBootstrap
{
    public static void EnsureCommunityLicense()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }
}
