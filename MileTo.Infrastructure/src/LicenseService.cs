/*
 * Loads and activates a local licence file. The constructor applies any licence already stored,
 * and Activate reads a chosen file, parses it with the public key, stores its text, then applies
 * it. Parse feeds Apply, which sets both Status and CurrentLicense from one payload. Without a
 * public key no parse succeeds, so the status ends Invalid, or stays NotActivated when nothing is
 * stored.
 */
using System.Security.Cryptography;

namespace MileTo.Infrastructure;

/// <summary>
/// Licencia local en archivo <c>.qclic</c> (<see cref="QclicDocument"/>): se valida con la clave pública
/// del emisor y, activada, se guarda en <see cref="ProductPaths.LicenseFile"/>. Sin clave pública no hay
/// archivo que valide: el programa no trae ninguna.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly RSA? publicKey;

    public LicenseService(RSA? publicKey = null)
    {
        this.publicKey = publicKey;
        var stored = ProductPaths.LicenseFile();
        if (File.Exists(stored))
            Apply(Read(stored));
    }

    public LicenseStatus Status { get; private set; } = LicenseStatus.NotActivated;

    public bool IsReadOnly => Status is LicenseStatus.Expired or LicenseStatus.Invalid;

    public LicenseInfo CurrentLicense { get; private set; }

    public string LicenseeCompanyName => CurrentLicense?.Company;

    public Result<LicenseInfo, LicenseError> Activate(string qclicFilePath)
    {
        if (!File.Exists(qclicFilePath))
            return Result<LicenseInfo, LicenseError>.Failure(LicenseError.FileNotFound);
        string text;
        try
        {
            text = File.ReadAllText(qclicFilePath);
        }
        catch (IOException)
        {
            return Result<LicenseInfo, LicenseError>.Failure(LicenseError.IoError);
        }

        // The error is only read when the payload is null; without a FormatException it is
        // InvalidSignature.
        var (payload, error) = Parse(text);
        if (payload == null)
            return Result<LicenseInfo, LicenseError>.Failure(error);
        try
        {
            var stored = ProductPaths.LicenseFile();
            Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
            // The text is stored only after it parses, so a rejected file never replaces the
            // stored licence.
            File.WriteAllText(stored, text);
        }
        catch (IOException)
        {
            return Result<LicenseInfo, LicenseError>.Failure(LicenseError.IoError);
        }
        Apply(payload);
        return Result<LicenseInfo, LicenseError>.Success(CurrentLicense);
    }

    private QclicPayload? Read(string path)
    {
        try
        {
            // An unreadable file and a failed parse both give null, which Apply turns into
            // Invalid.
            return Parse(File.ReadAllText(path)).Payload;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private (QclicPayload? Payload, LicenseError Error) Parse(string text)
    {
        if (publicKey == null)
            return (null, LicenseError.InvalidSignature);
        try
        {
            var payload = QclicDocument.TryParse(text, publicKey);
            return (payload, LicenseError.InvalidSignature);
        }
        catch (FormatException)
        {
            return (null, LicenseError.CorruptFile);
        }
    }

    private void Apply(QclicPayload? payload)
    {
        if (payload == null)
        {
            Status = LicenseStatus.Invalid;
            CurrentLicense = null;
            return;
        }
        // Only dates are compared, so a licence expiring today stays Valid all day: ExpiresAt
        // today 00:00 and Now today 18:00 give Valid.
        Status = payload.ExpiresAt.Date < AppClock.Now.Date ? LicenseStatus.Expired : LicenseStatus.Valid;
        CurrentLicense = new LicenseInfo(payload.Company, payload.Rut, payload.IssuedAt, payload.ExpiresAt, Status);
    }
}
