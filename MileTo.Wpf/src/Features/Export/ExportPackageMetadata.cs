/*
 * Carries the project details written into the final package manifest and used for the ZIP name.
 */
namespace MileTo.Wpf.Features.Export;

public sealed record ExportPackageMetadata(
    string ProjectTitle,
    string ClientName,
    string StateText,
    string VersionText,
    decimal TotalClp,
    decimal TotalUf,
    bool MuestraUf);
