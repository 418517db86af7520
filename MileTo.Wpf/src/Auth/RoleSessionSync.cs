/*
 * Puts a budget project session into or out of role read-only mode, from either a bare role via
 * UserRolePermissions or an IPermissionService, passing the negated edit permission and its
 * message to SetRoleReadOnly.
 */
using System;

namespace MileTo.Wpf.Auth;

public static class RoleSessionSync
{
    public static void Apply(BudgetProjectSession session, UserRole role)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        var canEdit = UserRolePermissions.CanEditBudget(role);
        session.SetRoleReadOnly(!canEdit, UserRolePermissions.GetRoleReadOnlyMessage(role));
    }

    public static void Apply(BudgetProjectSession session, IPermissionService permissions)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        if (permissions == null)
            throw new ArgumentNullException(nameof(permissions));

        session.SetRoleReadOnly(!permissions.CanEditBudget, permissions.RoleReadOnlyMessage);
    }
}
