namespace MileTo;

/// <summary>
/// Exposes what the current role may do, so that views can disable actions instead of failing
/// later.
/// </summary>
public interface IPermissionService
{
    UserRole CurrentRole { get; }
    /// <summary>
    /// Changing the role changes every Can flag and the role messages that follow.
    /// </summary>
    void SetRole(UserRole role);

    bool CanEditBudget { get; }
    bool CanExportDocuments { get; }

    // ── Settings / precios globales ──────────────────────────────────────
    /// <summary>Banco global de precios: solo Admin y Diseñador (escritura).</summary>
    bool CanEditGlobalPriceBank { get; }
    /// <summary>Credenciales Gemini y ajustes generales: solo Admin.</summary>
    bool CanManageAppSettings { get; }

    string RoleDisplayName { get; }
    /// <summary>
    /// Text shown to the user when the current role only allows reading.
    /// </summary>
    string RoleReadOnlyMessage { get; }

    // ── Contratos ────────────────────────────────────────────────────────
    bool CanContractCreate { get; }
    /// <summary>
    /// Editing is limited to contracts still in draft, so it is a separate right from creating
    /// them.
    /// </summary>
    bool CanContractEditDraft { get; }
    bool CanContractSubmit { get; }
    bool CanContractApprove { get; }
    bool CanContractReject { get; }
    bool CanContractSuspend { get; }
    bool CanContractClose { get; }
    bool CanContractTerminate { get; }
    bool CanContractDocumentManage { get; }
    /// <summary>
    /// Verifying integrity and viewing the audit trail are separate rights from changing contracts.
    /// </summary>
    bool CanContractIntegrityVerify { get; }
    bool CanContractAuditView { get; }
}
