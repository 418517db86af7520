using System;
using System.Security.Cryptography.X509Certificates;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Garantiza que el certificado público de firma de la aplicación esté instalado
/// de forma invisible en el almacén TrustedPublisher del usuario actual.
/// </summary>
internal static class CertificateTrustRegistrar
{
    /// <summary>
    /// Certificado público Base64 de la firma digital de la aplicación (sin la llave privada).
    /// </summary>
    private const string PublicCertBase64 = "MIIDUDCCAjigAwIBAgIQI0NfDIQvObhNglp6X08S5DANBgkqhkiG9w0BAQsFADBAMQswCQYDVQQGEwJDTDESMBAGA1UECgwJUXViaSBDb3N0MR0wGwYDVQQDDBRRdWJpIENvc3QgRWxlY3RyaWNhbDAeFw0yNjEwMjcxODI2NDhaFw0zMTEwMjcxODM2NDhaMEAxCzAJBgNVBAYTAkNMMRIwEAYDVQQKDAlRdWJpIENvc3QxHTAbBgNVBAMMFFF1YmkgQ29zdCBFbGVjdHJpY2FsMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzj4o7nEct45MBu0bE8lTy9LY9S3YSjlIv8hl9vrdK4P60zbQuS5tRKB98LLCtc5rrKg+5W2ZK1qUWMlH+SU04BQckEZzsYx/jw8hPiZwemWUN2BqI2C3JKczxaAKUrl6D6PY/YwU8rfYIEnQ3xVkV+hr5FVt2w4G6yQ1D38IdXdhTc7+BRYd8tIkXiKQHG7fF+WCvTRBGUfAKVHzwecSIoJLoxNeVHNoPcJ9+hP945zb+mLZ4YyqOi8EioYdR5HDMLgGtXVP6HaX7w4mwfRzA/4WGHEHrSrjpSXql5XWO0mkaALa4Yll0Mp/gTG8tddMqmcX8Q13VNoi4mQZ7vcCDQIDAQABo0YwRDAOBgNVHQ8BAf8EBAMCB4AwEwYDVR0lBAwwCgYIKwYBBQUHAwMwHQYDVR0OBBYEFB2AY6uuMJSdcNCtTuEEhoDV7zaMMA0GCSqGSIb3DQEBCwUAA4IBAQARYWIJCB0p+RxMXmOYUsgzogQVPle3BwMNwQt3pUhUB+BNpHK+ut1GvaNWTAPkVvcBdUPNGWZ8iDlteus69/XcdJKZBKaME3HAHc0pBdu9ixB/tENhV82DhrO1vcAPwvK4op8ahmWsjruGuwcsCNATKnlPtd4G2aWYvre5wRTwrkFQJGa29norhgrABUjBAT/hRdiCrs9QKFkXa0wfoukW1580JiKz3gsNwxmJGyMxe8iYd5sm72BGcH9ipe58aINNpo6iJgmgeqnLWQGlAwIDl52UiXPg04COS/xzwi8YmPxb2ys2zZy19Xk2eRqL5r6auJebtZsW14LQRW+rvn4z";

    /// <summary>
    /// Comprueba si el certificado embebido está presente en el almacén de confianza
    /// del usuario (TrustedPublisher). Si no lo está, lo instala.
    /// </summary>
    public static void EnsureTrusted()
    {
        try
        {
            // The embedded certificate holds only the public part. It is loaded as raw DER data.
            var bytes = Convert.FromBase64String(PublicCertBase64);
            // .NET 10 (SYSLIB0057): el ctor X509Certificate2(rawData) está obsoleto;
            // X509CertificateLoader es el reemplazo oficial para certificados embebidos/DER.
            using var publicCert = X509CertificateLoader.LoadCertificate(bytes);

            // The CurrentUser store needs no elevation. Adding a certificate to TrustedPublisher
            // may still show a system prompt depending on Windows policy.
            using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // Comprobar si ya está instalado
            var existing = store.Certificates.Find(X509FindType.FindByThumbprint, publicCert.Thumbprint, false);
            if (existing.Count == 0)
            {
                store.Add(publicCert);
            }

            // Any failure, such as a malformed certificate or a store access error, is swallowed.
            // Start-up continues whether or not the certificate was installed.
            store.Close();
        }
        catch
        {
            // Silencioso.
        }
    }
}
