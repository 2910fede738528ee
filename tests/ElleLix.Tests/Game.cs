using System.Globalization;
using System.Text.RegularExpressions;
using Cs2Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElleLix.Tests;

/// The stand-in server started as stubs/Cs2Server starts it, on a fresh game folder that holds drills.json and
/// the practice cfg, with its console output captured.
internal sealed class Game : IDisposable
{
    private readonly StringWriter _output = new();
    private readonly TextWriter _console = Console.Out;
    private Host _host;

    public Game()
    {
        Folder = Directory.CreateTempSubdirectory("ellelix-").FullName;
        Directory.CreateDirectory(Sellerex("drills"));
        Directory.CreateDirectory(Path.Combine(Folder, "csgo", "cfg"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "drills.json"), Sellerex("drills", "drills.json"));
        File.Copy(
            Path.Combine(AppContext.BaseDirectory, "sellerex_practice.cfg"),
            Path.Combine(Folder, "csgo", "cfg", "sellerex_practice.cfg"));
        Console.SetOut(_output);
        _host = new Host(Folder, "de_dust2");
    }

    public string Folder { get; }

    // The log is written from another thread, under the lock of the console's writer.
    public string Output
    {
        get
        {
            lock (Console.Out) return _output.ToString();
        }
    }

    public string Sellerex(params string[] parts) => Path.Combine([Folder, "csgo", "addons", "sellerex", .. parts]);

    /// Runs console lines and returns what they printed.
    public string Run(params string[] lines)
    {
        var start = Output.Length;
        foreach (var line in lines) _host.Run(line);
        return Output[start..];
    }

    /// Restarts the server on the same folder, as an operator does after a bot profile was staged.
    public void Restart()
    {
        _host.Dispose();
        _host = new Host(Folder, "de_dust2");
    }

    /// The output with the whole log: the server is stopped so that no log line is still queued.
    public string Log()
    {
        _host.Dispose();
        return Output;
    }

    /// A player's x, y, z, pitch and yaw from the status lines.
    public float[] Pose(string player)
    {
        var match = Regex.Match(Run("status"), $@"\[status\] {player} .* at \((\S+) (\S+) (\S+)\) view \((\S+) (\S+)\)");
        return match.Groups.Values.Skip(1).Select(group => float.Parse(group.Value, CultureInfo.InvariantCulture)).ToArray();
    }

    public void WritePlan(int durationMs, string step)
    {
        var path = Sellerex("human-brain", "action-plan.json");
        File.WriteAllText(path, $$"""
            {"purpose":"cs2-practice-action-plan","game_id":"cs2","practice_only":true,"tick_hz":64,"duration_ms":{{durationMs}},"steps":[{{step}}]}
            """);
        // A plan counts only when written after the rep was prepared, and the file system's clock is coarser.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
    }

    public void Dispose()
    {
        _host.Dispose();
        Console.SetOut(_console);
        Directory.Delete(Folder, recursive: true);
    }
}
