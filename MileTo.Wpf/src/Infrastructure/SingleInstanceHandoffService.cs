/*
 * Lets one process pass a file path to a process that is listening on a local named pipe. The pipe
 * name is built once from a fixed base plus ProductPaths.InstanceNameSuffix(). Start stores the
 * handler and runs ListenAsync on the thread pool. The listener accepts one client at a time,
 * reads its whole text, trims it, and awaits the handler on the WPF dispatcher. The sending side
 * calls TryExtractOpenProjectPath on its arguments and then TrySendOpenProjectRequest, which
 * returns false if no listener connects within the timeout or the write fails. Stop cancels the
 * listener and clears the handler.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;

namespace MileTo.Wpf.Infrastructure;

public static class SingleInstanceHandoffService
{
    private const string PipeNameBase = "MileTo_SingleInstance_Handoff";
    private static readonly Lazy<string> pipeName = new(() => PipeNameBase + ProductPaths.InstanceNameSuffix());
    private static readonly IProjectFileFormatDetector formatDetector = new ProjectFileFormatDetector();
    private static CancellationTokenSource? cancellationTokenSource;
    private static Func<string, Task>? openProjectHandler;

    private static string PipeName => pipeName.Value;

    /// <summary>
    /// A null handler throws before any state is changed. The listen loop is started without being
    /// awaited.
    /// </summary>
    public static void Start(Func<string, Task> handler)
    {
        openProjectHandler = handler ?? throw new ArgumentNullException(nameof(handler));
        cancellationTokenSource = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(cancellationTokenSource.Token));
    }

    /// <summary>
    /// Cancelling makes WaitForConnectionAsync throw OperationCanceledException, which ends the
    /// listen loop.
    /// </summary>
    public static void Stop()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        openProjectHandler = null;
    }

    /// <summary>
    /// Returns the first argument that names an existing file and is either a format the detector
    /// recognizes or has a .qcreq extension. Directories fail File.Exists and are skipped. A null
    /// args array is treated as empty.
    /// </summary>
    public static bool TryExtractOpenProjectPath(string[] args, out string path)
    {
        foreach (var arg in args ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(arg) || !File.Exists(arg))
            {
                continue;
            }

            var format = formatDetector.Detect(arg);
            if (format != ProjectFileFormat.Unknown ||
                arg.EndsWith(".qcreq", StringComparison.OrdinalIgnoreCase))
            {
                path = arg;
                return true;
            }
        }

        path = string.Empty;
        return false;
    }

    public static bool TrySendOpenProjectRequest(string path, int timeoutMilliseconds = 1500)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.None);
            // Connect throws a TimeoutException once the timeout elapses with no listener; the
            // catch turns that into false.
            client.Connect(timeoutMilliseconds);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(path);
            writer.Flush();
            // Waits until the listener has read every byte before the client is disposed and the
            // pipe closes.
            client.WaitForPipeDrain();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A new single-instance server is created and disposed on each pass, so each
            // connection gets a fresh pipe.
            using var server = new NamedPipeServerStream(
                PipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: false);
                // ReadToEndAsync completes when the client closes its end. Trim strips the newline
                // that WriteLine added, so "C:\a.qce\r\n" becomes "C:\a.qce".
                var path = (await reader.ReadToEndAsync().ConfigureAwait(false)).Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // The handler is copied to a local so that a concurrent Stop clearing the field
                // cannot null it between the check and the call.
                var handler = openProjectHandler;
                if (handler is null || System.Windows.Application.Current?.Dispatcher is null)
                {
                    continue;
                }

                // InvokeAsync yields the handler's Task, and the second await waits for it. The
                // next connection is therefore accepted only after the open completes. Exceptions
                // the handler throws fall into the catch below and are ignored.
                await (await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => handler(path)).Task.ConfigureAwait(false)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Ignore malformed handoff payloads.
            }
        }
    }
}
