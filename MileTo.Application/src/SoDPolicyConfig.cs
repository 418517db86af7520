namespace MileTo;

/// <summary>
/// Reglas de segregación de funciones (SoD) del flujo de contratos. Todas rigen por defecto.
/// </summary>
public sealed class SoDPolicyConfig
{
    /// <summary>Un contrato aprobado, vigente o cerrado no se puede modificar.</summary>
    public bool ApprovedOrObsoleteCannotEdit { get; init; } = true;
    /// <summary>Solo se aprueba un contrato que está en revisión.</summary>
    public bool ApprovalRequiresPriorReview { get; init; } = true;
    /// <summary>Quien creó el contrato no lo puede aprobar.</summary>
    public bool CreatorCannotApprove { get; init; } = true;
    /// <summary>Quien lo modificó por última vez no lo puede aprobar.</summary>
    public bool LastEditorCannotApprove { get; init; } = true;
}
