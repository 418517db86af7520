/*
 * Routes log calls at four severities to one replaceable delegate. Nothing is logged until Sink is
 * assigned, and failures inside the sink never reach the caller.
 */
namespace MileTo;

public static class AppLog
{
    public static Action<AppLogSeverity, string, string, Exception?, IReadOnlyDictionary<string, string>?>? Sink { get; set; }

    public static void Info(string context, string message, IReadOnlyDictionary<string, string>? properties = null)
        => Emit(AppLogSeverity.Info, context, message, null, properties);

    public static void Warning(string context, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Emit(AppLogSeverity.Warning, context, message, ex, properties);

    public static void Error(string context, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Emit(AppLogSeverity.Error, context, message, ex, properties);

    public static void Critical(string context, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Emit(AppLogSeverity.Critical, context, message, ex, properties);

    private static void Emit(AppLogSeverity severity, string context, string message, Exception? ex, IReadOnlyDictionary<string, string>? properties)
    {
        // Sink is read once into a local, so a concurrent reset to null between the check and the
        // call cannot cause a null invocation.
        var sink = Sink;
        if (sink == null) return;
        try
        {
            // A null context or message reaches the sink as an empty string, and any exception the
            // sink throws is swallowed.
            sink(severity, context ?? "", message ?? "", ex, properties);
        }
        catch
        {
        }
    }
}
