/*
 * Handles local sign-in for accounts kept in a SqliteAuthStore, where each account has an email
 * and a hashed PIN, and offers the admin operations that create and change those accounts.
 * LoginAsync, CreateFirstUserAsync and TryRestoreSessionAsync each build a UserSession and keep it
 * in memory, and Logout clears it. With "remember", a session token is written to disk, encrypted
 * with Windows DPAPI for the current user, and TryRestoreSessionAsync reads it back on a later
 * start. Admin methods follow one order: look up the account, apply the store update, re-read the
 * account, write an audit entry, and return a summary. PIN checks reload the policy from user
 * preferences on every call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MileTo.Infrastructure;

public sealed class AuthService : IAuthService, IDisposable
{
    /// <summary>
    /// Owned by this service: both constructors keep it, and Dispose disposes it.
    /// </summary>
    private readonly SqliteAuthStore _store;
    /// <summary>
    /// Set by a successful login, a restored session or creation of the first user; cleared by
    /// Logout.
    /// </summary>
    private UserSession? _currentSession;

    /// <summary>
    /// Recomputed on each access, so persisting, restoring and deleting all use the same file under
    /// the local app-data root.
    /// </summary>
    private string SessionTokenPath =>
        Path.Combine(ProductPaths.GetLocalAppDataRoot(), ".session_token");

    public AuthService()
    {
        _store = new SqliteAuthStore();
    }

    /// <summary>
    /// Lets a caller supply the store; the service still disposes it in Dispose.
    /// </summary>
    internal AuthService(SqliteAuthStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Checks run in a fixed order: account exists, account active, lock expired, PIN matches. Only
    /// a wrong PIN calls RecordFailedAttempt, so a missing, inactive or locked account leaves the
    /// counter unchanged.
    /// </summary>
    public Task<Result<UserSession, AuthError>> LoginAsync(string email, string pin, bool remember)
    {
        var account = _store.FindByEmail(email);
        if (account is null)
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.UserNotFound));

        if (!account.IsActive)
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.AccountInactive));

        // A lock applies only while LockedUntil is later than now. LockedUntil 10:15 blocks a
        // login at 10:10, but not one at 10:20, with no unlock call needed.
        if (account.LockedUntil is not null && account.LockedUntil > AppClock.Now)
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.AccountLocked));

        if (!PinHasher.Verify(pin, account.PinHash))
        {
            _store.RecordFailedAttempt(email);
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.InvalidCredentials));
        }

        _store.ResetFailedAttempts(email);
        _store.UpdateLastLogin(email);

        // Mirrors the store writes above on the in-memory account, so the returned session shows
        // the new values without reading the store again.
        account.LastLoginAt = AppClock.Now;
        account.FailedAttempts = 0;
        account.LockedUntil = null;

        var session = new UserSession { Account = account };
        _currentSession = session;

        // Without "remember" nothing is written here, so the session lasts only as long as this
        // service instance.
        if (remember)
            PersistSessionToken(session);

        return Task.FromResult(Result<UserSession, AuthError>.Success(session));
    }

    public void Logout()
    {
        _currentSession = null;
        DeleteSessionToken();
    }

    /// <summary>
    /// Any token that cannot be used is deleted, so the next start does not try it again. This
    /// covers a missing or empty payload, expiry, an account that is gone or inactive, and any
    /// exception such as a failed DPAPI unprotect.
    /// </summary>
    public Task<UserSession?> TryRestoreSessionAsync()
    {
        try
        {
            var path = SessionTokenPath;
            if (!File.Exists(path))
                return Task.FromResult<UserSession?>(null);

            var protectedBytes = File.ReadAllBytes(path);
            var unprotected = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            var token = JsonSerializer.Deserialize<SessionTokenData>(unprotected, JsonOpts);
            if (token is null)
            {
                DeleteSessionToken();
                return Task.FromResult<UserSession?>(null);
            }

            // ExpiresAt was set to the save time plus TokenExpiration. A token saved on day 0 is
            // rejected from day 30 on.
            if (AppClock.Now > token.ExpiresAt)
            {
                DeleteSessionToken();
                return Task.FromResult<UserSession?>(null);
            }

            var account = _store.FindByEmail(token.Email);
            if (account is null || !account.IsActive)
            {
                DeleteSessionToken();
                return Task.FromResult<UserSession?>(null);
            }

            var session = new UserSession { Account = account };
            _currentSession = session;
            return Task.FromResult<UserSession?>(session);
        }
        catch
        {
            DeleteSessionToken();
            return Task.FromResult<UserSession?>(null);
        }
    }

    /// <summary>
    /// True only while the store holds no users at all.
    /// </summary>
    public bool IsFirstUser()
    {
        return !_store.AnyUsersExist();
    }

    public Task<Result<UserSession, AuthError>> CreateFirstUserAsync(string email, string pin, string displayName)
        => CreateFirstUserAsync(email, pin, displayName, allowLicenseCredential: false);

    /// <summary>
    /// The first account is always created as Admin. Any PIN rejection is reported as PinTooShort,
    /// whatever the actual reason.
    /// </summary>
    public Task<Result<UserSession, AuthError>> CreateFirstUserAsync(string email, string pin, string displayName, bool allowLicenseCredential)
    {
        if (!IsFirstUser())
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.UsersAlreadyExist));

        if (!ValidatePin(pin, allowLicenseCredential))
            return Task.FromResult(Result<UserSession, AuthError>.Failure(AuthError.PinTooShort));

        var account = new UserAccount
        {
            Email = email,
            PinHash = PinHasher.Hash(pin),
            DisplayName = displayName,
            Role = UserRole.Admin
        };

        _store.CreateUser(account);
        // Written directly rather than through LogAdmin, with the new email as both the actor and
        // the target.
        _store.AppendAdminAudit(email, "CreateFirstUser", email, "Cuenta administrador inicial creada.");

        var session = new UserSession { Account = account };
        _currentSession = session;
        return Task.FromResult(Result<UserSession, AuthError>.Success(session));
    }

    public Task<IReadOnlyList<AuthUserSummary>> GetUsersAsync()
    {
        var summaries = _store.GetAllUsers()
            .Select(ToSummary)
            .ToList();
        return Task.FromResult<IReadOnlyList<AuthUserSummary>>(summaries);
    }

    public Task<IReadOnlyList<AuthAdminAuditEntry>> GetAdminAuditAsync(int limit = 50)
        => Task.FromResult(_store.GetRecentAdminAudit(limit));

    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(string email, string pin, string displayName, UserRole role)
        => CreateUserAsync(email, pin, displayName, role, null);

    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(string email, string pin, string displayName, UserRole role, string? actorEmail)
        => CreateUserAsync(email, pin, displayName, role, actorEmail, allowLicenseCredential: false);

    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(string email, string pin, string displayName, UserRole role, string? actorEmail, bool allowLicenseCredential)
    {
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        displayName = (displayName ?? string.Empty).Trim();
        pin = pin ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(displayName))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.InvalidInput));

        if (!ValidatePin(pin, allowLicenseCredential))
        {
            // A PIN that passes the policy rules but still fails ValidatePin, for instance on the
            // length range alone, is reported as InvalidInput. Otherwise it is reported as
            // WeakPin.
            var reason = PinSecurityPolicy.IsCompliant(pin, LoadPinPolicy())
                ? AuthAdminError.InvalidInput
                : AuthAdminError.WeakPin;
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(reason));
        }

        // The duplicate check runs only after input and PIN are valid, so a weak PIN for an
        // existing email returns WeakPin.
        if (_store.EmailExists(email))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.EmailAlreadyExists));

        var account = new UserAccount
        {
            Email = email,
            DisplayName = displayName,
            Role = role,
            PinHash = PinHasher.Hash(pin),
            IsActive = true
        };

        _store.CreateUser(account);
        LogAdmin(actorEmail, "CreateUser", email, $"Rol {role}.");

        return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Success(ToSummary(account)));
    }

    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserRoleAsync(Guid userId, UserRole role)
        => SetUserRoleAsync(userId, role, null);

    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserRoleAsync(Guid userId, UserRole role, string? actorEmail)
    {
        // The account is read before the update so the audit entry can use its email. It is read
        // again afterwards so the result reflects what the store now holds.
        var existing = _store.FindById(userId);
        if (existing is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        if (!_store.UpdateUserRole(userId, role))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        var account = _store.FindById(userId);
        if (account is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        LogAdmin(actorEmail, "SetUserRole", existing.Email, $"Nuevo rol: {role}.");

        return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Success(ToSummary(account)));
    }

    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserActiveAsync(Guid userId, bool isActive, string currentUserEmail)
    {
        var existing = _store.FindById(userId);
        if (existing is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        // An admin cannot deactivate their own account. The check compares the stored email with
        // the trimmed currentUserEmail, ignoring case. Reactivating oneself is allowed, and an
        // empty currentUserEmail skips the check.
        if (!isActive && !string.IsNullOrWhiteSpace(currentUserEmail)
            && string.Equals(existing.Email, currentUserEmail.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.CannotDeactivateSelf));
        }

        if (!_store.UpdateUserActive(userId, isActive))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        var account = _store.FindById(userId);
        if (account is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        LogAdmin(
            currentUserEmail,
            isActive ? "ActivateUser" : "DeactivateUser",
            existing.Email,
            isActive ? "Cuenta activada." : "Cuenta desactivada.");

        return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Success(ToSummary(account)));
    }

    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(Guid userId, string newPin)
        => ResetUserPinAsync(userId, newPin, null, allowLicenseCredential: false);

    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(Guid userId, string newPin, string? actorEmail)
        => ResetUserPinAsync(userId, newPin, actorEmail, allowLicenseCredential: false);

    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(Guid userId, string newPin, string? actorEmail, bool allowLicenseCredential)
    {
        var existing = _store.FindById(userId);
        if (existing is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        if (!ValidatePin(newPin, allowLicenseCredential))
        {
            // An empty or whitespace PIN counts as bad input; any other rejected PIN counts as
            // weak.
            var reason = string.IsNullOrWhiteSpace(newPin)
                ? AuthAdminError.InvalidInput
                : AuthAdminError.WeakPin;
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(reason));
        }

        var newHash = PinHasher.Hash(newPin);
        if (!_store.UpdateUserPin(userId, newHash))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        var account = _store.FindById(userId);
        if (account is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        LogAdmin(actorEmail, "ResetPin", existing.Email, "PIN restablecido por administrador.");

        return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Success(ToSummary(account)));
    }

    public Task<Result<AuthUserSummary, AuthAdminError>> UnlockUserAsync(Guid userId, string actorEmail)
    {
        var existing = _store.FindById(userId);
        if (existing is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        if (!_store.UnlockUser(userId))
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        var account = _store.FindById(userId);
        if (account is null)
            return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Failure(AuthAdminError.UserNotFound));

        LogAdmin(actorEmail, "UnlockUser", existing.Email, "Cuenta desbloqueada por administrador.");

        return Task.FromResult(Result<AuthUserSummary, AuthAdminError>.Success(ToSummary(account)));
    }

    /// <summary>
    /// Copies the account fields into the summary returned to callers, including the lockout fields
    /// that UnlockUserAsync changes.
    /// </summary>
    private static AuthUserSummary ToSummary(UserAccount user)
        => new(
            user.Id,
            user.Email,
            user.DisplayName,
            user.Role,
            user.IsActive,
            user.CreatedAt,
            user.LastLoginAt,
            user.FailedAttempts,
            user.LockedUntil);

    /// <summary>
    /// Only a null actor becomes "sistema"; an empty string is logged as given.
    /// </summary>
    private void LogAdmin(string? actorEmail, string action, string? targetEmail, string? details)
    {
        _store.AppendAdminAudit(actorEmail ?? "sistema", action, targetEmail, details);
    }

    /// <summary>
    /// Any preference read error or a missing PinSecurity section falls back to Default. Otherwise
    /// MinLength is raised to at least 4 and MaxLength is clamped to 4..6, while sequences and
    /// repeats are always blocked. For example, a configured 3..9 becomes 4..6.
    /// </summary>
    private static PinSecurityPolicy LoadPinPolicy()
    {
        try
        {
            var prefs = UserPreferencesStore.Load();
            var configured = prefs.PinSecurity;
            if (configured is null)
                return PinSecurityPolicy.Default;

            return new PinSecurityPolicy
            {
                MinLength = Math.Max(configured.MinLength, 4),
                MaxLength = Math.Clamp(configured.MaxLength, 4, 6),
                BlockSequences = true,
                BlockRepeats = true
            };
        }
        catch
        {
            return PinSecurityPolicy.Default;
        }
    }

    /// <summary>
    /// License-credential mode checks only IsCredentialCompliant and skips both the preference
    /// policy and the length range. In normal mode a 7-digit PIN that passes IsCompliant is still
    /// rejected when MaxLength is 6.
    /// </summary>
    private static bool ValidatePin(string pin, bool allowLicenseCredential)
    {
        if (allowLicenseCredential)
            return PinSecurityPolicy.IsCredentialCompliant(pin);

        var policy = LoadPinPolicy();
        if (!PinSecurityPolicy.IsCompliant(pin, policy))
            return false;

        return pin.Length >= policy.MinLength && pin.Length <= policy.MaxLength;
    }

    /// <summary>
    /// Uses PinSecurityPolicy.Default rather than the preference policy and applies no length
    /// range, so it can accept a PIN that ValidatePin rejects.
    /// </summary>
    public static bool IsPinPolicyCompliant(string pin)
        => PinSecurityPolicy.IsCompliant(pin, PinSecurityPolicy.Default);

    /// <summary>
    /// Stores only the email and an expiry, serialized to UTF-8 JSON and DPAPI-protected with no
    /// extra entropy. Errors are ignored, so a failed write never fails the login.
    /// </summary>
    private void PersistSessionToken(UserSession session)
    {
        try
        {
            var tokenData = new SessionTokenData
            {
                Email = session.Email,
                ExpiresAt = AppClock.Now.Add(TokenExpiration)
            };
            var json = JsonSerializer.Serialize(tokenData, JsonOpts);
            var bytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            var path = SessionTokenPath;
            var dir = Path.GetDirectoryName(path)!;
            // Creates the app-data folder if it does not exist yet, so the first save on a machine
            // can write the file.
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, encrypted);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Errors are ignored so that Logout and the cleanup paths of TryRestoreSessionAsync never
    /// throw.
    /// </summary>
    private void DeleteSessionToken()
    {
        try
        {
            var path = SessionTokenPath;
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Case-insensitive names let the token deserialize whatever casing its properties were written
    /// with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private static readonly TimeSpan TokenExpiration = TimeSpan.FromDays(30);

    /// <summary>
    /// Shape of the persisted session token; Email is used to look the account up again on restore.
    /// </summary>
    private sealed class SessionTokenData
    {
        public string Email { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
    }
}
