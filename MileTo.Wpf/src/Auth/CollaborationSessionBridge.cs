using MileTo.Wpf;

namespace MileTo.Wpf.Auth;

/// <summary>
/// Constructs a collaboration context from the current <see cref="SessionManager"/> user session.
/// </summary>
public static class CollaborationSessionBridge
{
    /// <summary>
    /// Returns the collaboration user context for the currently active session, or the local fallback.
    /// </summary>
    public static CollaborationUserContext CurrentUserContext()
    {
        var session = SessionManager.Current;
        // A session without an account yields the local fallback context, as does no session at
        // all.
        if (session?.Account is null)
        {
            return CollaborationUserContext.LocalFallback();
        }

        return CollaborationUserContext.FromEnvironment(
            session.Account.Id.ToString("N"),
            session.DisplayName,
            session.Account.Email,
            SessionManager.RoleDisplayName);
    }
}
