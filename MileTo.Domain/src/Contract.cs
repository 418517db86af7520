/*
 * Defines a contract's identity and a mutable contract record, with child lists for parties,
 * milestones, scope links and documents, plus an audit event type. Each child and audit event
 * carries the owning contract's ContractId. Default ids are new GUIDs formatted as 32 hex digits
 * with no hyphens. The only behaviour is the two computed totals.
 */
namespace MileTo;

/// <summary>Stable internal contract identity. It is never shown as the visible correlative.</summary>
public sealed record ContractId(string Value)
{
    /// <summary>
    /// The "N" format gives the bare 32-digit hex form, so ids have no hyphens or braces.
    /// </summary>
    public static ContractId New() => new(Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A null value throws ArgumentNullException through the throw expression, while empty or
    /// whitespace strings are accepted unchanged.
    /// </summary>
    public static ContractId From(string value) => new(value ?? throw new ArgumentNullException(nameof(value)));
    /// <summary>
    /// Returning the raw value means string interpolation yields the bare id rather than the
    /// record's default printed form.
    /// </summary>
    public override string ToString() => Value;
}

/// <summary>Contract root for budget/signed contract/addendum workflows.</summary>
public sealed class Contract
{
    /// <summary>
    /// As a required member, Id must be set in every object initializer.
    /// </summary>
    public required ContractId Id { get; init; }
    public string VisibleNumber { get; set; } = string.Empty;
    public string ProjectPath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ContractType Type { get; set; }
    public string ClientName { get; set; } = string.Empty;
    public string ContractorName { get; set; } = string.Empty;
    public string SubcontractorOrSupplierName { get; set; } = string.Empty;
    public string ContractManager { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "CLP";
    public decimal OriginalAmount { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// Computed on every read and never stored, so changing either part changes the total right
    /// away; 1000 + 190 gives 1190.
    /// </summary>
    public decimal TotalAmount => OriginalAmount + TaxAmount;
    public DateTime SignDate { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int ContractualDurationDays { get; set; }
    public decimal AdvancePercentage { get; set; }
    public decimal RetentionPercentage { get; set; }
    public string ScopeDescription { get; set; } = string.Empty;
    public string PaymentConditions { get; set; } = string.Empty;
    public string GuaranteesRequired { get; set; } = string.Empty;
    public ContractStatus Status { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until it is assigned.
    /// </summary>
    public ContractId ParentContractId { get; set; }
    /// <summary>
    /// Starts at 1 for each new instance, and nothing here increments it.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime CreatedUtc { get; init; }
    public string CreatedBy { get; init; } = string.Empty;
    public DateTime ModifiedUtc { get; set; }
    public string ModifiedBy { get; set; } = string.Empty;
    /// <summary>
    /// Each instance gets a fresh GUID when it is constructed; no code shown here replaces it on
    /// modification.
    /// </summary>
    public string RowVersion { get; set; } = Guid.NewGuid().ToString("N");
    public string Observations { get; set; } = string.Empty;
    public string CompatibilityMetadata { get; set; } = string.Empty;
    /// <summary>
    /// The child lists are get-only, so the list objects cannot be swapped, but their contents can
    /// be changed freely.
    /// </summary>
    public List<ContractParty> Parties { get; } = new();
    public List<ContractMilestone> Milestones { get; } = new();
    public List<ContractScopeLink> ScopeLinks { get; } = new();
    public List<ContractDocument> Documents { get; } = new();
}

public sealed class ContractParty
{
    /// <summary>
    /// Nothing here checks that this matches the Id of the Contract whose list holds the party.
    /// </summary>
    public required ContractId ContractId { get; init; }
    /// <summary>
    /// Filled with a new GUID unless the object initializer supplies one, since the property is
    /// init-only.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public ContractPartyRole Role { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string LegalRepresentative { get; set; } = string.Empty;
    public string TechnicalContact { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}

public sealed class ContractMilestone
{
    public required ContractId ContractId { get; init; }
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MilestoneType { get; set; } = string.Empty;
    public string ActivityId { get; set; } = string.Empty;
    public DateTime ContractualDate { get; set; }
    public decimal RelatedAmount { get; set; }
    public string RequiredEvidence { get; set; } = string.Empty;
    public int ToleranceDays { get; set; }
    /// <summary>
    /// Status is free text rather than an enum; new milestones start as "Pendiente".
    /// </summary>
    public string Status { get; set; } = "Pendiente";
    public string ResponsibleName { get; set; } = string.Empty;
}

public sealed class ContractScopeLink
{
    public required ContractId ContractId { get; init; }
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string ScopeType { get; set; } = string.Empty;
    public string ReferenceId { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Recomputed on each read; a quantity of 3 at a unit price of 2.5 gives 7.5.
    /// </summary>
    public decimal TotalAmount => Quantity * UnitPrice;
}

public sealed class ContractDocument
{
    public required ContractId ContractId { get; init; }
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string DocumentType { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string Version { get; set; } = "1.0";
    public string Author { get; set; } = string.Empty;
    public string FileReference { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    /// <summary>
    /// New documents start as "Vigente", and any other text is accepted.
    /// </summary>
    public string Status { get; set; } = "Vigente";
    public string Comments { get; set; } = string.Empty;
}

public sealed class ContractAuditEvent
{
    public required ContractId ContractId { get; init; }
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Action { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at construction and cannot be changed after initialization.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to an empty JSON object; its content is not parsed or validated here.
    /// </summary>
    public string DetailsJson { get; set; } = "{}";
}
