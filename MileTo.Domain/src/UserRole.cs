namespace MileTo;

/// <summary>Rol del usuario; decide qué puede editar, exportar y aprobar.</summary>
public enum UserRole
{
    Admin,
    Estimator,
    Comprador,
    Operador,
    Viewer
}
