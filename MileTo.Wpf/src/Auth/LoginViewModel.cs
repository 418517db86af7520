/*
 * Drives the login screen: it checks that email and password are present, verifies them with the
 * remote license service, and then mirrors the remote account into the local auth store before
 * running the local login. The mirroring creates the account, or updates its password and role and
 * reactivates it. After a successful login it stores an offline token, starts the session
 * heartbeat, saves or removes the update credential, sets the session and copies branding fields
 * from the license result into user preferences, then raises LoginSucceeded. If the server fails
 * with network_error or timeout, login proceeds only with a valid cached offline token and an
 * existing local user. IsBusy gates the command and is reset in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Windows.Input;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Auth;

/// <summary>
/// ViewModel de la pantalla de ingreso.
/// Soporta el primer ingreso (bootstrap del propietario) y el ingreso normal.
/// </summary>
public class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly IRemoteLicenseService _licenseService;
    private readonly IUserPreferencesStore? _preferencesStore;
    private string _email = "";
    private string _pin = "";
    private bool _rememberMe = true;
    private string? _errorMessage;
    private bool _isBusy;
    private bool _isFirstUser;
    private bool _isRegisterMode;
    private string? _displayName;

    public LoginViewModel(IAuthService authService, IRemoteLicenseService? licenseService = null, IUserPreferencesStore? preferencesStore = null)
    {
        _authService = authService;
        // A license service is required: passing null throws ArgumentNullException here.
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        // When neither an explicit store nor the host's store is available, loading falls back to
        // default preferences and saving is skipped.
        _preferencesStore = preferencesStore ?? WpfAppHost.Current?.UserPreferencesStore;

        // The command is enabled only while not busy; the IsBusy setter raises CanExecuteChanged
        // so the button follows that state.
        LoginCommand = new RelayCommand(
            async () => await LoginAsync(),
            () => !IsBusy);

        ToggleModeCommand = new RelayCommand(ToggleMode);

        // Pre-cargar el correo guardado
        var prefs = _preferencesStore?.Load() ?? new UserPreferences();
        // Prefills the email field with the last email saved by a successful login.
        _email = prefs.LastUserEmail ?? "";
        ProductVersion = $"v{ProductVersionInfo.ProductVersion}";
    }

    public LoginViewModel(IAuthService authService, IUserPreferencesStore preferencesStore)
        : this(authService, (IRemoteLicenseService?)null, preferencesStore)
    {
    }

    // ── Propiedades ───────────────────────────────────────────────────────────

    /// <summary>Versión del producto visible en la pantalla de login.</summary>
    public string ProductVersion { get; }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Pin
    {
        get => _pin;
        set => SetProperty(ref _pin, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // HasError is derived from ErrorMessage, so it is notified only when the message
            // actually changes.
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // The cast relies on LoginCommand having been created as a RelayCommand in the
            // constructor.
            if (SetProperty(ref _isBusy, value))
            {
                ((RelayCommand)LoginCommand).RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanInteract));
            }
        }
    }

    public bool CanInteract => !IsBusy;

    public bool IsFirstUser
    {
        get => _isFirstUser;
        set => SetProperty(ref _isFirstUser, value);
    }

    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        set => SetProperty(ref _isRegisterMode, value);
    }

    /// <summary>Ya no se permite registro autónomo por correo.</summary>
    public bool IsRegistrationActive => false;

    /// <summary>Texto del título.</summary>
    public string ViewTitleText => "Acceso a la Plataforma";

    /// <summary>Texto de la descripción.</summary>
    public string ViewDescText => "Ingresa tus credenciales autorizadas para acceder a tus presupuestos y cubicaciones.";

    /// <summary>Texto del botón de enviar.</summary>
    public string SubmitButtonText => "Ingresar al sistema";

    /// <summary>Texto del switch inferior.</summary>
    public string SwitchText => "";

    /// <summary>Hipervínculo del switch inferior.</summary>
    public string SwitchLinkText => "";

    public bool ShowFirstUserWizard => false;

    public string? DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public ICommand LoginCommand { get; }
    public ICommand ToggleModeCommand { get; }

    public event EventHandler? LoginSucceeded;

    private void ToggleMode()
    {
        // Registro desactivado: solo limpia el error.
        ErrorMessage = null;
    }

    private async Task LoginAsync()
    {
        // Guards against re-entry even if the command is invoked while CanExecute is false.
        if (IsBusy) return;
        // Trimming and lowercasing make padded or differently cased input hit the same server
        // account, local user, offline token and update credential.
        var email = Email?.Trim().ToLowerInvariant() ?? "";
        var password = Pin ?? "";

        if (string.IsNullOrWhiteSpace(email))
        {
            ErrorMessage = "Ingresa tu correo electrónico.";
            return;
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Ingresa tu contraseña.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // 1. VERIFICAR CON SERVIDOR REMOTO
            var licenseResult = await _licenseService.VerifyLicenseAsync(email, password);
            
            // Only these two failure reasons allow offline login; any other invalid result is a
            // rejection handled just below.
            var isOfflineGrace = !licenseResult.IsValid && 
                (licenseResult.Reason == "network_error" || licenseResult.Reason == "timeout");
            
            if (!licenseResult.IsValid && !isOfflineGrace)
            {
                // invalid_credentials gets a fixed message; any other reason shows the server's
                // message or a generic denial.
                ErrorMessage = licenseResult.Reason == "invalid_credentials" 
                    ? "Correo o contraseña incorrectos." 
                    : (licenseResult.ErrorMessage ?? "Acceso denegado.");
                return;
            }

            // Nombre efectivo de visualización
            var effectiveName = !string.IsNullOrWhiteSpace(licenseResult.DisplayName) 
                ? licenseResult.DisplayName 
                : email;

            // Offline path: no local account is created or updated, so the password is checked
            // only by the local login against what was stored at the last online sync.
            if (isOfflineGrace)
            {
                // Verificar la ventana de gracia offline antes de permitir el acceso.
                var cachedToken = MileTo.Infrastructure.OfflineTokenStore.ReadValidToken(email);
                // A missing or expired cached token for this email blocks offline access before
                // any local lookup.
                if (cachedToken is null)
                {
                    ErrorMessage = "Sin conexión al servidor y el periodo de trabajo sin conexión " +
                                   "(14 días) ha expirado o no ha sido activado. " +
                                   "Conéctate a internet para continuar.";
                    return;
                }

                var users = await _authService.GetUsersAsync();
                var localUser = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
                if (localUser == null)
                {
                    ErrorMessage = "Sin conexión al servidor de licencias y sin credenciales locales previas. Conéctate a internet para el primer ingreso.";
                    return;
                }
            }
            else
            {
                // Determinar el rol del usuario remoto
                var roleStr = licenseResult.Role?.Trim().ToLowerInvariant();
                // Unknown or missing roles fall back to Estimator.
                var targetRole = roleStr switch
                {
                    "administrador" => UserRole.Admin,
                    "visor"         => UserRole.Viewer,
                    _               => UserRole.Estimator
                };

                // The first local account is created without a role, so the server role is applied
                // to it right after creation.
                if (_authService.IsFirstUser())
                {
                    var createRes = await _authService.CreateFirstUserAsync(email, password, effectiveName, true);
                    if (!createRes.IsSuccess)
                    {
                        ErrorMessage = "Error al inicializar las credenciales locales.";
                        return;
                    }
                    await _authService.SetUserRoleAsync(createRes.Value.Account.Id, targetRole);
                }
                else
                {
                    var users = await _authService.GetUsersAsync();
                    var localUser = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
                    if (localUser == null)
                    {
                        var createRes = await _authService.CreateUserAsync(email, password, effectiveName, targetRole, null, true);
                        // EmailAlreadyExists is tolerated, so a create that races an existing
                        // account still proceeds to the local login.
                        if (!createRes.IsSuccess && createRes.Error != AuthAdminError.EmailAlreadyExists)
                        {
                            ErrorMessage = "Error al sincronizar el perfil de usuario local.";
                            return;
                        }
                    }
                    else
                    {
                        // Sincronizar contraseña y rol local con el remoto y reactivar si está inactivo
                        await _authService.ResetUserPinAsync(localUser.Id, password, null, true);
                        // Together with the password reset above, each online login overwrites the
                        // local password and role with the server's, so server changes reach this
                        // machine.
                        await _authService.SetUserRoleAsync(localUser.Id, targetRole);

                        // Reactivates a deactivated local account, since the local login would
                        // otherwise fail with AccountInactive.
                        if (!localUser.IsActive)
                        {
                            await _authService.SetUserActiveAsync(localUser.Id, true, email);
                        }
                    }
                }
            }

            // 4. HACER LOGIN ESTÁNDAR LOCAL
            var result = await _authService.LoginAsync(email, password, RememberMe);

            if (result.IsSuccess)
            {
                // 4.1 GUARDAR TOKEN OFFLINE (solo en verificación online exitosa)
                if (licenseResult.IsValid)
                {
                    // Runs only after online verification, so offline logins never extend the
                    // cached token; the grace length comes from the server result.
                    OfflineTokenStore.SaveToken(email, effectiveName, licenseResult.OfflineGraceDays);

                    // 4.2 INICIAR LATIDO DE SESIÓN
                    if (!string.IsNullOrWhiteSpace(licenseResult.SessionId))
                    {
                        // Without a session id, or on an offline login, no heartbeat is started.
                        LicenseSessionCoordinator.Initialize(email, licenseResult.SessionId, _licenseService);
                    }
                }

                // 4.3 SINCRONIZAR Y/O LIMPIAR CREDENCIAL DE ACTUALIZACIÓN
                var updateCredentialStore = new UpdateAccessCredentialStore();
                // Online with a token saves it, online without one removes any stored credential,
                // and an offline login leaves the store untouched.
                if (licenseResult.IsValid && !string.IsNullOrWhiteSpace(licenseResult.UpdateToken))
                    updateCredentialStore.Save(email, licenseResult.UpdateToken);
                else if (licenseResult.IsValid)
                    updateCredentialStore.Remove(email);

                // The session and role are set before preferences are saved and before
                // LoginSucceeded is raised.
                SessionManager.SetSession(result.Value);

                // Recordar el último correo y sincronizar los datos de Carátula si vienen de la nube
                var prefs = _preferencesStore?.Load() ?? new UserPreferences();
                // Saved whether or not RememberMe is set; RememberMe is only passed to the local
                // login call.
                prefs.LastUserEmail = email;

                // Sincronizar y persistir los datos de identidad desde la nube (branding)
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgName))
                {
                    // The organization name fills both the organization and the letterhead company
                    // fields.
                    prefs.OrganizationName = licenseResult.OrgName;
                    prefs.LetterheadCompanyName = licenseResult.OrgName;
                }
                // A missing seat count, or one of zero or less, keeps the stored value.
                if (licenseResult.TotalSeats.HasValue && licenseResult.TotalSeats.Value > 0)
                    prefs.OrganizationTotalSeats = licenseResult.TotalSeats.Value;
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgRut))
                    prefs.LetterheadRut = licenseResult.OrgRut;
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgAddress))
                    prefs.LetterheadAddress = licenseResult.OrgAddress;
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgPhone))
                    prefs.LetterheadPhone = licenseResult.OrgPhone;
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgEmail))
                    prefs.LetterheadEmail = licenseResult.OrgEmail;
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgWebsite))
                    prefs.LetterheadWebsite = licenseResult.OrgWebsite;

                if (!string.IsNullOrWhiteSpace(licenseResult.OrgConditions))
                    prefs.DefaultCommercialConditionsText = licenseResult.OrgConditions;

                // Descargar y cachear el logo remoto de forma local para que el PDF lo pueda incrustar
                if (!string.IsNullOrWhiteSpace(licenseResult.OrgLogoUrl))
                {
                    try
                    {
                        // Download or decode errors are swallowed, and the path is updated only
                        // when the file exists, so a failure keeps the previous logo path.
                        var localLogo = await DownloadOrCacheLogoAsync(licenseResult.OrgLogoUrl);
                        if (!string.IsNullOrWhiteSpace(localLogo) && File.Exists(localLogo))
                        {
                            prefs.LetterheadLogoPath = localLogo;
                        }
                    }
                    catch { /* Silencioso */ }
                }

                // Registrar que el espacio de trabajo ha sido completamente sincronizado con la nube
                if (licenseResult.IsValid)
                {
                    // Marked only after an online verification; CloudSyncedAt uses local time.
                    prefs.IsCloudSynced = true;
                    prefs.CloudSyncedAt = DateTime.Now;
                }

                _preferencesStore?.Save(prefs);
                LoginSucceeded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // InvalidCredentials gets a specific message only on the offline path; online it
                // falls through to the generic text.
                ErrorMessage = result.Error switch
                {
                    AuthError.AccountLocked => "Cuenta bloqueada temporalmente por intentos fallidos.",
                    AuthError.AccountInactive => "Cuenta inactiva en este equipo.",
                    AuthError.InvalidCredentials when isOfflineGrace => "Contraseña local incorrecta (verificación sin conexión).",
                    _ => "Error al iniciar sesión local."
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception from the remote or local services ends here, and its message is shown
            // to the user.
            ErrorMessage = $"Error inesperado al iniciar sesión: {ex.Message}";
        }
        finally
        {
            // Runs on every exit, including the early returns, so the command is always
            // re-enabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Accepts a data:image URI or an http(s) URL and writes the bytes to a fixed cloud_logo.png
    /// under the local app data branding folder, overwriting any earlier logo. Other formats return
    /// null. Errors propagate to the caller.
    /// </summary>
    private static async Task<string?> DownloadOrCacheLogoAsync(string logoUrlOrBase64)
    {
        if (string.IsNullOrWhiteSpace(logoUrlOrBase64)) return null;

        var brandingDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MileTo", "branding");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(brandingDir);

        // Si es Base64 (formato data:image...)
        if (logoUrlOrBase64.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
        {
            var commaIndex = logoUrlOrBase64.IndexOf(',');
            // A data URI without a comma falls through and returns null.
            if (commaIndex > 0)
            {
                var base64Data = logoUrlOrBase64.Substring(commaIndex + 1);
                // Everything after the first comma is decoded; invalid Base64 throws
                // FormatException, which the caller swallows.
                var bytes = Convert.FromBase64String(base64Data);
                var filePath = Path.Combine(brandingDir, "cloud_logo.png");
                await File.WriteAllBytesAsync(filePath, bytes);
                return filePath;
            }
        }
        // Si es URL (http o https)
        else if (logoUrlOrBase64.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 logoUrlOrBase64.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // GetByteArrayAsync throws on a non-success status or when the 10-second timeout
            // elapses.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var bytes = await client.GetByteArrayAsync(logoUrlOrBase64);
            
            var filePath = Path.Combine(brandingDir, "cloud_logo.png");
            await File.WriteAllBytesAsync(filePath, bytes);
            return filePath;
        }

        return null;
    }
}
