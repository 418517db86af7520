/*
 * Keeps a change counter per scope, the set of scopes with unsaved changes, and an overall dirty
 * flag, all keyed by strings compared ignoring case. Touch raises a counter and marks the scope
 * dirty, except for "saved" and "reset". MarkSaved clears the dirty state but keeps the counters;
 * ResetVersionsAndDirty clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

internal sealed class ProjectDirtyTracker
{
    private readonly Dictionary<string, int> scopeVersions = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> dirtyScopes = new(StringComparer.OrdinalIgnoreCase);

    public bool IsDirty { get; private set; }

    /// <summary>
    /// Returns a snapshot array, so later changes do not show through it.
    /// </summary>
    public IReadOnlyCollection<string> GetDirtyScopes() => dirtyScopes.ToArray();

    public int GetScopeVersion(string normalizedScope)
        => scopeVersions.TryGetValue(normalizedScope, out var version) ? version : 0;

    public bool HasDirtyScope(string normalizedScope) => dirtyScopes.Contains(normalizedScope);

    /// <summary>
    /// With null, every dirty scope is cleared; otherwise only the listed ones are. IsDirty is left
    /// as it was in both cases.
    /// </summary>
    public void ClearDirtyScopes(IEnumerable<string>? normalizedScopes = null)
    {
        if (normalizedScopes == null)
        {
            dirtyScopes.Clear();
            return;
        }

        foreach (var scope in normalizedScopes)
            dirtyScopes.Remove(scope);
    }

    public string Touch(string normalizedScope, bool markDirty = true)
    {
        scopeVersions[normalizedScope] = scopeVersions.TryGetValue(normalizedScope, out var current) ? current + 1 : 1;
        // "saved" and "reset" still raise their counter but never enter the dirty set or set
        // IsDirty.
        if (markDirty && !string.Equals(normalizedScope, "saved", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(normalizedScope, "reset", StringComparison.OrdinalIgnoreCase))
        {
            dirtyScopes.Add(normalizedScope);
            IsDirty = true;
        }

        return normalizedScope;
    }

    public void MarkDirtyFlag() => IsDirty = true;

    public void MarkSaved()
    {
        IsDirty = false;
        dirtyScopes.Clear();
    }

    public void ResetVersionsAndDirty()
    {
        scopeVersions.Clear();
        dirtyScopes.Clear();
        IsDirty = false;
    }
}
