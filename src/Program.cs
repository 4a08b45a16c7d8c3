using System.IO;
using System.Text.Json;
using Cross_platform.Net;
using Cross_platform.Server.Database;

namespace Cross_platform.Server;

/// <summary>
/// The start: settings, store, the host on UDP, backups beside it, and the operator's console.
/// Ctrl+C (or <c>quit</c>) stops the loop, which saves every character before the process exits.
/// </summary>
public static class Program
{
    /// <summary>How often DataBackup zips the data folder.</summary>
    static readonly TimeSpan BackupInterval = TimeSpan.FromHours(1);

    public static int Main(string[] args)
    {
        // The settings file is the first argument; without one, server.json beside the program.
        var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "server.json");
        var config = LoadConfig(path);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Serve(config, stop, Console.In);
        return 0;
    }

    /// <summary>The settings in a JSON file; the defaults when there is no such file.</summary>
    public static ServerConfig LoadConfig(string path)
    {
        if (!File.Exists(path))
        {
            Console.WriteLine($"[Server] no settings at {path}; using the defaults");
            return new ServerConfig();
        }
        return JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path)) ?? new ServerConfig();
    }

    /// <summary>The store the settings name: the external database when set, else JSON under the data folder.</summary>
    public static IGameStore OpenStore(ServerConfig config)
        => config.Database.Length > 0 ? new PostgresGameStore(config.Database) : new JsonGameStore(config.DataDirectory);

    /// <summary>Run the server until <paramref name="stop"/> is cancelled, reading admin commands from <paramref name="input"/>.</summary>
    public static void Serve(ServerConfig config, CancellationTokenSource stop, TextReader input)
    {
        using var store = OpenStore(config);
        Console.WriteLine($"[Server] {config.ServerName}: store is {store.Description}");
        using var host = new ServerHost(config, store);
        host.AddTransport(new UdpServerTransport(config.Port, config.MaxConnections));
        Console.WriteLine($"[Server] map {config.MapName}, listening on UDP {config.Port}");

        var backups = DataBackup.RunPeriodic(config.DataDirectory, BackupInterval, stop.Token, Console.WriteLine);
        // A background thread, so a console that never answers can't hold the process open.
        new Thread(() => ReadConsole(host, stop, input)) { IsBackground = true, Name = "Console" }.Start();

        host.Run(stop.Token);
        backups.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>Each typed line runs on the host's thread; closed input leaves the server running.</summary>
    static void ReadConsole(ServerHost host, CancellationTokenSource stop, TextReader input)
    {
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            var text = line.Trim();
            if (text.Length == 0) continue;
            if (text is "quit" or "exit" or "stop") { stop.Cancel(); return; }
            host.Post(h => { foreach (var reply in ConsoleCommand(h, text)) Console.WriteLine(reply); });
        }
    }

    /// <summary>One console line: <c>zones</c>, or an admin command issued by the server itself.</summary>
    public static List<string> ConsoleCommand(ServerHost host, string text)
    {
        if (text.Equals("zones", StringComparison.OrdinalIgnoreCase))
        {
            var lines = host.AllZones.Select(z => $"{z.Name}: {z.World.Entities.Count} entities, " +
                $"{host.Sessions.Count(s => s.Zone == z && s.Entity != null)} player(s)").ToList();
            lines.Add($"{host.InstanceCount} dungeon instance(s) open");
            return lines;
        }
        return host.AdminCommand(text, null)
            ?? new List<string> { "Unknown command. " + ServerHost.AdminHelp.Replace("/", "") + ", zones, quit" };
    }
}
