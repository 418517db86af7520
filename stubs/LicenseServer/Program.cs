// Stand-in for the licence server that always refuses: starts LicenseServerStub on the port given as the
// first argument (default 54321), prints its URL and serves until Ctrl+C.
namespace LicenseServer;

public static class Program
{
    private const int DefaultPort = 54321;

    public static int Main(string[] args)
    {
        var port = DefaultPort;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
        {
            Console.Error.WriteLine($"Usage: LicenseServer [port]   (default {DefaultPort}, 0 = any free port)");
            return 2;
        }

        using var stopped = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stopped.Set();
        };

        using var server = LicenseServerStub.Start(port);
        Console.WriteLine(server.Url);
        Console.WriteLine("Licence server stand-in: refuses every request. Ctrl+C to stop.");
        stopped.Wait();
        return 0;
    }
}
