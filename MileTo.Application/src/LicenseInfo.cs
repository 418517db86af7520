/*
 * Immutable license details: company, RUT, validity window and status.
 */
namespace MileTo;

public sealed record LicenseInfo(
    string Company,
    string Rut,
    DateTime IssuedAt,
    DateTime ExpiresAt,
    LicenseStatus Status
);
