/*
 * Licence enumerations: kinds of error when reading a licence file, and licence statuses.
 */
namespace MileTo;

public enum LicenseError
{
    FileNotFound,
    CorruptFile,
    InvalidSignature,
    InvalidPayload,
    IoError
}

public enum LicenseStatus
{
    NotActivated,
    Valid,
    GracePeriod,
    Expired,
    Invalid
}
