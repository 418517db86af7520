namespace MileTo;

using System;

/// <summary>
/// Datos del evento de cambio de sesión de proyecto (presets, inputs, datasets biblioteca).
/// </summary>
public sealed class ProjectSessionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Scope defaults to "unknown" and Reason defaults to the trimmed Scope, so neither is ever
    /// blank; the timestamp is taken when the event object is built.
    /// </summary>
    public ProjectSessionChangedEventArgs(ProjectSessionChangeKind kind, string scope, string reason, bool isDirty)
    {
        this.Kind = kind;
        this.Scope = string.IsNullOrWhiteSpace(scope) ? "unknown" : scope.Trim();
        this.Reason = string.IsNullOrWhiteSpace(reason) ? this.Scope : reason.Trim();
        this.IsDirty = isDirty;
        this.TimestampUtc = DateTime.UtcNow;
    }

    public ProjectSessionChangeKind Kind { get; }

    public string Scope { get; }

    public string Reason { get; }

    public bool IsDirty { get; }

    public DateTime TimestampUtc { get; }
}
