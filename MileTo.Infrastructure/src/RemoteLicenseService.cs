/*
 * Checks whether a user may use the application by calling a remote licensing backend over HTTP.
 * VerifyLicenseAsync does the full login in two steps. First it trades email and password for a
 * session at the auth endpoint. Then it calls an RPC that returns the user's profile and
 * organization license, and it turns each failure into a Spanish message plus a short reason code.
 * CheckAccountStatusAsync asks a lighter RPC by email alone, and SendHeartbeatAsync and
 * ResumeSessionAsync both build on it. All requests share one static HttpClient and the URL and
 * key fixed at construction.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MileTo.Infrastructure;

/// <summary>
/// Remote licensing service communicating with Supabase Auth and PostgREST.
/// </summary>
public sealed class RemoteLicenseService : IRemoteLicenseService
{
    /// <summary>
    /// Shared by every instance and call. When the 10-second limit is reached it raises
    /// TaskCanceledException, which the methods below report as "timeout".
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private readonly string _supabaseUrl;
    private readonly string _supabaseKey;

    /// <summary>
    /// The URL comes from the environment variable first, then a non-blank endpointUrl, then the
    /// built-in default. The ?? operator only skips null, so an environment variable set to an
    /// empty string still wins.
    /// </summary>
    public RemoteLicenseService(string? endpointUrl = null)
    {
        // Environment variables take precedence for CI/local overrides
        _supabaseUrl = Environment.GetEnvironmentVariable("TORMETOR_SUPABASE_URL")
            ?? (string.IsNullOrWhiteSpace(endpointUrl) ? "https://license-server.example" : endpointUrl);

        // This key is sent as the apikey header on every request this class makes.
        _supabaseKey = Environment.GetEnvironmentVariable("TORMETOR_SUPABASE_KEY")
            ?? "YOUR_SUPABASE_ANON_KEY";
    }

    /// <summary>
    /// Every outcome, including network and parse errors, comes back as a result with a reason code
    /// rather than an exception. Success requires valid credentials, a profile, an active user and
    /// a license that is neither suspended nor an expired trial.
    /// </summary>
    public async Task<RemoteLicenseVerificationResult> VerifyLicenseAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalizedEmail = email.Trim().ToLowerInvariant();

            // 1. Authenticate via Supabase Auth (GoTrue)
            var authUrl = _supabaseUrl.TrimEnd('/') + "/auth/v1/token?grant_type=password";
            using var authRequest = new HttpRequestMessage(HttpMethod.Post, authUrl);
            authRequest.Headers.Add("apikey", _supabaseKey);
            // Sends the password grant body as JSON with the normalized email and the password
            // unchanged.
            authRequest.Content = new StringContent(
                JsonSerializer.Serialize(new { email = normalizedEmail, password }), 
                Encoding.UTF8, 
                "application/json");

            using var authResponse = await HttpClient.SendAsync(authRequest, cancellationToken);
            var authJson = await authResponse.Content.ReadAsStringAsync(cancellationToken);

            // The body is read before this check but is only parsed on success.
            if (!authResponse.IsSuccessStatusCode)
            {
                // HTTP 400 is treated as wrong credentials. Any other failure, such as 503,
                // becomes "http_error" with the code in the message.
                if (authResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    return new RemoteLicenseVerificationResult(false, null, null, "Correo o contraseña incorrectos.", "invalid_credentials");
                }
                return new RemoteLicenseVerificationResult(false, null, null, $"Error del servidor de autenticación (HTTP {(int)authResponse.StatusCode}).", "http_error");
            }

            // Malformed JSON throws JsonException, which the generic catch reports as "unknown".
            using var authDoc = JsonDocument.Parse(authJson);
            var root = authDoc.RootElement;

            string? accessToken = root.TryGetProperty("access_token", out var tokenProp) ? tokenProp.GetString() : null;
            string? userId = root.TryGetProperty("user", out var userProp) && userProp.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;

            // Both the token and the user id must be present. The id is what the profile RPC
            // receives.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(userId))
            {
                return new RemoteLicenseVerificationResult(false, null, null, "No se pudo obtener la sesión remota.", "auth_failed");
            }

            // 2. Retrieve user profile & org license from Supabase PostgREST RPC
            var rpcUrl = _supabaseUrl.TrimEnd('/') + "/rest/v1/rpc/obtener_perfil_licencia";
            using var profileRequest = new HttpRequestMessage(HttpMethod.Post, rpcUrl);
            profileRequest.Headers.Add("apikey", _supabaseKey);
            // Both headers carry the configured key. The RPC learns which user is meant only from
            // p_user_id in the body.
            profileRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _supabaseKey);
            profileRequest.Content = new StringContent(
                JsonSerializer.Serialize(new { p_user_id = userId }),
                Encoding.UTF8,
                "application/json");

            using var profileResponse = await HttpClient.SendAsync(profileRequest, cancellationToken);

            // No body is read on failure. The status code alone goes into the message.
            if (!profileResponse.IsSuccessStatusCode)
            {
                return new RemoteLicenseVerificationResult(false, null, null, $"Error al consultar la licencia de la empresa (HTTP {(int)profileResponse.StatusCode}).", "profile_error");
            }

            var profileJson = await profileResponse.Content.ReadAsStringAsync(cancellationToken);

            using var profileDoc = JsonDocument.Parse(profileJson);
            var pRoot = profileDoc.RootElement;

            // PostgreSQL functions returning TABLE/RECORD are serialized by PostgREST as JSON objects (not arrays)
            if (pRoot.ValueKind != JsonValueKind.Object || !pRoot.TryGetProperty("user_id", out _))
            {
                // An array, a JSON null or an object without user_id all count as a user with no
                // organization.
                return new RemoteLicenseVerificationResult(false, null, null, "Tu usuario no está registrado en el equipo de ninguna empresa autorizada.", "no_profile");
            }

            // A missing or non-string name falls back to the normalized email, and a missing role
            // falls back to "Estimador".
            var nombre = pRoot.TryGetProperty("nombre", out var nombreProp) && nombreProp.ValueKind == JsonValueKind.String
                ? FixMojibake(nombreProp.GetString())
                : normalizedEmail;
            var rol = pRoot.TryGetProperty("rol", out var rolProp) && rolProp.ValueKind == JsonValueKind.String
                ? rolProp.GetString()
                : "Estimador";
            // A missing flag means active. A flag present but not a JSON boolean makes GetBoolean
            // throw, which ends as "unknown".
            var activo = !pRoot.TryGetProperty("activo", out var activoProp) || activoProp.GetBoolean();
            var orgId = pRoot.TryGetProperty("org_id", out var oIdProp) && oIdProp.ValueKind == JsonValueKind.String
                ? oIdProp.GetString()
                : null;

            // This check runs before the license state, so a deactivated user is refused even
            // under a valid license. The name is still returned.
            if (!activo)
            {
                return new RemoteLicenseVerificationResult(false, nombre, null, "Tu cuenta ha sido desactivada por el administrador de la empresa.", "user_inactive");
            }

            // Only free-text fields (name, address, conditions, footer) pass through FixMojibake.
            // Identifiers, phone, email and URLs are taken as is.
            var orgName = pRoot.TryGetProperty("org_nombre", out var oNameProp) && oNameProp.ValueKind == JsonValueKind.String ? FixMojibake(oNameProp.GetString()) : null;
            var orgRut = pRoot.TryGetProperty("org_rut", out var oRutProp) && oRutProp.ValueKind == JsonValueKind.String ? oRutProp.GetString() : null;
            var orgDireccion = pRoot.TryGetProperty("org_direccion", out var oDirProp) && oDirProp.ValueKind == JsonValueKind.String ? FixMojibake(oDirProp.GetString()) : null;
            var orgTelefono = pRoot.TryGetProperty("org_telefono", out var oTelProp) && oTelProp.ValueKind == JsonValueKind.String ? oTelProp.GetString() : null;
            var orgEmail = pRoot.TryGetProperty("org_email", out var oEmailProp) && oEmailProp.ValueKind == JsonValueKind.String ? oEmailProp.GetString() : null;
            var orgSitio = pRoot.TryGetProperty("org_sitio_web", out var oSitioProp) && oSitioProp.ValueKind == JsonValueKind.String ? oSitioProp.GetString() : null;
            var orgLogo = pRoot.TryGetProperty("org_logo_url", out var oLogoProp) && oLogoProp.ValueKind == JsonValueKind.String ? oLogoProp.GetString() : null;
            var orgCondiciones = pRoot.TryGetProperty("org_condiciones", out var oCondProp) && oCondProp.ValueKind == JsonValueKind.String ? FixMojibake(oCondProp.GetString()) : null;
            var orgPiePagina = pRoot.TryGetProperty("org_pie_pagina", out var oPieProp) && oPieProp.ValueKind == JsonValueKind.String ? FixMojibake(oPieProp.GetString()) : null;

            // Defaults to one seat. A number that is not a whole Int32, such as 2.5, throws and
            // ends as "unknown".
            var cuposTotales = pRoot.TryGetProperty("cupos_totales", out var cProp) && cProp.ValueKind == JsonValueKind.Number
                ? cProp.GetInt32()
                : 1;

            // A missing value, a JSON null or a non-string all count as "ACTIVO".
            var estadoLicencia = pRoot.TryGetProperty("estado_licencia", out var eProp) && eProp.ValueKind == JsonValueKind.String
                ? eProp.GetString() ?? "ACTIVO"
                : "ACTIVO";

            var fechaExpiracion = pRoot.TryGetProperty("fecha_expiracion", out var fProp) && fProp.ValueKind == JsonValueKind.String
                ? fProp.GetString()
                : null;

            // The comparison ignores case, and a suspension applies whatever the expiry date.
            if (string.Equals(estadoLicencia, "SUSPENDIDO", StringComparison.OrdinalIgnoreCase))
            {
                // A refusal still carries role, organization and seat count, but not the token or
                // organization contact details.
                return new RemoteLicenseVerificationResult(false, nombre, fechaExpiracion, $"La suscripción de {orgName ?? "la empresa"} se encuentra suspendida por falta de pago. Contacta al administrador.", "license_suspended")
                {
                    Role = rol,
                    OrgId = orgId,
                    OrgName = orgName,
                    TotalSeats = cuposTotales
                };
            }

            // A trial is refused only when its date parses and lies before now. A trial with no
            // date or an unparseable date passes. Any state other than these two refusals reaches
            // the success branch, so a suspended or expired license falls back to success only
            // through these checks.
            if (string.Equals(estadoLicencia, "TRIAL", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(fechaExpiracion) &&
                DateTimeOffset.TryParse(fechaExpiracion, out var expDate) &&
                expDate < DateTimeOffset.UtcNow)
            {
                return new RemoteLicenseVerificationResult(false, nombre, fechaExpiracion, $"Tu período de evaluación gratuita de Tormetor Cost ha finalizado el {expDate:dd/MM/yyyy}. Contacta a ventas@empresa.example para activar tu licencia comercial.", "trial_expired")
                {
                    Role = rol,
                    OrgId = orgId,
                    OrgName = orgName,
                    TotalSeats = cuposTotales
                };
            }

            // Only success hands back the access token as UpdateToken and the full organization
            // details.
            return new RemoteLicenseVerificationResult(true, nombre, fechaExpiracion, null, "ok")
            {
                UpdateToken = accessToken,
                // Identifica esta sesión para el latido, como en ResumeSessionAsync.
                SessionId = Guid.NewGuid().ToString("N"),
                Role = rol,
                OrgId = orgId,
                OrgName = orgName,
                TotalSeats = cuposTotales,
                OrgRut = orgRut,
                OrgAddress = orgDireccion,
                OrgPhone = orgTelefono,
                OrgEmail = orgEmail,
                OrgWebsite = orgSitio,
                OrgLogoUrl = orgLogo,
                OrgConditions = orgCondiciones,
                OrgFooter = orgPiePagina
            };
        }
        catch (HttpRequestException)
        {
            // Covers DNS, connection and TLS failures raised by SendAsync.
            return new RemoteLicenseVerificationResult(false, null, null, "No se pudo conectar con el servidor de licencias. Verifica tu conexión a internet para validar el acceso.", "network_error");
        }
        catch (TaskCanceledException)
        {
            // A cancellation requested through cancellationToken also lands here and is reported
            // as a timeout.
            return new RemoteLicenseVerificationResult(false, null, null, "Tiempo de espera agotado al conectar con el servidor de licencias.", "timeout");
        }
        catch (Exception ex)
        {
            // Catches parse and type errors from the response handling and shows their raw
            // message.
            return new RemoteLicenseVerificationResult(false, null, null, $"Error de validación: {ex.Message}", "unknown");
        }
    }

    /// <summary>
    /// Needs no password or Authorization header: one RPC call keyed by the normalized email. The
    /// server's valido flag and motivo code pass straight through as IsValid and Reason.
    /// </summary>
    public async Task<RemoteLicenseVerificationResult> CheckAccountStatusAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            var normalizedEmail = email.Trim().ToLowerInvariant();
            var rpcUrl = _supabaseUrl.TrimEnd('/') + "/rest/v1/rpc/verificar_estado_licencia";

            using var rpcRequest = new HttpRequestMessage(HttpMethod.Post, rpcUrl);
            rpcRequest.Headers.Add("apikey", _supabaseKey);
            rpcRequest.Content = new StringContent(
                JsonSerializer.Serialize(new { p_email = normalizedEmail }),
                Encoding.UTF8,
                "application/json");

            using var response = await HttpClient.SendAsync(rpcRequest, cancellationToken);

            // Any non-success status gives "http_error" without the code. SendHeartbeatAsync
            // treats that as a revocation.
            if (!response.IsSuccessStatusCode)
            {
                return new RemoteLicenseVerificationResult(false, null, null, "Error al contactar servidor de licencias.", "http_error");
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing valido counts as invalid. A motivo that is missing or JSON null becomes
            // "unknown", and a non-string value throws and is caught below.
            var isValid = root.TryGetProperty("valido", out var valProp) && valProp.GetBoolean();
            var motivo = root.TryGetProperty("motivo", out var mProp) ? mProp.GetString() ?? "unknown" : "unknown";
            var mensaje = root.TryGetProperty("mensaje", out var msgProp) ? msgProp.GetString() : null;
            var orgName = root.TryGetProperty("org_nombre", out var oProp) ? oProp.GetString() : null;
            var estadoLicencia = root.TryGetProperty("estado_licencia", out var eProp) ? eProp.GetString() : null;

            // Only the organization name is filled in. The name, expiry date and session fields
            // stay null.
            return new RemoteLicenseVerificationResult(isValid, null, null, mensaje, motivo)
            {
                OrgName = orgName
            };
        }
        catch (HttpRequestException)
        {
            return new RemoteLicenseVerificationResult(false, null, null, "Sin conexión al servidor de licencias.", "network_error");
        }
        catch (TaskCanceledException)
        {
            return new RemoteLicenseVerificationResult(false, null, null, "Tiempo de espera agotado al verificar licencia.", "timeout");
        }
        catch (Exception ex)
        {
            return new RemoteLicenseVerificationResult(false, null, null, ex.Message, "unknown");
        }
    }

    /// <summary>
    /// Reports whether a running session may continue. Only a definite answer from the server ends
    /// it, so being offline does not log the user out.
    /// </summary>
    public async Task<RemoteHeartbeatResult> SendHeartbeatAsync(string email, string? sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank email skips the network and keeps the session alive.
            if (string.IsNullOrWhiteSpace(email))
            {
                return new RemoteHeartbeatResult(true);
            }

            var result = await CheckAccountStatusAsync(email, cancellationToken);

            // For example, reason "network_error" keeps the session, while "http_error", "unknown"
            // or a server code like a suspension ends it.
            if (!result.IsValid && result.Reason is not "network_error" and not "timeout")
            {
                var reason = result.ErrorMessage ?? "Acceso revocado por administración.";
                // The same text is passed as both the reason and the message.
                return new RemoteHeartbeatResult(false, reason, reason);
            }

            return new RemoteHeartbeatResult(true);
        }
        catch
        {
            // Fallo silencioso: se permite continuar con la sesión local
            return new RemoteHeartbeatResult(true);
        }
    }

    /// <summary>
    /// Any invalid status refuses the resume, network errors and timeouts included, unlike the
    /// heartbeat.
    /// </summary>
    public async Task<RemoteResumeResult> ResumeSessionAsync(string email, CancellationToken cancellationToken = default)
    {
        var result = await CheckAccountStatusAsync(email, cancellationToken);

        if (!result.IsValid)
        {
            return new RemoteResumeResult(false, null, result.ErrorMessage ?? "Acceso no autorizado.");
        }

        // Each successful resume gets a new 32-character hex session id, just as a fresh login
        // does.
        return new RemoteResumeResult(true, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Repairs UTF-8 text that was decoded as Latin-1. The string is turned back into Latin-1 bytes
    /// and those bytes are decoded as UTF-8. For example, "Ã±" becomes the bytes C3 B1, which
    /// decode to "ñ".
    /// </summary>
    private static string? FixMojibake(string? text)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            string repaired = Encoding.UTF8.GetString(bytes);
            // Si el texto reparado no contiene caracteres de reemplazo, lo devolvemos
            if (!repaired.Contains('\uFFFD')) return repaired;
            // Text that was already correct, such as a lone "ñ", becomes byte F1. That byte is not
            // valid UTF-8 and decodes to U+FFFD, so the original is kept.
            return text;
        }
        catch
        {
            return text;
        }
    }
}
