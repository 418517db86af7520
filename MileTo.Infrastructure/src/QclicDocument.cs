using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MileTo.Infrastructure;

/// <summary>
/// <para>
/// Signed-license document format (<c>.qclic</c>). The file is three lines joined by LF,
/// with no trailing newline:
/// </para>
/// <code>
/// QCLIC1
/// &lt;base64(UTF-8 JSON payload)&gt;
/// &lt;base64(RSASSA-PKCS1-v1_5(SHA-256, payload-b64))&gt;
/// </code>
/// <para>
/// The signature covers the Base64 payload line (i.e. the exact bytes of line 2), never
/// the decoded JSON, so signature verification does not depend on JSON serialization
/// details.
/// </para>
/// </summary>
public static class QclicDocument
{
    public const string Header = "QCLIC1";

    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>Serializes a signed license file. The signature is computed over line 2 (Base64 payload), not the decoded JSON.</summary>
    public static string Serialize(QclicPayload payload, RSA privateKey)
    {
        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        // The signed bytes are the UTF-8 bytes of the Base64 text, which is exactly what TryParse
        // verifies against line 2.
        var sig = privateKey.SignData(Encoding.UTF8.GetBytes(b64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return string.Join('\n', Header, b64, Convert.ToBase64String(sig));
    }

    /// <summary>Parses and signature-checks a <c>.qclic</c> document. Returns <c>null</c> on a bad header, a bad/tampered signature or malformed JSON.</summary>
    public static QclicPayload? TryParse(string text, RSA publicKey)
    {
        // CRLF is folded to LF and trailing newlines dropped, so files edited on Windows or ending
        // in a newline still split into three lines.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        if (lines.Length != 3 || lines[0] != Header) return null;
        // Invalid Base64 in the signature line throws FormatException here rather than returning
        // null.
        if (!publicKey.VerifyData(Encoding.UTF8.GetBytes(lines[1]), Convert.FromBase64String(lines[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return null;
        try
        {
            // Decoding happens only after the signature passes, so unsigned JSON is never
            // deserialized.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            return JsonSerializer.Deserialize<QclicPayload>(json, JsonOpts);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; a JSON literal null deserializes to null as well.
            return null;
        }
    }
}

/// <summary>The signed body of a license file. Unknown (forward-compatible) JSON properties are ignored on deserialization.</summary>
public sealed record QclicPayload(string Company, string Rut, DateTime IssuedAt, DateTime ExpiresAt);
