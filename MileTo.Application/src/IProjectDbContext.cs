using MileTo;

/// <summary>
/// Abstracción del estado unificado de un proyecto/presupuesto abierto.
/// Consolida la orquestación de cambios transversales (presupuesto, addendas,
/// versiones, contratos, workflow) y elimina la dependencia directa del
/// motor de negocio hacia la presentación.
/// </summary>
namespace MileTo;

/// <summary>
/// Callers should check for the empty path before using project-specific services.
/// </summary>
public interface IProjectDbContext
{
    /// <summary>Ruta del proyecto abierto, o cadena vacía si no hay.</summary>
    string CurrentProjectPath { get; }

    /// <summary>
    /// Servicio de contratos vinculado a la base de datos del proyecto.
    /// </summary>
    IContractService Contracts { get; }
}
