using System;

namespace MileTo.Wpf.Auth;

/// <summary>
/// Singleton que mantiene la sesión activa y los permisos del usuario actual.
/// Punto único de consulta de rol desde cualquier vista / ViewModel.
/// </summary>
public static class SessionManager
{
    /// <summary>
    /// Replaceable through BindPermissions; until then a default UserRolePermissionService is used.
    /// </summary>
    internal static IPermissionService Permissions { get; private set; } = new UserRolePermissionService();
    private static UserSession? _current;

    public static UserSession? Current
    {
        get => _current;
        private set
        {
            // CurrentChanged fires on every assignment, even when the same session is set again.
            _current = value;
            CurrentChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static bool IsLoggedIn => _current?.IsValid ?? false;
    public static string UserDisplayName => _current?.DisplayName ?? "";
    /// <summary>
    /// "US" is shown when there is no session.
    /// </summary>
    public static string UserInitials => _current?.Initials ?? "US";
    public static string UserEmail => _current?.Email ?? "";

    // ── Delegación de permisos ────────────────────────────────────────────────
    public static UserRole CurrentRole => Permissions.CurrentRole;
    public static bool CanExportDocuments => Permissions.CanExportDocuments;
    public static bool CanManageAppSettings => Permissions.CanManageAppSettings;
    public static string RoleDisplayName => Permissions.RoleDisplayName;

    public static event EventHandler? CurrentChanged;

    internal static void BindPermissions(IPermissionService permissions)
    {
        Permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    }

    public static void SetSession(UserSession session)
    {
        // A null session or account falls back to Viewer, the minimum role. The role is set before
        // Current, so CurrentChanged handlers read the new session's role.
        Permissions.SetRole(session?.Account?.Role ?? UserRole.Viewer);
        Current = session;
    }

    public static void ClearSession()
    {
        // The role is reset before Current changes, so CurrentChanged handlers read Viewer, not
        // the previous role.
        Permissions.SetRole(UserRole.Viewer); // reset al rol mínimo
        Current = null;
    }
}
