/*
 * Runs the contract lifecycle: creating drafts, editing them, moving status through review,
 * approval, suspension, closure and termination, and managing each contract's parties, milestones,
 * scope links and documents. Each change to an existing contract first checks a permission flag,
 * then loads the contract through LoadWritable, which rejects a stale row version and refreshes
 * the child lists from their repositories. Status guards and SoDPolicyConfig flags then decide
 * whether the change may proceed, and SaveContractStateAsync stamps a new row version and writes
 * an audit event. Creation and approval write a JSON snapshot with its hash to the version
 * repository, and VerifyIntegrityAsync later recomputes that hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo
{
    public sealed class ContractService : IContractService
    {
        private readonly IContractRepository _contractRepo;
        private readonly IContractVersionRepository _versionRepo;
        private readonly IContractPartyRepository _partyRepo;
        private readonly IContractMilestoneRepository _milestoneRepo;
        private readonly IContractScopeLinkRepository _scopeRepo;
        private readonly IContractDocumentRepository _documentRepo;
        private readonly IContractAuditRepository _auditRepo;
        private readonly IPermissionService _permissions;
        /// <summary>
        /// Separation-of-duties switches read by the edit guards and by ApproveAsync; the
        /// constructor substitutes a default-constructed config when none is passed, so this field
        /// is never null.
        /// </summary>
        private readonly SoDPolicyConfig _sod;

        public ContractService(
            IContractRepository contractRepo,
            IContractVersionRepository versionRepo,
            IContractPartyRepository partyRepo,
            IContractMilestoneRepository milestoneRepo,
            IContractScopeLinkRepository scopeRepo,
            IContractDocumentRepository documentRepo,
            IContractAuditRepository auditRepo,
            IPermissionService permissions,
            SoDPolicyConfig? sod = null)
        {
            _contractRepo = contractRepo;
            _versionRepo = versionRepo;
            _partyRepo = partyRepo;
            _milestoneRepo = milestoneRepo;
            _scopeRepo = scopeRepo;
            _documentRepo = documentRepo;
            _auditRepo = auditRepo;
            _permissions = permissions;
            _sod = sod ?? new SoDPolicyConfig();
        }

        /// <summary>
        /// Every public operation that checks a permission calls this before touching any
        /// repository, so a caller without the flag causes no reads or writes; the action text only
        /// ends up in the exception message.
        /// </summary>
        private void Ensure(bool canDo, string action)
        {
            if (!canDo) throw new UnauthorizedAccessException($"No tiene permisos para la acción contractual: {action}.");
        }

        /// <summary>
        /// Shared loader for all mutating operations except creation: it returns the contract with
        /// its parties, milestones, scope links and documents replaced by what the child
        /// repositories currently hold.
        /// </summary>
        private async Task<Contract> LoadWritable(ContractId id, string expectedRowVersion, CancellationToken ct)
        {
            var contract = await _contractRepo.GetByIdAsync(id, ct) ?? throw new KeyNotFoundException("Contrato no encontrado.");
            // Optimistic concurrency: the caller must send back the RowVersion it last read,
            // compared byte for byte, so a token differing only in letter case is rejected.
            // Because SaveContractStateAsync issues a new token on every save, a client must use
            // the RowVersion of the returned contract for its next call.
            if (!string.Equals(contract.RowVersion, expectedRowVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("Concurrencia: El contrato ha sido modificado por otro usuario.");
            
            // Each list is cleared before AddRange, so whatever GetByIdAsync may have put in these
            // collections is discarded and the child repositories are the sole source for the four
            // lists.
            var parties = await _partyRepo.GetByContractAsync(id, ct);
            contract.Parties.Clear();
            contract.Parties.AddRange(parties);

            var milestones = await _milestoneRepo.GetByContractAsync(id, ct);
            contract.Milestones.Clear();
            contract.Milestones.AddRange(milestones);

            var scopeLinks = await _scopeRepo.GetByContractAsync(id, ct);
            contract.ScopeLinks.Clear();
            contract.ScopeLinks.AddRange(scopeLinks);

            var docs = await _documentRepo.GetByContractAsync(id, ct);
            contract.Documents.Clear();
            contract.Documents.AddRange(docs);

            return contract;
        }

        /// <summary>
        /// Common tail of every mutation after creation: it refreshes the concurrency token and
        /// modification stamps, persists the contract, then appends one audit event.
        /// </summary>
        private async Task SaveContractStateAsync(Contract contract, string action, string actor, string details, CancellationToken ct)
        {
            // The "N" format gives 32 hex digits with no hyphens; any token the caller held before
            // this save no longer matches in LoadWritable.
            contract.RowVersion = Guid.NewGuid().ToString("N");
            contract.ModifiedUtc = DateTime.UtcNow;
            contract.ModifiedBy = actor;

            // The contract is written before the audit event, so if RecordAsync throws, the
            // contract change has already been saved.
            await _contractRepo.SaveAsync(contract, ct);

            // The action code stored here is what ApproveAsync searches for when it looks for the
            // last content edit, so the CREAR, EDITAR, AGREGAR_ and ELIMINAR_ codes used by the
            // callers must keep those forms.
            await _auditRepo.RecordAsync(new ContractAuditEvent
            {
                ContractId = contract.Id, Action = action, Actor = actor, TimestampUtc = DateTime.UtcNow,
                DetailsJson = JsonSerializer.Serialize(new { Action = action, Details = details, Timestamp = DateTime.UtcNow })
            }, ct);
        }

        /// <summary>
        /// Builds a fresh Draft at version 1 from selected draft fields, so caller-supplied status,
        /// version or audit stamps are ignored. It validates, saves, writes the first version
        /// snapshot and records a CREAR audit event, in that order.
        /// </summary>
        public async Task<Contract> CreateAsync(Contract draft, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractCreate, "Create");

            // A draft with no Id gets a newly generated one; a supplied Id is kept as given.
            var id = draft.Id ?? ContractId.New();
            // The sequence is requested per ProjectPath and is fetched even when the caller
            // supplies its own visible number.
            var number = await _contractRepo.GetNextNumberAsync(draft.ProjectPath, ct);
            // A blank or whitespace-only VisibleNumber is replaced with a zero-padded code; for
            // example, sequence 42 yields "CON-00042", while 123456 yields "CON-123456" because D5
            // only sets a minimum width.
            var visibleNumber = string.IsNullOrWhiteSpace(draft.VisibleNumber) ? $"CON-{number:D5}" : draft.VisibleNumber;

            var contract = new Contract
            {
                Id = id,
                VisibleNumber = visibleNumber,
                ProjectPath = draft.ProjectPath,
                Type = draft.Type,
                Title = draft.Title,
                Description = draft.Description,
                ClientName = draft.ClientName,
                ContractorName = draft.ContractorName,
                SubcontractorOrSupplierName = draft.SubcontractorOrSupplierName,
                ContractManager = draft.ContractManager,
                CurrencyCode = draft.CurrencyCode,
                OriginalAmount = draft.OriginalAmount,
                TaxAmount = draft.TaxAmount,
                SignDate = draft.SignDate,
                StartDate = draft.StartDate,
                EndDate = draft.EndDate,
                ContractualDurationDays = draft.ContractualDurationDays,
                ScopeDescription = draft.ScopeDescription,
                PaymentConditions = draft.PaymentConditions,
                AdvancePercentage = draft.AdvancePercentage,
                RetentionPercentage = draft.RetentionPercentage,
                GuaranteesRequired = draft.GuaranteesRequired,
                Status = ContractStatus.Draft,
                Version = 1,
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = actor,
                ModifiedUtc = DateTime.UtcNow,
                ModifiedBy = actor,
                Observations = draft.Observations
            };

            // Validation runs before any save, so a failing draft leaves no contract, version or
            // audit record; all messages are joined into a single exception.
            var errors = ContractValidation.Validate(contract);
            if (errors.Any()) throw new InvalidOperationException("Errores de validación: " + string.Join(", ", errors));

            await _contractRepo.SaveAsync(contract, ct);

            // The snapshot is the serialized contract as saved, and the hash is computed over that
            // exact string, which is what VerifyIntegrityAsync recomputes later.
            var snapshot = JsonSerializer.Serialize(contract);
            var version = new ContractVersion
            {
                Id = ContractVersionId.New(), ContractId = id, VersionNumber = 1,
                CreatedUtc = DateTime.UtcNow, CreatedBy = actor,
                SnapshotJson = snapshot, Hash = ContractVersion.ComputeHash(snapshot),
                IsApproved = false, Comments = "Versión inicial en borrador"
            };
            await _versionRepo.SaveAsync(version, ct);

            await _auditRepo.RecordAsync(new ContractAuditEvent
            {
                ContractId = id, Action = "CREAR", Actor = actor, TimestampUtc = DateTime.UtcNow,
                DetailsJson = JsonSerializer.Serialize(new { Action = "", VersionNumber = 1 })
            }, ct);

            return contract;
        }

        /// <summary>
        /// Only the descriptive and commercial fields are copied from the incoming object; Id,
        /// VisibleNumber, ProjectPath, Type, Status, Version and the creation stamps keep their
        /// stored values, and the contract is located by contract.Id.
        /// </summary>
        public async Task<Contract> UpdateDraftAsync(Contract contract, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditDraft");
            var existing = await LoadWritable(contract.Id, expectedRowVersion, ct);

            // With the flag set, only Approved, Effective and Closed block editing; Draft,
            // PendingReview, Suspended, InProcessClosure, Terminated and Rescinded contracts still
            // pass. With the flag cleared, any status may be edited.
            if (_sod.ApprovedOrObsoleteCannotEdit && (existing.Status == ContractStatus.Approved || existing.Status == ContractStatus.Effective || existing.Status == ContractStatus.Closed))
                throw new InvalidOperationException("No se puede editar un contrato aprobado, vigente o cerrado.");

            existing.Title = contract.Title;
            existing.Description = contract.Description;
            existing.ClientName = contract.ClientName;
            existing.ContractorName = contract.ContractorName;
            existing.SubcontractorOrSupplierName = contract.SubcontractorOrSupplierName;
            existing.ContractManager = contract.ContractManager;
            existing.CurrencyCode = contract.CurrencyCode;
            existing.OriginalAmount = contract.OriginalAmount;
            existing.TaxAmount = contract.TaxAmount;
            existing.SignDate = contract.SignDate;
            existing.StartDate = contract.StartDate;
            existing.EndDate = contract.EndDate;
            existing.ContractualDurationDays = contract.ContractualDurationDays;
            existing.ScopeDescription = contract.ScopeDescription;
            existing.PaymentConditions = contract.PaymentConditions;
            existing.AdvancePercentage = contract.AdvancePercentage;
            existing.RetentionPercentage = contract.RetentionPercentage;
            existing.GuaranteesRequired = contract.GuaranteesRequired;
            existing.Observations = contract.Observations;

            // Validation runs on the merged entity after copying, so a rejected edit throws before
            // SaveContractStateAsync and nothing is persisted.
            var errors = ContractValidation.Validate(existing);
            if (errors.Any()) throw new InvalidOperationException("Errores de validación: " + string.Join(", ", errors));

            // The EDITAR code makes this actor the last content editor for the
            // separation-of-duties check in ApproveAsync.
            await SaveContractStateAsync(existing, "EDITAR", actor, "Edición de borrador", ct);
            return existing;
        }

        /// <summary>
        /// Draft to PendingReview is the only transition allowed here; any other starting status
        /// throws.
        /// </summary>
        public async Task<Contract> SubmitForReviewAsync(ContractId id, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractSubmit, "Submit");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (contract.Status != ContractStatus.Draft) throw new InvalidOperationException("Solo los contratos en estado Borrador se pueden enviar a revisión.");

            contract.Status = ContractStatus.PendingReview;
            await SaveContractStateAsync(contract, "ENVIAR_REVISION", actor, "Enviado a revisión", ct);
            return contract;
        }

        /// <summary>
        /// Moves the contract to Effective, not Approved, then marks the highest-numbered version
        /// as approved. The checks run in order: prior review, creator, last modifier, then last
        /// content editor from the audit trail.
        /// </summary>
        public async Task<Contract> ApproveAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractApprove, "Approve");
            var contract = await LoadWritable(id, expectedRowVersion, ct);

            // If ApprovalRequiresPriorReview is off, no status check remains, so a contract in any
            // status can be approved straight into Effective.
            if (_sod.ApprovalRequiresPriorReview && contract.Status != ContractStatus.PendingReview) throw new InvalidOperationException("La aprobación requiere que el contrato esté en revisión.");
            // Names are compared ignoring case, so "Ana" and "ANA" count as the same person for
            // this check.
            if (_sod.CreatorCannotApprove && string.Equals(contract.CreatedBy, actor, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SoD: El creador del contrato no puede aprobarlo.");
            // ModifiedBy covers whoever saved the contract last, including whoever submitted it
            // for review.
            if (_sod.LastEditorCannotApprove && string.Equals(contract.ModifiedBy, actor, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SoD: El último editor no puede aprobar el contrato.");
            // Submitting or rejecting also stamps ModifiedBy, so the author of the last content change is taken from the audit trail (newest first).
            var lastEdit = (await _auditRepo.GetByContractAsync(id, ct: ct)).FirstOrDefault(e => e.Action is "CREAR" or "EDITAR" || e.Action.StartsWith("AGREGAR_", StringComparison.Ordinal) || e.Action.StartsWith("ELIMINAR_", StringComparison.Ordinal));
            if (_sod.LastEditorCannotApprove && string.Equals(lastEdit?.Actor, actor, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SoD: El último editor no puede aprobar el contrato.");

            contract.Status = ContractStatus.Effective;
            await SaveContractStateAsync(contract, "APROBAR", actor, $"Aprobación: {comment}", ct);

            // The version is updated after the contract save, so a failure here leaves an
            // Effective contract whose latest version is still unapproved.
            var versions = await _versionRepo.GetByContractAsync(id, ct);
            var latestVersion = versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault();
            if (latestVersion != null)
            {
                latestVersion.IsApproved = true;
                latestVersion.Comments = $"Aprobado por {actor}: {comment}";
                // The snapshot and hash are overwritten together with the approved state, so the
                // stored pair stays consistent and VerifyIntegrityAsync still passes. For example,
                // with versions 1 and 2 stored, only version 2 is rewritten.
                latestVersion.SnapshotJson = JsonSerializer.Serialize(contract);
                latestVersion.Hash = ContractVersion.ComputeHash(latestVersion.SnapshotJson);
                await _versionRepo.SaveAsync(latestVersion, ct);
            }

            return contract;
        }

        /// <summary>
        /// Sends a PendingReview contract back to Draft, where it can be edited and resubmitted;
        /// the RECHAZAR code does not count as a content edit in ApproveAsync.
        /// </summary>
        public async Task<Contract> RejectAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractReject, "Reject");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (contract.Status != ContractStatus.PendingReview) throw new InvalidOperationException("Solo se pueden rechazar contratos pendientes de revisión.");

            contract.Status = ContractStatus.Draft;
            await SaveContractStateAsync(contract, "RECHAZAR", actor, $"Rechazado: {comment}", ct);
            return contract;
        }

        /// <summary>
        /// Only Effective contracts can be suspended; ReactivateAsync is the only way back.
        /// </summary>
        public async Task<Contract> SuspendAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractSuspend, "Suspend");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (contract.Status != ContractStatus.Effective) throw new InvalidOperationException("Solo contratos vigentes pueden ser suspendidos.");

            contract.Status = ContractStatus.Suspended;
            await SaveContractStateAsync(contract, "SUSPENDER", actor, $"Suspendido: {comment}", ct);
            return contract;
        }

        public async Task<Contract> ReactivateAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            // Reactivation is gated by the same permission flag as suspension.
            Ensure(_permissions.CanContractSuspend, "Reactivate");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (contract.Status != ContractStatus.Suspended) throw new InvalidOperationException("Solo contratos suspendidos pueden reactivarse.");

            contract.Status = ContractStatus.Effective;
            await SaveContractStateAsync(contract, "ACTIVAR", actor, $"Reactivación: {comment}", ct);
            return contract;
        }

        /// <summary>
        /// Effective to InProcessClosure; CloseAsync accepts this state or Effective directly, so
        /// this step is optional.
        /// </summary>
        public async Task<Contract> InitiateCloseAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractClose, "InitiateClose");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (contract.Status != ContractStatus.Effective) throw new InvalidOperationException("Solo contratos vigentes pueden iniciar el proceso de cierre.");

            contract.Status = ContractStatus.InProcessClosure;
            await SaveContractStateAsync(contract, "INICIAR_CIERRE", actor, $"Inicio de cierre: {comment}", ct);
            return contract;
        }

        public async Task<Contract> CloseAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractClose, "Close");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            // Accepts exactly two starting states: InProcessClosure, or Effective when the
            // intermediate closure step is skipped.
            if (contract.Status != ContractStatus.InProcessClosure && contract.Status != ContractStatus.Effective) throw new InvalidOperationException("Solo contratos vigentes o en cierre se pueden cerrar.");

            contract.Status = ContractStatus.Closed;
            await SaveContractStateAsync(contract, "CERRAR", actor, $"Cerrado: {comment}", ct);
            return contract;
        }

        /// <summary>
        /// Unlike the other transitions, this one checks no current status before setting
        /// Terminated.
        /// </summary>
        public async Task<Contract> TerminateAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractTerminate, "Terminate");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            contract.Status = ContractStatus.Terminated;
            await SaveContractStateAsync(contract, "TERMINAR", actor, $"Terminado: {comment}", ct);
            return contract;
        }

        /// <summary>
        /// Shares the terminate permission and, like TerminateAsync, checks no current status
        /// before setting Rescinded.
        /// </summary>
        public async Task<Contract> RescindAsync(ContractId id, string expectedRowVersion, string actor, string comment, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractTerminate, "Rescind");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            contract.Status = ContractStatus.Rescinded;
            await SaveContractStateAsync(contract, "RESCINDIR", actor, $"Rescindido: {comment}", ct);
            return contract;
        }

        /// <summary>
        /// Adds a party row, then saves the contract so the change gets a new row version and an
        /// AGREGAR_PARTE audit event, which ApproveAsync treats as a content edit.
        /// </summary>
        public async Task<Contract> AddPartyAsync(ContractId id, ContractParty party, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditParty");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            // A new instance is built from the listed fields only, with ContractId forced to this
            // contract, so an Id or ContractId on the supplied object is not carried over.
            var newParty = new ContractParty
            {
                ContractId = id, Role = party.Role, Name = party.Name, TaxId = party.TaxId,
                LegalRepresentative = party.LegalRepresentative, TechnicalContact = party.TechnicalContact,
                Email = party.Email, Phone = party.Phone
            };
            await _partyRepo.SaveAsync(newParty, ct);
            contract.Parties.Add(newParty);
            await SaveContractStateAsync(contract, "AGREGAR_PARTE", actor, $"Parte agregada: {party.Name} ({party.Role})", ct);
            return contract;
        }

        /// <summary>
        /// The party must appear in the freshly loaded list for this contract, so an id belonging
        /// to another contract throws KeyNotFoundException before anything is deleted.
        /// </summary>
        public async Task<Contract> RemovePartyAsync(ContractId id, string partyId, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditParty");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            // The membership test runs before DeleteAsync, so the repository delete is never
            // called for an id that is not attached here.
            if (!contract.Parties.Any(p => p.Id == partyId)) throw new KeyNotFoundException("Parte no encontrada en el contrato.");
            await _partyRepo.DeleteAsync(partyId, ct);
            contract.Parties.RemoveAll(p => p.Id == partyId);
            await SaveContractStateAsync(contract, "ELIMINAR_PARTE", actor, $"Parte eliminada ID {partyId}", ct);
            return contract;
        }

        /// <summary>
        /// Same pattern as AddPartyAsync: edit guard, copy of the listed fields into a new
        /// milestone bound to this contract, child save, then a contract save with an AGREGAR_HITO
        /// audit event.
        /// </summary>
        public async Task<Contract> AddMilestoneAsync(ContractId id, ContractMilestone milestone, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditMilestone");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            var newMilestone = new ContractMilestone
            {
                ContractId = id, Code = milestone.Code, Name = milestone.Name,
                ContractualDate = milestone.ContractualDate, MilestoneType = milestone.MilestoneType,
                RelatedAmount = milestone.RelatedAmount, ActivityId = milestone.ActivityId,
                RequiredEvidence = milestone.RequiredEvidence, Status = milestone.Status,
                ToleranceDays = milestone.ToleranceDays, ResponsibleName = milestone.ResponsibleName
            };
            await _milestoneRepo.SaveAsync(newMilestone, ct);
            contract.Milestones.Add(newMilestone);
            await SaveContractStateAsync(contract, "AGREGAR_HITO", actor, $"Hito agregado: {milestone.Code} - {milestone.Name}", ct);
            return contract;
        }

        /// <summary>
        /// Removes a milestone only if it belongs to this contract; deletion precedes the contract
        /// save, and ELIMINAR_HITO counts as a content edit for approval.
        /// </summary>
        public async Task<Contract> RemoveMilestoneAsync(ContractId id, string milestoneId, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditMilestone");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            if (!contract.Milestones.Any(m => m.Id == milestoneId)) throw new KeyNotFoundException("Hito no encontrado en el contrato.");
            await _milestoneRepo.DeleteAsync(milestoneId, ct);
            contract.Milestones.RemoveAll(m => m.Id == milestoneId);
            await SaveContractStateAsync(contract, "ELIMINAR_HITO", actor, $"Hito eliminado ID {milestoneId}", ct);
            return contract;
        }

        /// <summary>
        /// Stores only ScopeType, ReferenceId, Quantity and UnitPrice in a new link bound to this
        /// contract, under the same edit guard as the other child lists.
        /// </summary>
        public async Task<Contract> AddScopeLinkAsync(ContractId id, ContractScopeLink link, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditScope");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            var newLink = new ContractScopeLink
            {
                ContractId = id, ScopeType = link.ScopeType, ReferenceId = link.ReferenceId,
                Quantity = link.Quantity, UnitPrice = link.UnitPrice
            };
            await _scopeRepo.SaveAsync(newLink, ct);
            contract.ScopeLinks.Add(newLink);
            await SaveContractStateAsync(contract, "AGREGAR_ALCANCE", actor, $"Alcance agregado: {link.ScopeType} Ref {link.ReferenceId}", ct);
            return contract;
        }

        public async Task<Contract> RemoveScopeLinkAsync(ContractId id, string linkId, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractEditDraft, "EditScope");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (_sod.ApprovedOrObsoleteCannotEdit && (contract.Status == ContractStatus.Approved || contract.Status == ContractStatus.Effective || contract.Status == ContractStatus.Closed)) throw new InvalidOperationException("No se puede modificar un contrato aprobado o cerrado.");

            if (!contract.ScopeLinks.Any(l => l.Id == linkId)) throw new KeyNotFoundException("Alcance no encontrado en el contrato.");
            await _scopeRepo.DeleteAsync(linkId, ct);
            contract.ScopeLinks.RemoveAll(l => l.Id == linkId);
            await SaveContractStateAsync(contract, "ELIMINAR_ALCANCE", actor, $"Alcance eliminado ID {linkId}", ct);
            return contract;
        }

        /// <summary>
        /// Documents carry no status guard, so they can be added in any contract status, including
        /// Approved, Effective and Closed. The AGREGAR_DOCUMENTO code still counts as a content
        /// edit in ApproveAsync.
        /// </summary>
        public async Task<Contract> AddDocumentAsync(ContractId id, ContractDocument document, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractDocumentManage, "ManageDocument");
            var contract = await LoadWritable(id, expectedRowVersion, ct);

            var newDoc = new ContractDocument
            {
                ContractId = id, DocumentType = document.DocumentType, Version = document.Version,
                DocumentDate = document.DocumentDate, Author = document.Author, FileReference = document.FileReference,
                FileHash = document.FileHash, Status = document.Status, Comments = document.Comments
            };
            await _documentRepo.SaveAsync(newDoc, ct);
            contract.Documents.Add(newDoc);
            await SaveContractStateAsync(contract, "AGREGAR_DOCUMENTO", actor, $"Documento agregado: {document.DocumentType} ({document.Version})", ct);
            return contract;
        }

        /// <summary>
        /// Like AddDocumentAsync, removal is allowed in any status, but the document must belong to
        /// the loaded contract.
        /// </summary>
        public async Task<Contract> RemoveDocumentAsync(ContractId id, string documentId, string expectedRowVersion, string actor, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractDocumentManage, "ManageDocument");
            var contract = await LoadWritable(id, expectedRowVersion, ct);
            if (!contract.Documents.Any(d => d.Id == documentId)) throw new KeyNotFoundException("Documento no encontrado en el contrato.");
            await _documentRepo.DeleteAsync(documentId, ct);
            contract.Documents.RemoveAll(d => d.Id == documentId);
            await SaveContractStateAsync(contract, "ELIMINAR_DOCUMENTO", actor, $"Documento eliminado ID {documentId}", ct);
            return contract;
        }

        public async Task<List<ContractVersion>> GetVersionsAsync(ContractId contractId, CancellationToken ct = default) => await _versionRepo.GetByContractAsync(contractId, ct);

        /// <summary>
        /// Recomputes the hash over the stored snapshot and throws on mismatch instead of returning
        /// a flag; a returned version means its snapshot and hash agree.
        /// </summary>
        public async Task<ContractVersion> VerifyIntegrityAsync(ContractVersionId versionId, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractIntegrityVerify, "VerifyIntegrity");
            var version = await _versionRepo.GetByIdAsync(versionId, ct) ?? throw new KeyNotFoundException("Versión no encontrada.");
            // Uses the same ComputeHash as CreateAsync and ApproveAsync, so any change to that
            // routine would make previously stored versions fail this check.
            var expectedHash = ContractVersion.ComputeHash(version.SnapshotJson);
            // The comparison ignores case, so a hash differing only in letter case still passes.
            if (!string.Equals(expectedHash, version.Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"¡ALERTA DE INTEGRIDAD! La versión {version.VersionNumber} del contrato ha sido manipulada en la base de datos.");
            return version;
        }

        public Task<string> CompareVersionsAsync(ContractVersionId v1Id, ContractVersionId v2Id, CancellationToken ct = default) => Task.FromResult($"Comparación básica entre Versión ID {v1Id.Value} y Versión ID {v2Id.Value}.");

        /// <summary>
        /// Same child-list hydration as LoadWritable, but with no permission or row-version check,
        /// and a missing contract yields null rather than an exception.
        /// </summary>
        public async Task<Contract?> GetAsync(ContractId id, CancellationToken ct = default)
        {
            var contract = await _contractRepo.GetByIdAsync(id, ct);
            if (contract is null) return null;

            var parties = await _partyRepo.GetByContractAsync(id, ct);
            contract.Parties.Clear();
            contract.Parties.AddRange(parties);

            var milestones = await _milestoneRepo.GetByContractAsync(id, ct);
            contract.Milestones.Clear();
            contract.Milestones.AddRange(milestones);

            var scopeLinks = await _scopeRepo.GetByContractAsync(id, ct);
            contract.ScopeLinks.Clear();
            contract.ScopeLinks.AddRange(scopeLinks);

            var docs = await _documentRepo.GetByContractAsync(id, ct);
            contract.Documents.Clear();
            contract.Documents.AddRange(docs);

            return contract;
        }

        /// <summary>
        /// Pure pass-through: filtering, paging by skip and take, and the meaning of a null text or
        /// status are left to the repository.
        /// </summary>
        public async Task<List<Contract>> SearchAsync(string projectPath, string? text, ContractStatus? status, int skip, int take, CancellationToken ct = default)
            => await _contractRepo.SearchAsync(projectPath, text, status, skip, take, ct);

        /// <summary>
        /// Requires audit-view permission and passes 100 as the second repository argument, which
        /// ApproveAsync leaves at its default.
        /// </summary>
        public async Task<List<ContractAuditEvent>> GetAuditLogAsync(ContractId contractId, CancellationToken ct = default)
        {
            Ensure(_permissions.CanContractAuditView, "AuditView");
            return await _auditRepo.GetByContractAsync(contractId, 100, ct);
        }
    }
}
