// Stand-in for CounterStrikeSharp.API's Server and Utilities: only what the ElleLix plugin calls, answered
// by the stand-in game in StandInGame.cs.
using CounterStrikeSharp.API.Core;

namespace CounterStrikeSharp.API;

public static class Server
{
    public static string GameDirectory => StandInGame.GameDirectory;
    public static string MapName => StandInGame.MapName;
    public static float CurrentTime => StandInGame.Now;

    public static void ExecuteCommand(string command) => StandInGame.Execute(command);

    public static void PrintToConsole(string message) => Console.WriteLine($"[console] {message}");
}

public static class Utilities
{
    public static List<CCSPlayerController> GetPlayers() => [.. StandInGame.Players];
}
