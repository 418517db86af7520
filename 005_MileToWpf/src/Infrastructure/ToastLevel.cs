using Velopack;
using Velopack.Sources;
using NuGet.Versioning;
using MileTo.Domain.Licensing;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Severity of a toast notification.
/// </summary>
public enum ToastLevel
{
    Info,
    Warning,
    Error,
    Success
}
