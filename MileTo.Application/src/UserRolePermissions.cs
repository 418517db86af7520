namespace MileTo;

/// <summary>
/// Qué permite cada rol fuera de los contratos: editar el presupuesto y el banco global de precios
/// (Admin y Presupuestista), exportar documentos (todos menos Visor) y administrar la aplicación
/// (solo Admin).
/// </summary>
public static class UserRolePermissions
{
    public static bool CanEditBudget(UserRole role) => role is UserRole.Admin or UserRole.Estimator;

    public static bool CanExportDocuments(UserRole role) => role != UserRole.Viewer;

    public static bool CanEditGlobalPriceBank(UserRole role) => role is UserRole.Admin or UserRole.Estimator;

    public static bool CanManageAppSettings(UserRole role) => role == UserRole.Admin;

    public static string GetDisplayName(UserRole role) => role switch
    {
        UserRole.Admin => "Administrador",
        UserRole.Estimator => "Presupuestista",
        UserRole.Comprador => "Comprador",
        UserRole.Operador => "Operador",
        UserRole.Viewer => "Visor",
        _ => role.ToString()
    };

    /// <summary>
    /// Aviso para los roles que no editan el presupuesto; vacío para los que sí.
    /// </summary>
    public static string GetRoleReadOnlyMessage(UserRole role) => CanEditBudget(role)
        ? ""
        : $"Su rol ({GetDisplayName(role)}) es de solo lectura: puede consultar el proyecto, pero no modificar el presupuesto.";
}
