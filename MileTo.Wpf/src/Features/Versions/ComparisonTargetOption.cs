namespace MileTo.Wpf.Features.Versions;

/// <summary>
/// Opción del combo de destino de la comparación: el estado actual del proyecto o una versión guardada.
/// </summary>
public sealed class ComparisonTargetOption
{
    private ComparisonTargetOption(VersionRowVm? version)
    {
        Version = version;
    }

    /// <summary>Versión guardada; null en la opción de estado actual.</summary>
    public VersionRowVm? Version { get; }

    public bool IsCurrentState => Version is null;

    public string Label => Version is null
        ? "Estado actual"
        : $"{Version.Codigo} · {Version.Nombre}";

    public static ComparisonTargetOption CreateCurrentState() => new(null);

    public static ComparisonTargetOption FromVersion(VersionRowVm version) => new(version);

    public override string ToString() => Label;
}
