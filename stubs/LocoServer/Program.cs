// Stand-in for the Loco3 server (the outside loading/stability program can't be had here): its HTTP API as the plug-in calls it.
// Start: mono LocoServer.exe <port> [dataFolder]   (dataFolder defaults to the "data" folder beside the exe)
// Listens on http://127.0.0.1:<port>/ and http://localhost:<port>/ (the plug-in addresses localhost) and prints
// "LocoServer listening on http://127.0.0.1:<port>/" on stdout once ready; request logs go to stderr.
// Stops on a line "exit" on stdin, or when killed. A closed stdin does NOT stop it, so it can run in the background.
using System.Net;
using System.Threading;

namespace LocoServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
        {
            Console.Error.WriteLine("Usage: LocoServer <port> [dataFolder]");
            return 2;
        }

        var dataFolder = args.Length > 1
            ? Path.GetFullPath(args[1])
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        var prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"LocoServer could not listen on port {port}: {ex.Message}");
            return 1;
        }

        new Thread(WatchStandardInput) { IsBackground = true }.Start();

        var api = new LocoApi(dataFolder);
        Console.WriteLine($"LocoServer listening on {prefix}");
        Console.Out.Flush();

        while (true)
        {
            var context = listener.GetContext();
            api.Handle(context);
        }
    }

    private static void WatchStandardInput()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (string.Equals(line.Trim(), "exit", StringComparison.OrdinalIgnoreCase))
                Environment.Exit(0);
        }
    }
}
