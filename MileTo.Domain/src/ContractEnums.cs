namespace MileTo;

public enum ContractType
{
    Budget,
    Signed,
    Addendum
}

/// <summary>Estados del ciclo de vida de un contrato.</summary>
public enum ContractStatus
{
    Draft,
    PendingReview,
    Approved,
    Effective,
    Suspended,
    InProcessClosure,
    Closed,
    Terminated,
    Rescinded
}

public enum ContractPartyRole
{
    Client,
    Contractor,
    Subcontractor,
    Supplier
}
