/*
 * Turns the export screen's state into a status and two permissions. Conditions are tested in a
 * fixed order and the first one that fails decides the status, so with no open project the status
 * is NoProject whatever the other flags say.
 */
namespace MileTo;

public sealed record ExportEligibility(
    ExportEligibilityStatus Status,
    bool CanExportActions,
    bool CanDeliverPackage);

public static class ExportEligibilityEvaluator
{
    public static ExportEligibility Evaluate(
        bool hasOpenProject,
        bool canExportDocuments,
        bool isReadOnly,
        int blockingCount,
        bool isBusy,
        bool hasSelectedDocuments)
    {
        if (!hasOpenProject)
            return new ExportEligibility(ExportEligibilityStatus.NoProject, false, false);

        if (!canExportDocuments)
            return new ExportEligibility(ExportEligibilityStatus.NoPermission, false, false);

        if (isReadOnly)
            return new ExportEligibility(ExportEligibilityStatus.ReadOnly, false, false);

        if (blockingCount > 0)
            return new ExportEligibility(ExportEligibilityStatus.HasBlockers, false, false);

        // Once project, permission, writability and blockers pass, export actions stay enabled
        // even while busy or with no documents selected; delivering the package needs both of
        // those as well.
        bool canExport = true;
        if (isBusy)
            return new ExportEligibility(ExportEligibilityStatus.Busy, canExport, false);

        if (!hasSelectedDocuments)
            return new ExportEligibility(ExportEligibilityStatus.NoDocumentsSelected, canExport, false);

        return new ExportEligibility(ExportEligibilityStatus.Allowed, true, true);
    }
}
