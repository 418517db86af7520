using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo;

/// <summary>
/// Errores posibles en operaciones administrativas de usuarios.
/// </summary>
public enum AuthAdminError
{
    /// <summary>
    /// No explicit values are assigned, so each member's numeric value follows its position. Insert
    /// new members only at the end if these values are ever stored as integers.
    /// </summary>
    InvalidInput,
    WeakPin,
    EmailAlreadyExists,
    UserNotFound,
    CannotDeactivateSelf
} // fin de enum AuthAdminError


/// <summary>
/// Errores posibles en inicio de sesion y restauracion de sesion.
/// </summary>
public enum AuthError
{
    /// <summary>
    /// Numeric values follow declaration order. Adding members anywhere except the end shifts the
    /// stored values.
    /// </summary>
    InvalidCredentials,
    AccountLocked,
    AccountInactive,
    PinTooShort,
    UserNotFound,
    SessionExpired,
    TokenInvalid,
    /// <summary>The first-user setup runs only while the store holds no users.</summary>
    UsersAlreadyExist
} // fin de enum AuthError


/// <summary>
/// Acento visual de un KPI del dashboard ejecutivo.
/// </summary>
public enum DashboardExecutiveKpiAccent
{
    /// <summary>
    /// Primary is the zero value and the default accent.
    /// </summary>
    Primary,
    Blue,
    Orange,
    RiskHigh,
    RiskMedium,
    RiskLow
} // fin de enum DashboardExecutiveKpiAccent


/// <summary>
/// Tipo de valor mostrado por un KPI del dashboard ejecutivo.
/// </summary>
public enum DashboardExecutiveKpiValueKind
{
    /// <summary>
    /// Money is the zero value and the default kind.
    /// </summary>
    Money,
    Text,
    ConfigurationHint
} // fin de enum DashboardExecutiveKpiValueKind


/// <summary>
/// Resultado de la evaluacion de elegibilidad para exportar.
/// </summary>
public enum ExportEligibilityStatus
{
    /// <summary>
    /// Allowed is the zero value, which is also the default of an uninitialized field of this type.
    /// </summary>
    Allowed,
    Busy,
    NoProject,
    NoPermission,
    ReadOnly,
    HasBlockers,
    NoDocumentsSelected
} // fin de enum ExportEligibilityStatus


/// <summary>
/// Decision del usuario ante precios no congelados al exportar.
/// </summary>
public enum ExportPriceFreezeDecision
{
    /// <summary>
    /// Cancel is the zero value and therefore the default when no decision is set.
    /// </summary>
    Cancel,
    FreezeAndProceed,
    ProceedWithRisk
} // fin de enum ExportPriceFreezeDecision


/// <summary>
/// Alcance de una exportacion.
/// </summary>
public enum ExportScopeMode
{
    /// <summary>
    /// Complete is the zero value and the default scope.
    /// </summary>
    Complete,
    Partida,
    Area
} // fin de enum ExportScopeMode


/// <summary>
/// Estado del mapeo de un material dentro del reemplazo por familias.
/// </summary>
public enum FamilyMappingStatus
{
    /// <summary>
    /// NoChange is the zero value and the default status of a mapping.
    /// </summary>
    NoChange,
    InCubicacion,
    InBank,
    Manual,
    NotFound
} // fin de enum FamilyMappingStatus


/// <summary>
/// Categoria de un hallazgo de la revision final del presupuesto.
/// </summary>
public enum FinalReviewCategory
{
    /// <summary>
    /// Values are positional. Append new categories at the end so existing numeric values keep
    /// their meaning.
    /// </summary>
    EmptyPartida,
    MaterialWithoutPrice,
    AreaNotAssigned,
    MissingApu,
    ZeroQuantity,
    MissingCurrencyUf,
    NegativeMargin,
    ZeroTotalSale,
    IvaInconsistent,
    ApuIncomplete,
    PriceTraceability,
    MarkupInvalid,
    AntecedentePendienteMandante,
    MedicionSinRegistroPlano,
    FechaCorteAntecedentesNoDefinida,
    CommercialModelIncomplete,
    EngineInconsistency,
    FormulaSyntaxError,
    PartidaSinValorizacionGlobal,
    FamiliaSinFactorPresentacion,
    EquipoSinClasificar
} // fin de enum FinalReviewCategory


/// <summary>
/// Severidad de un hallazgo de la revision final del presupuesto.
/// </summary>
public enum FinalReviewSeverity
{
    /// <summary>
    /// Blocker has the lowest numeric value and Info the highest. Any ordering by numeric value
    /// therefore lists the most severe findings first.
    /// </summary>
    Blocker,
    Critical,
    Warning,
    Info
} // fin de enum FinalReviewSeverity


/// <summary>
/// Servicio que encapsula la logica de APU: generacion a partir de items
/// del itemizado y validacion.
/// </summary>
public interface IApuService
{
    /// <summary>
    /// Genera un APU a partir de un item del itemizado, registrando
    /// los materiales y rendimientos necesarios para su ejecucion.
    /// </summary>
    public ApuRow CrearDesdeItem(ItemizadoRow item);

    /// <summary>
    /// Valida que un APU sea consistente (materiales completos,
    /// rendimientos positivos, etc.). Retorna lista de errores o
    /// lista vacia si es valido.
    /// </summary>
    public List<string> Validar(ApuRow apu);
} // fin de interfaz IApuService


/// <summary>
/// Store para persistir y consultar plantillas de APU.
/// </summary>
public interface IApuTemplateStore
{
    /// <summary>
    /// Retorna todas las plantillas APU guardadas.
    /// </summary>
    public IReadOnlyList<ApuTemplateRow> GetAll();

    /// <summary>
    /// Busca plantillas APU por texto (nombre, tags, especialidad).
    /// </summary>
    public IReadOnlyList<ApuTemplateRow> Search(string text);

    /// <summary>
    /// Guarda o actualiza una plantilla APU.
    /// </summary>
    public void Save(ApuTemplateRow template);

    /// <summary>
    /// Elimina una plantilla APU por ID.
    /// </summary>
    public void Delete(string id);
} // fin de interfaz IApuTemplateStore


/// <summary>
/// Servicio de autenticacion y gestion de usuarios.
/// Maneja inicio/cierre de sesion, primera configuracion y CRUD de usuarios.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Inicia sesion con email y PIN. Retorna la sesion con tokens si es exitoso.
    /// </summary>
    public Task<Result<UserSession, AuthError>> LoginAsync(string email, string pin, bool remember);

    /// <summary>
    /// Cierra la sesion actual (elimina tokens persistidos).
    /// </summary>
    public void Logout();

    /// <summary>
    /// Intenta restaurar la sesion desde tokens persistidos.
    /// Retorna la sesion restaurada o null si no hay tokens validos.
    /// </summary>
    public Task<UserSession> TryRestoreSessionAsync();

    /// <summary>
    /// Indica si es la primera vez que se usa RaldeDor (no hay usuarios configurados).
    /// </summary>
    public bool IsFirstUser();

    /// <summary>
    /// Crea el primer usuario con rol admin (solo funciona si no hay usuarios).
    /// </summary>
    public Task<Result<UserSession, AuthError>> CreateFirstUserAsync(string email, string pin, string displayName);

    /// <summary>
    /// Crea el primer usuario indicando explicitamente si se autoriza usar un PIN de licencia sin clave personal.
    /// </summary>
    public Task<Result<UserSession, AuthError>> CreateFirstUserAsync(
        string email,
        string pin,
        string displayName,
        bool allowLicenseCredential
    );

    /// <summary>
    /// Lista todos los usuarios (resumen para UI, sin PIN).
    /// </summary>
    public Task<IReadOnlyList<AuthUserSummary>> GetUsersAsync();

    /// <summary>
    /// Crea un nuevo usuario (solo admin).
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(string email, string pin, string displayName, UserRole role);

    /// <summary>
    /// Crea un nuevo usuario registrando la auditoria con el email del administrador responsable.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(string email, string pin, string displayName, UserRole role, string actorEmail);

    /// <summary>
    /// Crea un nuevo usuario indicando explicitamente si se autoriza usar un PIN de licencia sin clave personal.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> CreateUserAsync(
        string email,
        string pin,
        string displayName,
        UserRole role,
        string actorEmail,
        bool allowLicenseCredential
    );

    /// <summary>
    /// Cambia el rol de un usuario (solo admin).
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserRoleAsync(Guid userId, UserRole role);

    /// <summary>
    /// Cambia el rol de un usuario registrando la auditoria con el email del administrador responsable.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserRoleAsync(Guid userId, UserRole role, string actorEmail);

    /// <summary>
    /// Desactiva o reactiva un usuario (solo admin). No permite desactivarse a si mismo.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> SetUserActiveAsync(Guid userId, bool isActive, string currentUserEmail);

    /// <summary>
    /// Restablece el PIN de un usuario (solo admin).
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(Guid userId, string newPin);

    /// <summary>
    /// Restablece el PIN de un usuario registrando la auditoria con el email del administrador responsable.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(Guid userId, string newPin, string actorEmail);

    /// <summary>
    /// Restablece el PIN indicando explicitamente si se autoriza usar un PIN de licencia sin clave personal.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> ResetUserPinAsync(
        Guid userId,
        string newPin,
        string actorEmail,
        bool allowLicenseCredential
    );

    /// <summary>
    /// Desbloquea un usuario tras lockout por intentos fallidos.
    /// </summary>
    public Task<Result<AuthUserSummary, AuthAdminError>> UnlockUserAsync(Guid userId, string actorEmail);

    /// <summary>
    /// Lee eventos de auditoria administrativa para supervision.
    /// </summary>
    public Task<IReadOnlyList<AuthAdminAuditEntry>> GetAdminAuditAsync(int limit = 50);
} // fin de interfaz IAuthService


/// <summary>
/// Servicio de calculo del presupuesto: totales, desgloses y cache incremental.
/// </summary>
public interface IBudgetCalculationService
{
    /// <summary>
    /// Marca un item como pendiente de recalculo.
    /// </summary>
    public void MarkDirtyItem(string itemId);

    /// <summary>
    /// Marca varios items como pendientes de recalculo.
    /// </summary>
    public void MarkDirtyItems(IEnumerable<string> itemIds);

    /// <summary>
    /// Reinicia la cache de calculo incremental.
    /// </summary>
    public void ResetIncrementalCache();

    /// <summary>
    /// Calcula el desglose de costos del presupuesto.
    /// </summary>
    public CostBreakdown CalculateBudget(
        IEnumerable<CubicacionRow> cubicacion,
        BudgetSettings settings,
        IEnumerable<ApuRow> apus = null,
        IEnumerable<ItemizadoRow> itemizado = null,
        IEnumerable<ChangeOrderRow> changeOrders = null
    );

    /// <summary>
    /// Returns materials, labour and the total of the direct costs.
    /// </summary>
    public (decimal Materiales, decimal ManoObra, decimal Total) GetProjectTotals(IEnumerable<CubicacionRow> cubicacion);
    /// <summary>
    /// Takes the same kind of row sequence as GetProjectTotals and returns the same triple.
    /// </summary>
    public (decimal Materiales, decimal ManoObra, decimal Total) GetDirectCostTotals(IEnumerable<CubicacionRow> rows);
    /// <summary>
    /// Each area entry holds the area name and its materials, labour and total.
    /// </summary>
    public List<(string Area, decimal Materiales, decimal ManoObra, decimal Total)> GetAreaCostBreakdown(IEnumerable<CubicacionRow> cubicacion);
    /// <summary>
    /// Overhead percentage, profit percentage and square metres are passed in explicitly instead of
    /// being read from BudgetSettings. Two calls with the same rows but different arguments return
    /// different breakdowns.
    /// </summary>
    public (decimal Total, decimal GastosGenerales, decimal Subtotal, decimal Utilidad, decimal TotalVenta, decimal UfM2) GetCostBreakdown(
        IEnumerable<CubicacionRow> cubicacion,
        decimal gastosGeneralesPct,
        decimal utilidadPct,
        decimal metrosCuadrados
    );
    /// <summary>
    /// Returns one area name and total per area.
    /// </summary>
    public List<(string Area, decimal Total)> GetAreaTotals(IEnumerable<CubicacionRow> cubicacion);
    /// <summary>
    /// Each material entry holds code, description, unit, quantity and total.
    /// </summary>
    public List<(string Codigo, string Descripcion, string Unidad, decimal Cantidad, decimal TotalUf)> GetMaterialTotals(IEnumerable<CubicacionRow> cubicacion);
} // fin de interfaz IBudgetCalculationService


/// <summary>
/// Repositorio de eventos de auditoria de contratos.
/// </summary>
public interface IContractAuditRepository
{
    /// <summary>
    /// All repository methods accept an optional CancellationToken that defaults to none.
    /// </summary>
    public Task RecordAsync(ContractAuditEvent evt, CancellationToken ct = default);
    /// <summary>
    /// Returns at most limit events, 100 when not given.
    /// </summary>
    public Task<List<ContractAuditEvent>> GetByContractAsync(ContractId contractId, int limit = 100, CancellationToken ct = default);
} // fin de interfaz IContractAuditRepository


/// <summary>
/// Repositorio de documentos asociados a contratos.
/// </summary>
public interface IContractDocumentRepository
{
    /// <summary>
    /// Deletion is by document id alone, not scoped by contract.
    /// </summary>
    public Task SaveAsync(ContractDocument document, CancellationToken ct = default);
    public Task<List<ContractDocument>> GetByContractAsync(ContractId contractId, CancellationToken ct = default);
    public Task DeleteAsync(string documentId, CancellationToken ct = default);
} // fin de interfaz IContractDocumentRepository


/// <summary>
/// Repositorio de hitos de contratos.
/// </summary>
public interface IContractMilestoneRepository
{
    /// <summary>
    /// Deletion below is by milestone id alone.
    /// </summary>
    public Task SaveAsync(ContractMilestone milestone, CancellationToken ct = default);
    public Task<List<ContractMilestone>> GetByContractAsync(ContractId contractId, CancellationToken ct = default);
    public Task DeleteAsync(string milestoneId, CancellationToken ct = default);
} // fin de interfaz IContractMilestoneRepository


/// <summary>
/// Repositorio de partes de contratos.
/// </summary>
public interface IContractPartyRepository
{
    /// <summary>
    /// Deletion below is by party id alone.
    /// </summary>
    public Task SaveAsync(ContractParty party, CancellationToken ct = default);
    public Task<List<ContractParty>> GetByContractAsync(ContractId contractId, CancellationToken ct = default);
    public Task DeleteAsync(string partyId, CancellationToken ct = default);
} // fin de interfaz IContractPartyRepository


/// <summary>
/// Repositorio de contratos.
/// </summary>
public interface IContractRepository
{
    /// <summary>
    /// GetByIdAsync and GetByVisibleNumberAsync give two ways to find a contract: the typed id and
    /// the visible number string.
    /// </summary>
    public Task SaveAsync(Contract contract, CancellationToken ct = default);
    public Task<Contract> GetByIdAsync(ContractId id, CancellationToken ct = default);
    public Task<Contract> GetByVisibleNumberAsync(string visibleNumber, CancellationToken ct = default);
    /// <summary>
    /// status is nullable so a search can be made without a status filter. skip and take page the
    /// results.
    /// </summary>
    public Task<List<Contract>> SearchAsync(
        string projectPath,
        string text,
        ContractStatus? status,
        int skip,
        int take,
        CancellationToken ct = default
    );
    /// <summary>
    /// The next number is scoped per projectPath, so two projects can each produce the same number.
    /// </summary>
    public Task<int> GetNextNumberAsync(string projectPath, CancellationToken ct = default);
} // fin de interfaz IContractRepository


/// <summary>
/// Repositorio de enlaces de alcance de contratos.
/// </summary>
public interface IContractScopeLinkRepository
{
    /// <summary>
    /// Deletion below is by link id alone.
    /// </summary>
    public Task SaveAsync(ContractScopeLink link, CancellationToken ct = default);
    public Task<List<ContractScopeLink>> GetByContractAsync(ContractId contractId, CancellationToken ct = default);
    public Task DeleteAsync(string linkId, CancellationToken ct = default);
} // fin de interfaz IContractScopeLinkRepository


/// <summary>
/// Servicio de gestion del ciclo de vida de contratos, sus partes,
/// hitos, alcance, documentos, versiones y auditoria.
/// </summary>
public interface IContractService
{
    /// <summary>
    /// Creation takes a draft and returns the stored contract, which callers should use from then
    /// on.
    /// </summary>
    public Task<Contract> CreateAsync(Contract draft, string actor, CancellationToken ct = default);
    /// <summary>
    /// Every mutating contract call carries the row version the caller last read, together with the
    /// acting user. The version must be the current one returned by the previous call, because each
    /// call returns a new Contract.
    /// </summary>
    public Task<Contract> UpdateDraftAsync(Contract contract, string expectedRowVersion, string actor, CancellationToken ct = default);
    /// <summary>
    /// Lifecycle transitions share the same signature shape: contract id, expected row version and
    /// actor. The transitions below also take a comment.
    /// </summary>
    public Task<Contract> SubmitForReviewAsync(ContractId id, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> ApproveAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> RejectAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> SuspendAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> ReactivateAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> InitiateCloseAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> CloseAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> TerminateAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    public Task<Contract> RescindAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default);
    /// <summary>
    /// Child collections (parties, milestones, scope links, documents) are changed through the
    /// contract service with a row version, rather than only through their repositories. This way
    /// the contract itself is versioned with each change.
    /// </summary>
    public Task<Contract> AddPartyAsync(ContractId id, ContractParty party, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> RemovePartyAsync(ContractId id, string partyId, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> AddMilestoneAsync(ContractId id, ContractMilestone milestone, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> RemoveMilestoneAsync(ContractId id, string milestoneId, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> AddScopeLinkAsync(ContractId id, ContractScopeLink link, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> RemoveScopeLinkAsync(ContractId id, string linkId, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> AddDocumentAsync(ContractId id, ContractDocument document, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<Contract> RemoveDocumentAsync(ContractId id, string documentId, string expectedRowVersion, string actor, CancellationToken ct = default);
    public Task<List<ContractVersion>> GetVersionsAsync(ContractId contractId, CancellationToken ct = default);
    /// <summary>
    /// Looks up a single stored version by its own id, independent of the contract id.
    /// </summary>
    public Task<ContractVersion> VerifyIntegrityAsync(ContractVersionId versionId, CancellationToken ct = default);
    /// <summary>
    /// Returns the comparison of two versions as a single string.
    /// </summary>
    public Task<string> CompareVersionsAsync(ContractVersionId v1Id, ContractVersionId v2Id, CancellationToken ct = default);
    /// <summary>
    /// Read operations take no row version.
    /// </summary>
    public Task<Contract> GetAsync(ContractId id, CancellationToken ct = default);
    public Task<List<Contract>> SearchAsync(
        string projectPath,
        string text,
        ContractStatus? status,
        int skip,
        int take,
        CancellationToken ct = default
    );
    /// <summary>
    /// Returns the audit events for a contract.
    /// </summary>
    public Task<List<ContractAuditEvent>> GetAuditLogAsync(ContractId contractId, CancellationToken ct = default);
} // fin de interfaz IContractService


/// <summary>
/// Repositorio de versiones de contratos.
/// </summary>
public interface IContractVersionRepository
{
    /// <summary>
    /// Version numbers per contract can be read through GetLatestVersionNumberAsync.
    /// </summary>
    public Task SaveAsync(ContractVersion version, CancellationToken ct = default);
    public Task<ContractVersion> GetByIdAsync(ContractVersionId id, CancellationToken ct = default);
    public Task<List<ContractVersion>> GetByContractAsync(ContractId contractId, CancellationToken ct = default);
    /// <summary>
    /// Returns the highest stored version number for a contract as an int.
    /// </summary>
    public Task<int> GetLatestVersionNumberAsync(ContractId contractId, CancellationToken ct = default);
} // fin de interfaz IContractVersionRepository


/// <summary>
/// Reporte Excel para reportes de cuadro de cubicacion.
/// </summary>
public interface ICubicacionReportExcelExporter
{
    /// <summary>
    /// Takes the shared export context and writes a file to the given path.
    /// </summary>
    public void Export(ExportProjectContext context, string path);
} // fin de interfaz ICubicacionReportExcelExporter


/// <summary>
/// Reporte PDF para reportes de cuadro de cubicacion.
/// </summary>
public interface ICubicacionReportPdfExporter
{
    /// <summary>
    /// Same input as the Excel variant of this report.
    /// </summary>
    public void Export(ExportProjectContext context, string path);
} // fin de interfaz ICubicacionReportPdfExporter


/// <summary>
/// Servicio de cubicacion para operaciones sobre filas de cubicacion.
/// </summary>
public interface ICubicacionService
{
    /// <summary>
    /// Obtiene filas de cubicacion por ID de item.
    /// </summary>
    public List<CubicacionRow> GetRowsForItem(IEnumerable<CubicacionRow> cubicacion, string itemId, bool onlyWithCode = false);

    /// <summary>
    /// Obtiene filas de cubicacion por ID de item desde un índice pre-filtrado (O(1)).
    /// </summary>
    public List<CubicacionRow> GetRowsForItem(
        IReadOnlyDictionary<string, List<CubicacionRow>> index,
        string itemId,
        bool onlyWithCode = false
    );

    /// <summary>
    /// Obtiene una fila visual de cubicacion por ID de item y índice visual.
    /// </summary>
    public CubicacionRow GetVisualRow(IEnumerable<CubicacionRow> cubicacion, string itemId, int visualIndex);

    /// <summary>
    /// Obtiene o crea una fila visual de cubicacion por ID de item y índice visual.
    /// </summary>
    public CubicacionRow GetOrCreateVisualRow(List<CubicacionRow> cubicacion, string itemId, int visualIndex);

    /// <summary>
    /// Limpia los datos de una fila de cubicacion.
    /// </summary>
    public void ClearRow(CubicacionRow row);

    /// <summary>
    /// Elimina filas vacias para un ID de item.
    /// </summary>
    public void RemoveEmptyRowsForItem(List<CubicacionRow> cubicacion, string itemId);

    /// <summary>
    /// Aplica un material a una fila de cubicacion.
    /// </summary>
    public void ApplyMaterial(CubicacionRow row, MaterialRow material, decimal valorUfClp = 0m, ProjectInfoRow project = null);

    /// <summary>
    /// Sincroniza precios de todas las filas de cubicacion con el catálogo de materiales.
    /// </summary>
    public int SyncPricesFromCatalog(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        decimal valorUfClp,
        ProjectInfoRow project = null
    );

    /// <summary>
    /// Sincroniza precios de todas las filas de cubicacion con el catálogo de materiales,
    /// considerando las valorizaciones de cubicacion indicadas.
    /// </summary>
    public int SyncPricesFromCatalog(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        decimal valorUfClp,
        IList<CubicacionValorizacionRow> valorizaciones,
        ProjectInfoRow project = null
    );

    /// <summary>
    /// Clona una fila de cubicacion al objetivo de item con un nuevo ID.
    /// </summary>
    public CubicacionRow CloneRowForItem(CubicacionRow source, string targetItemId);
    /// <summary>
    /// headers, comments and options are optional. When they are null, only the rows themselves are
    /// cloned.
    /// </summary>
    public CubicacionCloneResult CloneItemCubicacion(
        List<CubicacionRow> cubicacion,
        string sourceItemId,
        string targetItemId,
        Dictionary<string, string[]> qtyHeadersByItem = null,
        IList<CubicacionCellCommentRow> cellComments = null,
        CubicacionCloneOptions options = null
    );
    /// <summary>
    /// index selects which default column label to produce.
    /// </summary>
    public string DefaultQtyHeaderLabel(int index);
    /// <summary>
    /// Takes the column index so an empty or invalid value can fall back to that column's default
    /// label.
    /// </summary>
    public string NormalizeQtyHeaderLabel(int index, string value);
    /// <summary>
    /// columnCount fixes the length of the array the caller receives for the item.
    /// </summary>
    public string[] GetHeadersForItem(Dictionary<string, string[]> headersByItem, string itemId, int columnCount);
    /// <summary>
    /// The labels list and columnCount are passed separately, so the saved headers are shaped by
    /// columnCount rather than by how many labels arrive.
    /// </summary>
    public QtyHeaderUpdateResult SaveHeadersForItem(
        Dictionary<string, string[]> headersByItem,
        string itemId,
        IReadOnlyList<string> labels,
        int columnCount
    );
    /// <summary>
    /// Only the first columnCount entries take part in the comparison.
    /// </summary>
    public bool SameQtyHeaders(string[] left, string[] right, int columnCount);
    /// <summary>
    /// Checks the first columnCount values against the default labels.
    /// </summary>
    public bool AllQtyHeadersAreDefaults(string[] values, int columnCount);
} // fin de interfaz ICubicacionService


/// <summary>
/// Servicio de motor de cubicacion (expresiones, evaluacion y recalculo).
/// </summary>
public interface ICubicacionTakeoffQueryService
{
    /// <summary>
    /// Builds the variable map keyed by name for a single item's formulas.
    /// </summary>
    public Dictionary<string, decimal> BuildFormulaVariables(BudgetProjectSession session, string itemId);
    /// <summary>
    /// The qtyColumnCount default of 400 is shared with RecalculateAll and RecalculateForItem.
    /// Changing it in one signature and not the others makes the evaluation and the recalculation
    /// cover different column ranges.
    /// </summary>
    public decimal EvaluateStoredExpressions(BudgetProjectSession session, CubicacionRow row, int qtyColumnCount = 400);
    /// <summary>
    /// This overload has no default for qtyColumnCount, so callers that want a per-zone callback
    /// must pass the column count themselves. The callback receives an int and the decimal computed
    /// for it.
    /// </summary>
    public decimal EvaluateStoredExpressions(
        BudgetProjectSession session,
        CubicacionRow row,
        int qtyColumnCount,
        Action<int, decimal> onZoneComputed
    );
    /// <summary>
    /// Uses the same default of 400 quantity columns as the evaluation methods.
    /// </summary>
    public void RecalculateAll(BudgetProjectSession session, int qtyColumnCount = 400);
    /// <summary>
    /// Scans the session's rows for the item. The overload below takes a pre-built index instead.
    /// </summary>
    public void RecalculateForItem(BudgetProjectSession session, string itemId, int qtyColumnCount = 400);
    /// <summary>
    /// Passing a pre-grouped dictionary keyed by item id avoids rescanning the whole cubicacion
    /// list for every item. The index must reflect the current rows, or stale rows are
    /// recalculated.
    /// </summary>
    public void RecalculateForItem(
        BudgetProjectSession session,
        string itemId,
        IReadOnlyDictionary<string, List<CubicacionRow>> index,
        int qtyColumnCount = 400
    );
    /// <summary>
    /// Applies the row's rounding to an already computed value. Call it after evaluation, not
    /// before.
    /// </summary>
    public decimal ApplyRounding(CubicacionRow row, decimal value);
    /// <summary>
    /// Returns an array sized to count, so the caller gets a fixed-length expression set.
    /// </summary>
    public string[] NormalizeExpressions(string[] expressions, int count);
    /// <summary>
    /// Evaluates an expression for one row at the given offset and returns the outcome as a
    /// QuantityFormulaResult rather than throwing to the caller.
    /// </summary>
    public QuantityFormulaResult EvaluateCandidateExpression(
        BudgetProjectSession session,
        CubicacionRow row,
        int offset,
        string expression
    );
} // fin de interfaz ICubicacionTakeoffQueryService


/// <summary>
/// Reporte Excel para reportes de cuadro de cubicacion (formato SC).
/// </summary>
public interface ICubicacionSCReportExcelExporter
{
    /// <summary>
    /// Exporta el reporte Cuadro de Cubicacion formato SC.
    /// </summary>
    public void Export(ExportProjectContext context, string path);

    /// <summary>
    /// Exporta el reporte Cuadro de Cargas SEC formato SC.
    /// </summary>
    public void ExportCuadroCargasSec(ExportProjectContext context, string path);
} // fin de interfaz ICubicacionSCReportExcelExporter


/// <summary>
/// Servicio de conversion de monedas (UF, CLP, USD).
/// </summary>
public interface ICurrencyConversionService
{
    /// <summary>
    /// Normaliza un codigo de moneda a UF, CLP o USD.
    /// </summary>
    public string NormalizeCurrency(string currency);

    /// <summary>
    /// Obtiene el formato de numero para una moneda.
    /// </summary>
    public string GetNumberFormat(string currency);

    /// <summary>
    /// Convierte UF a CLP.
    /// </summary>
    public decimal ConvertUfToClp(decimal uf, decimal valorUfClp);

    /// <summary>
    /// Convierte CLP a UF.
    /// </summary>
    public decimal ConvertClpToUf(decimal clp, decimal valorUfClp);

    /// <summary>
    /// Convierte UF a USD.
    /// </summary>
    public decimal ConvertUfToUsd(decimal uf, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Convierte USD a UF.
    /// </summary>
    public decimal ConvertUsdToUf(decimal usd, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Convierte UF a la moneda especificada.
    /// </summary>
    public decimal ConvertUfToCurrency(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Convierte moneda especificada a UF.
    /// </summary>
    public decimal ConvertCurrencyToUf(decimal value, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Convierte CLP a la moneda especificada.
    /// </summary>
    public decimal ConvertClpToCurrency(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Formatea un valor UF como moneda.
    /// </summary>
    public string FormatMoneyFromUf(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Formatea un valor UF como moneda compacta.
    /// </summary>
    public string FormatMoneyFromUfCompact(decimal uf, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Formatea un valor CLP como moneda.
    /// </summary>
    public string FormatMoneyFromClp(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);

    /// <summary>
    /// Formatea un valor CLP mostrando ambas monedas.
    /// </summary>
    public (string Primary, string Secondary) FormatMoneyPairFromClp(decimal clp, string currency, decimal valorUfClp, decimal tipoCambioUsdClp);
} // fin de interfaz ICurrencyConversionService


/// <summary>
/// Servicio que procesa datos del área de antecedentes técnicos
/// y documentos para valorizaciones, actas y exportaciones.
/// </summary>
public interface IDocumentsWorkspaceService
{
    /// <summary>
    /// Construye un resumen del estado de antecedentes técnicos.
    /// </summary>
    public AntecedentesTecnicosSummary Summarize();

    /// <summary>
    /// Cuenta documentos y consultas técnicas pendientes de resolver.
    /// </summary>
    public int CountConsultasAbiertas();

    /// <summary>
    /// Obtiene todos los antecedentes técnicos del proyecto actual.
    /// </summary>
    public IReadOnlyList<AntecedenteTecnicoRow> GetRows();

    /// <summary>
    /// Filtra antecedentes técnicos por texto de búsqueda y tipo de documento,
    /// excluyendo filas vacías.
    /// </summary>
    public IReadOnlyList<AntecedenteTecnicoRow> Filter(string search, string tipoFilter);

    /// <summary>
    /// Agrega un nuevo antecedente técnico al proyecto.
    /// </summary>
    public AntecedenteTecnicoRow AddNew(string tipo);

    /// <summary>
    /// Elimina un antecedente técnico del proyecto.
    /// </summary>
    public void Remove(AntecedenteTecnicoRow row);

    /// <summary>
    /// Duplica un antecedente técnico.
    /// </summary>
    public AntecedenteTecnicoRow Duplicate(AntecedenteTecnicoRow row);

    /// <summary>
    /// Marca la última versión de un documento como vigente.
    /// </summary>
    public void MarkVigente(AntecedenteTecnicoRow row);

    /// <summary>
    /// Actualiza la fecha de corte del proyecto.
    /// </summary>
    public void SetFechaCorte(DateTime? fecha);

    /// <summary>
    /// Obtiene la fecha de corte actual del proyecto.
    /// </summary>
    public DateTime? GetFechaCorte();

    /// <summary>
    /// Persiste el snapshot de antecedentes técnicos y planos al proyecto.
    /// </summary>
    public void SaveChanges();

    /// <summary>
    /// Restaura los antecedentes técnicos y planos desde el proyecto.
    /// </summary>
    public void DiscardChanges();

    /// <summary>
    /// Sincroniza los planos técnicos hacia la oferta comercial.
    /// </summary>
    public int SyncPlanosToOffer();

    /// <summary>
    /// Añade las exclusiones técnicas a la oferta comercial.
    /// </summary>
    public int AppendExclusionsToOffer(bool replace);
} // fin de interfaz IDocumentsWorkspaceService


/// <summary>
/// Servicio de cálculo económico y análisis de escenarios comparativos.
/// </summary>
public interface IEconomicCalculationService
{
    /// <summary>
    /// Calcula el resultado económico a partir de los datos de entrada.
    /// </summary>
    public EconomicResult Calculate(EconomicInput input, CancellationToken ct = default);

    /// <summary>
    /// Valida que los datos de entrada de configuración económica sean consistentes.
    /// </summary>
    public EconomicValidationResult Validate(EconomicConfig config);

    /// <summary>
    /// Calcula el resultado para un escenario específico, pudiendo aplicar overrides sobre los datos base.
    /// </summary>
    public EconomicResult CalculateScenario(Scenario scenario, EconomicInput baseInput, CancellationToken ct = default);

    /// <summary>
    /// Compara dos resultados económicos (base vs escenario comparado).
    /// </summary>
    public ScenarioComparison Compare(EconomicResult baseResult, EconomicResult comparedResult, string baseName, string comparedName);
} // fin de interfaz IEconomicCalculationService


/// <summary>
/// Reporte Excel para Estados de Pago parciales.
/// </summary>
public interface IEstadoPagoExcelExporter
{
    /// <summary>
    /// Takes an explicit request instead of the project context used by the other exporters.
    /// </summary>
    public void Export(EstadoPagoExportRequest request, string path);
} // fin de interfaz IEstadoPagoExcelExporter


/// <summary>
/// Reporte PDF para Estados de Pago parciales.
/// </summary>
public interface IEstadoPagoPdfExporter
{
    /// <summary>
    /// Uses the same request type as the Excel variant, so both formats are built from identical
    /// input.
    /// </summary>
    public void Export(EstadoPagoExportRequest request, string path);
} // fin de interfaz IEstadoPagoPdfExporter


/// <summary>
/// Exportador de proyectos a Excel.
/// </summary>
public interface IExcelProjectExporter
{
    /// <summary>
    /// Exporta un proyecto completo a formato Excel.
    /// </summary>
    public void Export(ExportProjectContext context, string path);
} // fin de interfaz IExcelProjectExporter


/// <summary>
/// Family replacement runs in stages: scan the matching materials, auto-map them against the price
/// bank, preview the result, then execute.
/// </summary>
public interface IFamilyBatchReplaceService
{
    /// <summary>
    /// All filters are optional. Null pattern and null category leave that dimension unfiltered.
    /// </summary>
    public IReadOnlyList<FamilyItemMapping> ScanMatchingMaterials(
        BudgetProjectSession session,
        string patternOrPrefix = null,
        string category = null,
        bool scanCubicacionOnly = false,
        bool groupByPartida = false
    );

    /// <summary>
    /// When the caller omits valorUfClp, the fixed 39000m default is used for every UF/CLP
    /// conversion made during auto-mapping. Callers that have the project's own value should pass
    /// it explicitly. explicitOverrides and session are optional and default to null.
    /// </summary>
    public void AutoMapWithPriceBank(
        IEnumerable<FamilyItemMapping> mappings,
        string sourcePrefix,
        string targetPrefix,
        IPriceBankStore priceBankStore,
        decimal valorUfClp = PriceConversion.DefaultValorUfClp,
        IReadOnlyDictionary<string, string> explicitOverrides = null,
        BudgetProjectSession session = null
    );

    /// <summary>
    /// The replaceCubicacion and replaceApu flags should match the ones later given to
    /// ExecuteReplacement, or the preview will not describe what actually changes.
    /// </summary>
    public FamilyBatchReplacePreview CalculatePreview(
        BudgetProjectSession session,
        IEnumerable<FamilyItemMapping> mappings,
        bool replaceCubicacion = true,
        bool replaceApu = true
    );

    /// <summary>
    /// onPushUndo receives the session and a string so the caller can record an undo step. Both
    /// replace flags default to true.
    /// </summary>
    public FamilyBatchReplaceResult ExecuteReplacement(
        BudgetProjectSession session,
        Action<BudgetProjectSession, string> onPushUndo,
        IEnumerable<FamilyItemMapping> mappings,
        bool replaceCubicacion = true,
        bool replaceApu = true
    );
}


/// <summary>
/// Servicio para guardar y recuperar presets de conversión de familias.
/// </summary>
public interface IFamilyConversionPresetStore
{
    /// <summary>
    /// Obtiene todos los presets guardados.
    /// </summary>
    public IReadOnlyList<FamilyConversionPreset> GetAllPresets();

    /// <summary>
    /// Guarda o actualiza un preset de conversión.
    /// </summary>
    public void SavePreset(FamilyConversionPreset preset);

    /// <summary>
    /// Elimina un preset por su ID.
    /// </summary>
    public bool DeletePreset(string presetId);
}


/// <summary>
/// Servicio de revision final del presupuesto antes de exportar.
/// </summary>
public interface IFinalReviewService
{
    /// <summary>
    /// Construye el resumen de hallazgos de la revision final.
    /// </summary>
    public FinalReviewSummary Build(
        IEnumerable<ItemizadoRow> itemizado,
        IEnumerable<MaterialRow> materiales,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<ApuRow> apus,
        ProjectInfoRow proyecto = null,
        BudgetSettings settings = null,
        IEnumerable<ChangeOrderRow> changeOrders = null,
        IEnumerable<AntecedenteTecnicoRow> antecedentes = null,
        IEnumerable<MeasurementLineRow> mediciones = null,
        IEnumerable<ZonaProyecto> zonas = null,
        bool isZonaLibre = false
    );

    /// <summary>
    /// Indica si un area se considera no asignada.
    /// </summary>
    public bool IsAreaNotAssigned(string area);
} // fin de interfaz IFinalReviewService


/// <summary>
/// Reporte Excel para reportes consolidados de oferta comercial.
/// </summary>
public interface IOfferSummaryExcelExporter
{
    /// <summary>
    /// Writes to the given path.
    /// </summary>
    public void Export(ExportProjectContext context, string path);
} // fin de interfaz IOfferSummaryExcelExporter


/// <summary>
/// Reporte PDF para reportes de oferta con formato SC.
/// </summary>
public interface IOfferLetterPdfExporter
{
    /// <summary>
    /// Uses the same context type as the other project exporters.
    /// </summary>
    public void Export(ExportProjectContext context, string path);
} // fin de interfaz IOfferLetterPdfExporter


/// <summary>
/// Reporte Excel de diferencias entre revisiones del presupuesto.
/// </summary>
public interface IBudgetRevisionDiffExcelExporter
{
    /// <summary>
    /// Exports from a prepared comparison summary rather than from project data.
    /// </summary>
    public void Export(BudgetVersionComparisonSummary summary, string outputPath);
} // fin de interfaz IBudgetRevisionDiffExcelExporter


/// <summary>
/// Reporte PDF de diferencias entre revisiones del presupuesto.
/// </summary>
public interface IBudgetRevisionDiffPdfExporter
{
    /// <summary>
    /// Takes the same summary type as the Excel diff exporter.
    /// </summary>
    public void Export(BudgetVersionComparisonSummary summary, string outputPath);
} // fin de interfaz IBudgetRevisionDiffPdfExporter


/// <summary>
/// Servicio de plantillas de conjuntos electricos para uso como unidad miniatura.
/// </summary>
public interface IConjuntoTemplateStore
{
    /// <summary>
    /// Retorna todos los conjuntos guardados.
    /// </summary>
    public IReadOnlyList<ConjuntoElectricoRow> GetAll();

    /// <summary>
    /// Guarda o actualiza un conjunto por codigo.
    /// </summary>
    public void Save(ConjuntoElectricoRow conjunto);

    /// <summary>
    /// Guarda o actualiza varios conjuntos por codigo en una sola operacion.
    /// </summary>
    public void SaveAll(IReadOnlyList<ConjuntoElectricoRow> conjuntos);
} // fin de interfaz IConjuntoTemplateStore


/// <summary>
/// Nivel de aplicación de conjunto al presupuesto seleccionado.
/// </summary>
public enum ConjuntoApplyMode
{
    /// <summary>Solo copia cantidades de cubicación al presupuesto.</summary>
    CubicacionOnly,
    /// <summary>Copia cantidades y también crea/enlaza APU.</summary>
    CubicacionYApu
} // fin de enum ConjuntoApplyMode

/// <summary>
/// Servicio que encapsula reglas del workspace de itemizado.
/// </summary>
public interface IItemizadoWorkspaceService
{
    /// <summary>
    /// Construye el estado completo de la página de itemizado.
    /// </summary>
    public ItemizadoPageState BuildPageState(
        ItemizadoPresenter presenter,
        BudgetProjectSession session,
        IReadOnlyDictionary<string, decimal> cachedTotalsByItem = null,
        ItemizadoPerspectiveMode perspective = ItemizadoPerspectiveMode.Venta
    );

    /// <summary>
    /// Indica si una fila cumple el filtro seleccionado.
    /// </summary>
    public bool MatchesFilter(ItemizadoRowPresentation row, ItemizadoFilterMode filter);

    /// <summary>
    /// Indica si una fila coincide con la busqueda textual.
    /// </summary>
    public bool MatchesSearch(ItemizadoRowPresentation row, string searchText);

    /// <summary>
    /// Determina si una fila debe mostrarse en la grilla del workspace.
    /// </summary>
    public bool ShouldDisplayInGrid(
        ItemizadoRowPresentation row,
        IReadOnlyList<ItemizadoRowPresentation> allRows,
        ItemizadoFilterMode filter,
        string searchText
    );

    /// <summary>
    /// Calcula cuantas filas se perderian al eliminar un titulo.
    /// </summary>
    public int CountDeleteAffectedRows(ItemizadoPresenter presenter, int sourceIndex);

    /// <summary>
    /// Construye la descripcion legible para consultas de eliminacion.
    /// </summary>
    public string BuildDeleteDescription(BudgetProjectSession session, int sourceIndex);
} // fin de interfaz IItemizadoWorkspaceService


/// <summary>
/// Servicio que encapsula operaciones del itemizado.
/// </summary>
public interface IItemizadoService
{
    /// <summary>
    /// Filtra el itemizado para la vista de cubicación según búsqueda y selección.
    /// </summary>
    public IReadOnlyList<ItemizadoTreeRow> FilterForCubicacion(IEnumerable<ItemizadoRow> itemizado, string filter, string itemFilter);

    /// <summary>
    /// Cuenta las partidas reales del itemizado, excluyendo títulos.
    /// </summary>
    public int CountPartidas(IEnumerable<ItemizadoRow> itemizado);

    /// <summary>
    /// Cuenta los títulos del itemizado.
    /// </summary>
    public int CountTitulos(IEnumerable<ItemizadoRow> itemizado);

    /// <summary>
    /// Obtiene el ID del primer item editable (no título) del itemizado.
    /// </summary>
    public string FirstEditableItemId(IEnumerable<ItemizadoRow> itemizado);

    /// <summary>
    /// Agrega un item hermano debajo de un item seleccionado.
    /// </summary>
    public ItemizadoMutationResult AddBelow(List<ItemizadoRow> itemizado, int selectedIndex, string desc, string unidad);

    /// <summary>
    /// Agrega un nuevo título en el itemizado, insertándolo inmediatamente debajo del elemento
    /// seleccionado para que nazca en el mismo nivel y capítulo. Si no hay selección (o se pasa
    /// un índice fuera de rango), el título se anexa al final conservando el comportamiento
    /// histórico del botón "+ Título".
    /// </summary>
    /// <param name="itemizado">Colección donde se insertará el título.</param>
    /// <param name="selectedIndex">Índice del elemento al que se debe anclar el nuevo título;
    /// <c>-1</c> o un valor fuera del rango vigente conserva el comportamiento de "anexar al
    /// final" (anclaje raíz).</param>
    public ItemizadoMutationResult AddTitle(List<ItemizadoRow> itemizado, int selectedIndex = -1);

    /// <summary>
    /// Mueve un item hacia arriba o abajo en el itemizado.
    /// </summary>
    public ItemizadoMutationResult Move(List<ItemizadoRow> itemizado, int selectedIndex, int direction);

    /// <summary>
    /// Duplica un item del itemizado.
    /// </summary>
    public ItemizadoMutationResult DuplicateAt(List<ItemizadoRow> itemizado, int selectedIndex);

    /// <summary>
    /// Elimina un item del itemizado junto con sus filas asociadas.
    /// </summary>
    public ItemizadoMutationResult DeleteAt(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        int selectedIndex
    );

    /// <summary>
    /// Limpia todos los datos del itemizado, cubicación y encabezados.
    /// </summary>
    public void Clear(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem
    );

    /// <summary>
    /// Reemplaza todos los items del itemizado por una nueva colección.
    /// </summary>
    public void ReplaceAll(
        List<ItemizadoRow> itemizado,
        List<CubicacionRow> cubicacion,
        Dictionary<string, string[]> qtyHeadersByItem,
        IEnumerable<ItemizadoRow> newRows
    );

    /// <summary>
    /// Sincroniza celdas editadas en la grilla de regreso al itemizado en memoria.
    /// </summary>
    public void SyncEditableRows(List<ItemizadoRow> itemizado, IReadOnlyList<ItemizadoEditableCell> cells);

    /// <summary>
    /// Aplica codigo y descripcion capturados en la ventana asistida a una partida concreta.
    /// </summary>
    public void ApplyAssistedPartidaDetails(List<ItemizadoRow> itemizado, int rowIndex, string code, string description, string unit);

    /// <summary>
    /// Calcula el id del padre de un item.
    /// </summary>
    public string ParentOf(string id, IReadOnlyList<ItemizadoRow> rows = null);

    /// <summary>
    /// Calcula el siguiente id disponible para un hijo dentro de un
    /// padre dado.
    /// </summary>
    public string NextChildId(IEnumerable<ItemizadoRow> itemizado, string parent);
} // fin de interfaz IItemizadoService


/// <summary>
/// Lector de archivos XLSX para itemizado.
/// </summary>
public interface IItemizadoSpreadsheetReader
{
    /// <summary>
    /// Lee la primera hoja de un archivo XLSX.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> ReadFirstWorksheet(string filePath);

    /// <summary>
    /// Inspecciona las hojas disponibles en un archivo XLSX.
    /// </summary>
    public IReadOnlyList<ExcelSheetSummary> InspectWorksheets(string filePath);

    /// <summary>
    /// Lee una hoja específica de un archivo XLSX.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> ReadWorksheet(string filePath, string sheetName);
} // fin de interfaz IItemizadoSpreadsheetReader


/// <summary>
/// Servicio de licencias para activar y verificar raldedor-lic-v1 con NIP de uso.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Estado actual de la licencia.
    /// </summary>
    public LicenseStatus Status { get; }

    /// <summary>
    /// Verdadero si la licencia es inválida (expirada, corrupta o sin permisos).
    /// En estos casos la aplicación debe mantenerse funcional para mostrar
    /// avisos de vencimiento, pero la ruta FileAccess degradará a solo lectura.
    /// </summary>
    public bool IsReadOnly { get; }

    /// <summary>
    /// Licencia actual cargada (null si Status == None).
    /// </summary>
    public LicenseInfo CurrentLicense { get; }

    /// <summary>
    /// Nombre de la empresa licenciada (null si no hay licencia).
    /// </summary>
    public string LicenseeCompanyName { get; }

    /// <summary>
    /// Activa una licencia desde un archivo .qclic (descifra, valida, almacena).
    /// </summary>
    /// <param name="qclicFilePath">Ruta al archivo .qclic.</param>
    /// <returns>Resultado de la importación.</returns>
    public Result<LicenseInfo, LicenseError> Activate(string qclicFilePath);
} // fin de interfaz ILicenseService


/// <summary>
/// Servicio del pipeline de licitaciones.
/// </summary>
public interface ILicitacionPipelineService
{
    /// <summary>
    /// Retorna todas las licitaciones registradas.
    /// </summary>
    public IReadOnlyList<LicitacionItem> GetAll();

    /// <summary>
    /// Guarda o actualiza una licitacion.
    /// </summary>
    public void Save(LicitacionItem item);

    /// <summary>
    /// Elimina una licitacion por ID.
    /// </summary>
    public void Delete(string id);

    /// <summary>
    /// Obtiene el siguiente correlativo disponible para el año indicado.
    /// </summary>
    public string GetNextCorrelativo(int? year = null);

    /// <summary>
    /// Enlaza un archivo de proyecto a una licitacion por su correlativo.
    /// </summary>
    public void LinkQce(string correlativo, string qcePath);
} // fin de interfaz ILicitacionPipelineService


/// <summary>
/// Servicio de reemplazo masivo de materiales en cubicacion y APU.
/// </summary>
public interface IMaterialBatchReplaceService
{
    /// <summary>
    /// Returns the materials that the session actually uses, as a read-only list.
    /// </summary>
    public IReadOnlyList<MaterialRow> GetUsedMaterials(BudgetProjectSession session);

    /// <summary>
    /// Preview takes the same source text and target material as ExecuteReplacement, so the two
    /// stay consistent only when given identical arguments.
    /// </summary>
    public IReadOnlyList<MaterialOccurrencePreview> PreviewReplacements(
        BudgetProjectSession session,
        string sourceCodeOrDescription,
        MaterialRow targetMaterial
    );

    /// <summary>
    /// Source matching is by a single string that may be a code or a description. Both targets
    /// default to true.
    /// </summary>
    public MaterialBatchReplaceResult ExecuteReplacement(
        BudgetProjectSession session,
        Action<BudgetProjectSession, string> onPushUndo,
        string sourceCodeOrDescription,
        MaterialRow targetMaterial,
        bool replaceInCubicacion = true,
        bool replaceInApu = true
    );
} // fin de interfaz IMaterialBatchReplaceService


/// <summary>
/// Servicio de control de materiales cubicados frente a solicitudes.
/// </summary>
public interface IMaterialControlService
{
    /// <summary>
    /// toleranciaPct defaults to 5m when not given.
    /// </summary>
    public IReadOnlyList<MaterialControlRow> Build(
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<MaterialRow> materiales,
        IEnumerable<SolicitudItemRow> solicitudes,
        decimal toleranciaPct = 5m
    );

    /// <summary>
    /// Summarises rows already built by Build; it does not recompute from the cubicacion.
    /// </summary>
    public MaterialControlSummary GetSummary(IReadOnlyList<MaterialControlRow> rows);
} // fin de interfaz IMaterialControlService


/// <summary>
/// Servicio de busqueda en el catalogo de materiales.
/// </summary>
public interface IMaterialSearchService
{
    /// <summary>
    /// Search terms and indexed text should go through the same normalization for matches to line
    /// up.
    /// </summary>
    public string Normalize(string value);

    /// <summary>
    /// Each index entry pairs a material with three strings. FindMatches expects this same tuple
    /// shape, so both must change together.
    /// </summary>
    public List<(MaterialRow Source, string Codigo, string Nombre, string Full)> BuildIndex(IEnumerable<MaterialRow> materiales);

    /// <summary>
    /// Returns at most limit matches, 50 by default.
    /// </summary>
    public List<MaterialRow> FindMatches(
        string search,
        IReadOnlyList<MaterialRow> materiales,
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index,
        int limit = 50
    );

    /// <summary>
    /// Same as the overload above but narrows the results with a catalog filter before applying
    /// limit.
    /// </summary>
    public List<MaterialRow> FindMatches(
        string search,
        IReadOnlyList<MaterialRow> materiales,
        IReadOnlyList<(MaterialRow Source, string Codigo, string Nombre, string Full)> index,
        MaterialCatalogFilter filter,
        int limit = 50
    );

    /// <summary>
    /// Tests a single material against the filter.
    /// </summary>
    public bool MatchesFilter(MaterialRow material, MaterialCatalogFilter filter);

    /// <summary>
    /// Returns the material's hierarchy as a single string.
    /// </summary>
    public string GetHierarchy(MaterialRow material);

    /// <summary>
    /// Produces at most max quick filters, 8 by default.
    /// </summary>
    public IReadOnlyList<MaterialCatalogQuickFilter> BuildQuickFilters(IEnumerable<MaterialRow> matches, int max = 8);
} // fin de interfaz IMaterialSearchService


/// <summary>
/// Nivel de severidad de un issue de validación de presupuesto.
/// </summary>
public enum BudgetValidationSeverity
{
    /// <summary>Informativo: no bloquea uso.</summary>
    Info,
    /// <summary>Advertencia: posible problema de usabilidad o cálculo.</summary>
    Warning,
    /// <summary>Error: bloquea operaciones de cálculo o exportación.</summary>
    Error
}
