/*
 * Holds per-session role permissions, PIN and credential rules, and checks on a project's
 * technical records ("antecedentes"). The permission service keeps one mutable role; every flag is
 * recomputed from it on each read, so SetRole takes effect at once. The records service matches
 * plan codes and revisions with trimmed, case-insensitive comparisons. Its lookups feed each
 * other: FindMedicionesSinRegistro calls MatchesRegistro and GetVigenteRevision to build its
 * warning text.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public sealed class UserRolePermissionService : IPermissionService
{
    /// <summary>
    /// Until SetRole is called, every permission is evaluated for the Estimator role.
    /// </summary>
    private UserRole currentRole = UserRole.Estimator;

    public UserRole CurrentRole => currentRole;

    public void SetRole(UserRole role) => currentRole = role;

    public bool CanEditBudget => UserRolePermissions.CanEditBudget(currentRole);
    public bool CanExportDocuments => UserRolePermissions.CanExportDocuments(currentRole);
    public bool CanEditGlobalPriceBank => UserRolePermissions.CanEditGlobalPriceBank(currentRole);
    public bool CanManageAppSettings => UserRolePermissions.CanManageAppSettings(currentRole);

    public string RoleDisplayName => UserRolePermissions.GetDisplayName(currentRole);
    public string RoleReadOnlyMessage => UserRolePermissions.GetRoleReadOnlyMessage(currentRole);

    /// <summary>
    /// Contract permissions are decided here from the role directly. Admin and Comprador can
    /// prepare and manage contracts, but only Admin can approve, reject, suspend, close or
    /// terminate them.
    /// </summary>
    public bool CanContractCreate => currentRole is UserRole.Admin or UserRole.Comprador;
    public bool CanContractEditDraft => currentRole is UserRole.Admin or UserRole.Comprador;
    public bool CanContractSubmit => currentRole is UserRole.Admin or UserRole.Comprador;
    public bool CanContractApprove => currentRole == UserRole.Admin;
    public bool CanContractReject => currentRole == UserRole.Admin;
    public bool CanContractSuspend => currentRole == UserRole.Admin;
    public bool CanContractClose => currentRole == UserRole.Admin;
    public bool CanContractTerminate => currentRole == UserRole.Admin;
    public bool CanContractDocumentManage => currentRole is UserRole.Admin or UserRole.Comprador;
    public bool CanContractIntegrityVerify => currentRole is UserRole.Admin or UserRole.Comprador;
    public bool CanContractAuditView => currentRole is UserRole.Admin or UserRole.Comprador;
}

public sealed class PinSecurityPolicy
{
    public static PinSecurityPolicy Default { get; } = new();

    public const int CredentialMinLength = 4;
    public const int CredentialMaxLength = 128;

    public int MinLength { get; set; } = 4;
    public int MaxLength { get; set; } = 6;
    public bool BlockSequences { get; set; } = true;
    public bool BlockRepeats { get; set; } = true;

    public static bool IsCompliant(string pin, PinSecurityPolicy policy)
    {
        // A null policy falls back to the shared Default, which allows 4 to 6 digits and blocks
        // repeats and sequences.
        policy ??= Default;
        if (string.IsNullOrWhiteSpace(pin))
        {
            return false;
        }

        // Any non-digit character rejects the PIN before its length is checked.
        if (pin.Any(ch => !char.IsDigit(ch)))
        {
            return false;
        }

        if (pin.Length < policy.MinLength || pin.Length > policy.MaxLength)
        {
            return false;
        }

        // A PIN made of one digit repeated, such as "1111", is rejected.
        if (policy.BlockRepeats && pin.All(ch => ch == pin[0]))
        {
            return false;
        }

        if (!policy.BlockSequences)
        {
            return true;
        }

        // Each flag survives only if every step moves by exactly plus or minus one. For example,
        // "1234" and "9876" are rejected, "1243" passes, and "8901" passes because '0' does not
        // follow '9'. A one-digit PIN leaves both flags true and is rejected.
        var asc = true;
        var desc = true;
        for (var i = 1; i < pin.Length; i++)
        {
            asc &= pin[i] == pin[i - 1] + 1;
            desc &= pin[i] == pin[i - 1] - 1;
        }

        return !(asc || desc);
    }

    /// <summary>
    /// Credentials only need a non-blank length between 4 and 128; unlike PINs, any characters are
    /// allowed.
    /// </summary>
    public static bool IsCredentialCompliant(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
        {
            return false;
        }

        return credential.Length >= CredentialMinLength && credential.Length <= CredentialMaxLength;
    }
}

public sealed class AntecedentesTecnicosSummary
{
    public int Total { get; init; }
    public int Planos { get; init; }
    public int PendientesMandante { get; init; }
    public int Exclusiones { get; init; }
    public int Supuestos { get; init; }
    public int Inclusiones { get; init; }
    public bool TieneFechaCorte { get; init; }
}

public sealed class AntecedentesTecnicosService
{
    /// <summary>
    /// Counts rows whose type is "Consulta" that are still pending with the client; a null sequence
    /// counts as zero.
    /// </summary>
    public int CountConsultasAbiertas(IEnumerable<AntecedenteTecnicoRow> rows) =>
        (rows ?? [])
        .Count(x => IsTipo(x, "Consulta") && x.EsPendienteMandante);

    public AntecedentesTecnicosSummary Summarize(ProjectInfoRow? proyecto)
    {
        // A null project yields all-zero counts. TieneFechaCorte is true only when a cut-off date
        // is set and is not the default value.
        var list = proyecto?.AntecedentesTecnicos ?? [];
        return new AntecedentesTecnicosSummary
        {
            Total = list.Count,
            Planos = list.Count(x => IsTipo(x, "Plano")),
            PendientesMandante = list.Count(x => x.EsPendienteMandante),
            Exclusiones = list.Count(x => x.EsExclusion),
            Supuestos = list.Count(x => x.EsSupuesto),
            Inclusiones = list.Count(x => x.IncluidoEnAlcance),
            TieneFechaCorte = proyecto?.FechaCorteAntecedentes is { } corte && corte != default
        };
    }

    public string? GetVigenteRevision(IEnumerable<AntecedenteTecnicoRow> rows, string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        // Among current plans with this code, the newest document wins. If it has a blank
        // revision, the next newest non-blank revision is returned; if there is none, the result
        // is null.
        return (rows ?? [])
            .Where(x => IsTipo(x, "Plano") && SameCode(x.Codigo, codigo) && x.EsVigente)
            .OrderByDescending(x => x.FechaDocumento)
            .Select(x => x.Revision?.Trim())
            .FirstOrDefault(r => !string.IsNullOrWhiteSpace(r));
    }

    /// <summary>
    /// With no code there is nothing to check, so the result is true. With no matching plan, only a
    /// blank revision matches. A blank revision matches if any version of the plan is current.
    /// Otherwise some version must carry that exact revision, whether or not it is current.
    /// </summary>
    public bool MatchesRegistro(IEnumerable<AntecedenteTecnicoRow> rows, string? codigo, string? revision)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return true;
        }

        var matches = (rows ?? [])
            .Where(x => IsTipo(x, "Plano") && SameCode(x.Codigo, codigo))
            .ToList();

        if (matches.Count == 0)
        {
            return string.IsNullOrWhiteSpace(revision);
        }

        var rev = (revision ?? "").Trim();
        if (string.IsNullOrWhiteSpace(rev))
        {
            return matches.Any(x => x.EsVigente);
        }

        return matches.Any(x => SameRevision(x.Revision, rev));
    }

    public IReadOnlyList<(MeasurementLineRow Row, string Advertencia)> FindMedicionesSinRegistro(
        IEnumerable<MeasurementLineRow> mediciones,
        IEnumerable<AntecedenteTecnicoRow> antecedentes)
    {
        var issues = new List<(MeasurementLineRow, string)>();
        foreach (var row in mediciones ?? [])
        {
            var plano = (row.Plano ?? "").Trim();
            if (string.IsNullOrWhiteSpace(plano))
            {
                continue;
            }

            var rev = (row.RevisionPlano ?? "").Trim();
            if (!MatchesRegistro(antecedentes, plano, rev))
            {
                // The wording depends on whether the plan has a current revision. If no current
                // revision is found, the message says the plan is missing from the records, even
                // when non-current versions of it exist.
                var vigente = GetVigenteRevision(antecedentes, plano);
                var detail = string.IsNullOrWhiteSpace(vigente)
                    ? $"Plano «{plano}» no está en antecedentes técnicos."
                    : $"Revisión «{rev}» no coincide con la vigente ({vigente}) del plano «{plano}».";
                issues.Add((row, detail));
            }
        }

        return issues;
    }

    /// <summary>
    /// Call this after marking changed as current. It clears EsVigente on every other plan row with
    /// the same trimmed code, so at most one stays current per code. Because changed is skipped by
    /// reference, it may or may not be in rows.
    /// </summary>
    public void EnsureSingleVigenteRevision(IList<AntecedenteTecnicoRow> rows, AntecedenteTecnicoRow changed)
    {
        if (!changed.EsVigente || !IsTipo(changed, "Plano"))
        {
            return;
        }

        var code = NormalizeCode(changed.Codigo);
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        foreach (var row in rows)
        {
            if (ReferenceEquals(row, changed))
            {
                continue;
            }

            if (!IsTipo(row, "Plano") || !SameCode(row.Codigo, code))
            {
                continue;
            }

            row.EsVigente = false;
        }
    }

    public string BuildExclusionsDraft(IEnumerable<AntecedenteTecnicoRow> rows)
    {
        var lines = (rows ?? [])
            .Where(x => x.EsExclusion)
            .Select(x =>
            {
                // The prefix takes the form "Tipo Codigo Rev. X"; the description is used as
                // detail, or the notes when it is blank.
                var prefix = string.IsNullOrWhiteSpace(x.Codigo)
                    ? x.Tipo
                    : $"{x.Tipo} {x.Codigo}".Trim();
                if (!string.IsNullOrWhiteSpace(x.Revision))
                {
                    prefix += $" Rev. {x.Revision}";
                }

                var detail = string.IsNullOrWhiteSpace(x.Descripcion) ? x.Notas : x.Descripcion;
                return string.IsNullOrWhiteSpace(detail) ? prefix : $"{prefix}: {detail}";
            })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        return lines.Count == 0 ? "" : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Current plans are grouped by trimmed code, ignoring case. The newest document in each group
    /// is kept, fields are trimmed, and results are ordered by code. A blank discipline defaults to
    /// "Electricidad".
    /// </summary>
    public IReadOnlyList<OfferPlanReferenceRow> GetPlanosVigentesParaOferta(IEnumerable<AntecedenteTecnicoRow> rows) =>
        (rows ?? [])
        .Where(x => IsTipo(x, "Plano") && x.EsVigente && !string.IsNullOrWhiteSpace(x.Codigo))
        .GroupBy(x => NormalizeCode(x.Codigo), StringComparer.OrdinalIgnoreCase)
        .Select(g => g
            .OrderByDescending(x => x.FechaDocumento)
            .First())
        .Select(x => new OfferPlanReferenceRow
        {
            Codigo = x.Codigo.Trim(),
            Revision = x.Revision?.Trim() ?? "",
            Descripcion = x.Descripcion?.Trim() ?? "",
            Disciplina = string.IsNullOrWhiteSpace(x.Disciplina) ? "Electricidad" : x.Disciplina.Trim()
        })
        .OrderBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// The type comparison ignores surrounding spaces and letter case, so " plano " counts as
    /// "Plano".
    /// </summary>
    private static bool IsTipo(AntecedenteTecnicoRow row, string tipo) =>
        string.Equals((row.Tipo ?? "").Trim(), tipo, StringComparison.OrdinalIgnoreCase);

    private static bool SameCode(string? a, string? b) =>
        string.Equals(NormalizeCode(a), NormalizeCode(b), StringComparison.OrdinalIgnoreCase);

    private static bool SameRevision(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeCode(string? value) => (value ?? "").Trim();
}
