/*
 * Four toast levels: Info, Warning, Error and Success.
 */
using Velopack;
using Velopack.Sources;
using NuGet.Versioning;

namespace MileTo.Wpf.Infrastructure;

public enum ToastLevel
{
    Info,
    Warning,
    Error,
    Success
}
