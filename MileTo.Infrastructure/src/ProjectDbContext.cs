using System;

namespace MileTo.Infrastructure;

/// <summary>
/// Implementación de <see cref="IProjectDbContext"/> que cablea los repositorios SQLite
/// sobre la ruta de proyecto actual y los vuelve a cablear cuando cambia la sesión.
/// </summary>
public sealed class ProjectDbContext : IProjectDbContext, IDisposable
{
    readonly BudgetProjectSession _session;
    readonly IPermissionService _permissions;
    readonly object _gate = new();
    string? _wiredPath;
    IContractService? _contracts;

    /// <summary>
    /// Subscribes to session changes and wires immediately, so Contracts reflects the project
    /// already open at construction.
    /// </summary>
    public ProjectDbContext(BudgetProjectSession session, IPermissionService permissions)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        _session.Changed += OnSessionChanged;
        Rewire();
    }

    public string? CurrentProjectPath => _session.CurrentProjectPath;

    public IContractService? Contracts
    {
        // Reads under the same lock as Rewire so a caller never sees a service that is
        // mid-replacement.
        get { lock (_gate) { return _contracts; } }
    }

    void OnSessionChanged(object? sender, EventArgs e) => Rewire();

    /// <summary>
    /// Reads the current project path and re-creates the contract service only when
    /// the path differs from the one already wired.
    /// </summary>
    void Rewire()
    {
        // The path is read outside the lock; the comparison inside decides whether anything
        // changes.
        var path = _session.CurrentProjectPath;
        lock (_gate)
        {
            // Paths differing only in case count as the same project, so no new service is built
            // for them.
            if (string.Equals(path, _wiredPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The wired path is recorded before disposal, so a null or blank path is also
            // remembered and a repeat change is ignored.
            _wiredPath = path;
            (_contracts as IDisposable)?.Dispose();
            if (string.IsNullOrWhiteSpace(path))
            {
                _contracts = null;
                return;
            }
            // Every repository is bound to the same project path, and the service is rebuilt as a
            // whole on each path change.
            _contracts = new ContractService(
                new SqliteContractRepository(path),
                new SqliteContractVersionRepository(path),
                new SqliteContractPartyRepository(path),
                new SqliteContractMilestoneRepository(path),
                new SqliteContractScopeLinkRepository(path),
                new SqliteContractDocumentRepository(path),
                new SqliteContractAuditRepository(path),
                _permissions);
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops a late session event from rewiring after disposal.
        _session.Changed -= OnSessionChanged;
        lock (_gate)
        {
            (_contracts as IDisposable)?.Dispose();
            _contracts = null;
        }
    }
}
