// Stand-in for the licence server (Supabase Auth + PostgREST) that always refuses: every sign-in is answered
// as a refused password sign-in (HTTP 400) and every other request as unauthorized (HTTP 401). It holds no keys
// and has no way to accept. Point RemoteLicenseService at it through TORMETOR_SUPABASE_URL.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenseServer;

/// <summary>Loopback HTTP server that refuses every licence request.</summary>
public sealed class LicenseServerStub : IDisposable
{
    private const string SignInPath = "/auth/v1/token";

    private const string RefusedSignInJson =
        "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid login credentials\"}";

    private const string RefusedRequestJson =
        "{\"error\":\"unauthorized\",\"error_description\":\"This licence server refuses every request\"}";

    private readonly HttpListener _listener;
    private readonly Task _loop;

    private LicenseServerStub(HttpListener listener, int port)
    {
        _listener = listener;
        Port = port;
        Url = $"http://127.0.0.1:{port}";
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>Port the server listens on (127.0.0.1).</summary>
    public int Port { get; }

    /// <summary>Base URL to hand to the client, e.g. "http://127.0.0.1:54321".</summary>
    public string Url { get; }

    /// <summary>Starts the server on 127.0.0.1; with <paramref name="port"/> 0 it takes a free port.</summary>
    public static LicenseServerStub Start(int port = 0)
    {
        // A free port is found by binding port 0; another process may take it before HttpListener does, so retry.
        for (var attempt = 0; ; attempt++)
        {
            var chosen = port != 0 ? port : FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try
            {
                listener.Start();
                return new LicenseServerStub(listener, chosen);
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                listener.Close();
            }
        }
    }

    /// <summary>Stops listening and waits for the serving loop to end.</summary>
    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // The loop ends by the listener's closing; nothing else to report.
        }
    }

    public void Dispose() => Stop();

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            try
            {
                Refuse(context);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The client went away before the answer was written.
            }
        }
    }

    private static void Refuse(HttpListenerContext context)
    {
        var isSignIn = string.Equals(context.Request.Url?.AbsolutePath.TrimEnd('/'), SignInPath, StringComparison.Ordinal);
        var body = Encoding.UTF8.GetBytes(isSignIn ? RefusedSignInJson : RefusedRequestJson);

        var response = context.Response;
        response.StatusCode = isSignIn ? (int)HttpStatusCode.BadRequest : (int)HttpStatusCode.Unauthorized;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
