// Stand-in for the CS2 dedicated server, which cannot be had here: one human and the bots that commands add,
// a flat floor at z = 0, a clock that moves only when told to, and rounds that restart after a death. It does
// the game's part that the ElleLix plugin relies on, and no more.
using System.Globalization;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;
using Timer = CounterStrikeSharp.API.Modules.Timers.Timer;
using TimerFlags = CounterStrikeSharp.API.Modules.Timers.TimerFlags;

namespace CounterStrikeSharp.API;

public static class StandInGame
{
    private const int TicksPerSecond = 64;

    private static readonly List<Timer> Timers = [];
    private static readonly Dictionary<string, string> Settings = new(StringComparer.OrdinalIgnoreCase);
    private static ILoggerFactory? _logs;
    private static Timer? _roundRestart;

    internal static readonly List<Delegate> Handlers = [];
    internal static readonly List<CCSPlayerController> Players = [];
    internal static string GameDirectory { get; private set; } = "";
    internal static string MapName { get; private set; } = "";

    // Starts above 0, as a server's clock does.
    internal static float Now { get; private set; } = 1f;

    public static CCSPlayerController Human { get; private set; } = null!;

    /// A fresh game on a game folder: no plugins, no timers, no settings, and the human on no team.
    public static void Reset(string gameDirectory)
    {
        Shutdown();
        Handlers.Clear();
        Timers.Clear();
        Settings.Clear();
        Players.Clear();
        _roundRestart = null;
        GameDirectory = gameDirectory;
        Now = 1f;
        Human = new CCSPlayerController("Player", false, CsTeam.None);
        Players.Add(Human);
        _logs = LoggerFactory.Create(builder => builder.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled;
        }));
    }

    /// Writes out the log lines still queued.
    public static void Shutdown()
    {
        _logs?.Dispose();
        _logs = null;
    }

    internal static ILogger CreateLogger(string category) => _logs!.CreateLogger(category);

    internal static Timer AddTimer(float interval, Action callback, TimerFlags flags)
    {
        var timer = new Timer(interval, callback, flags, Now + interval);
        Timers.Add(timer);
        return timer;
    }

    public static void ChangeLevel(string map)
    {
        MapName = map;
        // Unlike a real changelevel, no map loads: the name is set, the map-start listeners run
        // and a round starts, all within this call.
        foreach (var listener in Handlers.OfType<Listeners.OnMapStart>().ToList()) listener(map);
        StartRound();
    }

    public static void JoinTeam(CsTeam team)
    {
        Human.Team = team;
        Human.PlayerPawn.Value.LifeState = 0;
        Fire(new EventPlayerSpawn { Userid = Human });
    }

    public static void Kill(CCSPlayerController player)
    {
        player.PlayerPawn.Value.LifeState = 1;
        Fire(new EventPlayerDeath { Userid = player });
        // A death ends the round; the next one starts after the restart delay.
        if (_roundRestart is null)
        {
            var delay = Settings.TryGetValue("mp_round_restart_delay", out var value) ? value : "7";
            _roundRestart = AddTimer(float.Parse(delay, CultureInfo.InvariantCulture), StartRound, 0);
        }
    }

    public static void Wait(float seconds)
    {
        // Unlike a running server, the clock moves only here, in whole 64 Hz ticks rounded from
        // the seconds: wait 1.4 runs 90 ticks (89.6 rounded) and wait 0.2 runs 13 (12.8 rounded).
        for (var tick = 0; tick < (int)MathF.Round(seconds * TicksPerSecond); tick++)
        {
            Tick();
        }
    }

    private static void Tick()
    {
        const float step = 1f / TicksPerSecond;
        Now += step;
        foreach (var listener in Handlers.OfType<Listeners.OnTick>().ToList()) listener();

        foreach (var pawn in Players.Select(player => player.PlayerPawn.Value))
        {
            var origin = pawn.AbsOrigin;
            if (pawn.LifeState == 0)
            {
                // Pawns move only by the velocity last given through Teleport, only while alive,
                // and with nothing to collide with.
                origin = new Vector(origin.X + pawn.Velocity.X * step, origin.Y + pawn.Velocity.Y * step, origin.Z);
            }

            // The floor is flat at z = 0: whatever is above or below it is put onto it.
            pawn.AbsOrigin = new Vector(origin.X, origin.Y, 0);
        }

        foreach (var timer in Timers.Where(timer => timer.Due <= Now).ToList())
        {
            if (timer.Killed)
            {
                Timers.Remove(timer);
                continue;
            }

            if (timer.Flags.HasFlag(TimerFlags.REPEAT)) timer.Due += timer.Interval;
            else Timers.Remove(timer);
            timer.Callback();
        }
    }

    private static void StartRound()
    {
        _roundRestart = null;
        var playing = Players.Where(player => player.Team is CsTeam.Terrorist or CsTeam.CounterTerrorist).ToList();
        // The dead live again where they are.
        foreach (var player in playing) player.PlayerPawn.Value.LifeState = 0;
        Fire(new EventRoundStart());
        foreach (var player in playing) Fire(new EventPlayerSpawn { Userid = player });
    }

    private static void Fire<T>(T @event) where T : GameEvent
    {
        foreach (var handler in Handlers.OfType<GameEventHandler<T>>().ToList()) handler(@event, new GameEventInfo());
    }

    /// Runs server commands separated by ';', as a server console does.
    internal static void Execute(string commands)
    {
        foreach (var command in commands.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            Console.WriteLine($"[server] {command}");
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var argument = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "bot_add_t":
                case "bot_add_ct":
                    var team = words[0] == "bot_add_t" ? CsTeam.Terrorist : CsTeam.CounterTerrorist;
                    var bot = new CCSPlayerController(argument ?? "Bot" + Players.Count, true, team);
                    bot.PlayerPawn.Value.LifeState = 0;
                    Players.Add(bot);
                    break;
                case "bot_kick":
                    foreach (var kicked in Players.Where(player => player.IsBot).ToList())
                    {
                        kicked.IsValid = false;
                        Players.Remove(kicked);
                    }

                    break;
                case "changelevel" when argument != null:
                    ChangeLevel(argument);
                    break;
                case "exec" when argument != null:
                    var path = Path.Combine(GameDirectory, "csgo", "cfg", argument);
                    if (!File.Exists(path))
                    {
                        Console.WriteLine($"[server] exec: couldn't exec {argument}");
                        break;
                    }

                    foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
                    {
                        if (line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal)) Execute(line);
                    }

                    break;
                default:
                    // Any other command with an argument is only kept as a setting, read back only
                    // for mp_round_restart_delay; a command such as bot_stop does nothing here.
                    if (argument != null) Settings[words[0]] = argument;
                    break;
            }
        }
    }

    /// Each player: team, alive, position, view and items.
    public static void Status()
    {
        foreach (var player in Players)
        {
            var pawn = player.PlayerPawn.Value;
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "[status] {0} {1} {2} at ({3:0.#} {4:0.#} {5:0.#}) view ({6:0.#} {7:0.#}) items: {8}",
                player.PlayerName, player.Team, pawn.LifeState == 0 ? "alive" : "dead",
                pawn.AbsOrigin.X, pawn.AbsOrigin.Y, pawn.AbsOrigin.Z, pawn.EyeAngles.X, pawn.EyeAngles.Y,
                string.Join(' ', pawn.Items)));
        }
    }
}
