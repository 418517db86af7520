using System;
using System.IO;

namespace MileTo;

/// <summary>
/// Keeps offer-specific fields synchronized from <see cref="UserPreferences"/> (WYSIWYG source).
/// Global config fields stay the source of truth.
/// No WPF dependencies — only wires data shape and disk validation.
/// </summary>
public static class LetterheadApplicator
{
    /// <summary>Maximum image size to accept (5 megabytes) to avoid blowing PDF builds with oversized logos.</summary>
    private const long MaxFileSizeBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Compared against lowercased extensions, so entries must stay lowercase with the leading dot.
    /// </summary>
    public static string[] SupportedImageExtensions { get; } = [".png", ".jpg", ".jpeg"];

    /// <summary>Overwrites offer fields with every non-empty preference value.</summary>
    public static void Apply(UserPreferences prefs, OfferPdfSettings offer)
    {
        // Empty or whitespace preference values never overwrite offer fields, so text entered on
        // the offer survives when the matching setting is blank.
        if (prefs == null || offer == null) return;
        ApplyGlobal(prefs.LetterheadCompanyName, v => offer.CompanyName = v);
        ApplyGlobal(prefs.LetterheadRut, v => offer.CompanyRut = v);
        ApplyGlobal(prefs.LetterheadAddress, v => offer.CompanyAddress = v);
        ApplyGlobal(prefs.LetterheadPhone, v => offer.CompanyPhone = v);
        ApplyGlobal(prefs.LetterheadEmail, v => offer.CompanyEmail = v);
        ApplyGlobal(prefs.LetterheadWebsite, v => offer.CompanyWebsite = v);
        ApplyGlobal(prefs.LetterheadLogoPath, v => offer.LogoPath = v);
        ApplyGlobal(prefs.LetterheadClientLogoPath, v => offer.ClientLogoPath = v);
        ApplyGlobal(prefs.ProfessionalName, v => offer.SignatureName = v);
        ApplyGlobal(prefs.ProfessionalRut, v => offer.SignatureRut = v);
        // ProfessionalRole has a non-empty default, so it overwrites the offer's signature role
        // unless the user clears it.
        ApplyGlobal(prefs.ProfessionalRole, v => offer.SignatureRole = v);
        ApplyGlobal(prefs.ProfessionalRegistroSec, v => offer.SignatureRegistroSec = v);
        ApplyGlobal(prefs.ProfessionalSignatureImagePath, v => offer.SignatureImagePath = v);
        ApplyGlobal(prefs.ProfessionalPhone, v => offer.SignaturePhone = v);
        ApplyGlobal(prefs.ProfessionalEmail, v => offer.SignatureEmail = v);
        ApplyGlobal(prefs.ProfessionalSecClass, v => offer.SignatureSecClass = v);
        if (prefs.ProfessionalSignatureWidthMm > 0) offer.SignatureWidthMm = prefs.ProfessionalSignatureWidthMm;
        if (prefs.ProfessionalSignatureHeightMm > 0) offer.SignatureHeightMm = prefs.ProfessionalSignatureHeightMm;
        ApplyGlobal(prefs.DefaultCommercialConditionsText, v => offer.CommercialConditionsText = v);
        ApplyGlobal(prefs.DefaultScopeText, v => offer.ScopeText = v);
        ApplyGlobal(prefs.DefaultExclusionsText, v => offer.ExclusionsText = v);
        if (prefs.DefaultOfferValidityDays > 0)
        {
            // A validity of 30 or less than one is treated as untouched and replaced; any other
            // value on the offer is kept. Example: preference 45 replaces 30 but not 60.
            if (offer.ValidityDays <= 0 || offer.ValidityDays == 30)
                offer.ValidityDays = prefs.DefaultOfferValidityDays;
        }
        if (!string.IsNullOrWhiteSpace(prefs.DefaultProjectDurationText))
        {
            if (string.IsNullOrWhiteSpace(offer.ProjectDuration) || offer.ProjectDuration == "18 meses")
                offer.ProjectDuration = prefs.DefaultProjectDurationText;
        }
    }

    private static void ApplyGlobal(string? globalValue, Action<string> setter)
    {
        // Values are trimmed before copying, so the offer receives the text without surrounding
        // spaces.
        var v = (globalValue ?? "").Trim();
        if (v.Length > 0) setter(v);
    }

    /// <summary>
    /// Returns null if the path is acceptable; otherwise a user-facing Spanish reason string.
    /// Validates file existence and extension for any image-path field in the WYSIWYG.
    /// </summary>
    public static string? ValidateImagePath(string path)
    {
        // An empty path counts as valid so clearing an optional image field passes.
        if (string.IsNullOrWhiteSpace(path)) return null;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Extension is checked before existence, so a missing file with a bad extension reports
        // the extension.
        if (!Array.Exists(SupportedImageExtensions, e => e == ext))
            return $"Extensión no soportada: {ext}. Use PNG o JPG.";
        if (!File.Exists(path))
            return "El archivo no existe.";
        try
        {
            var fi = new FileInfo(path);
            if (fi.Length == 0) return "El archivo está vacío.";
            if (fi.Length > MaxFileSizeBytes)
                return $"El archivo supera los 5 MB ({fi.Length / 1024 / 1024:N0} MB).";
            // Opening the file confirms it can be read; any failure in this block becomes the
            // unreadable message.
            using var fs = File.OpenRead(path);
        }
        catch
        {
            return "El archivo no se puede leer.";
        }
        return null;
    }
}
