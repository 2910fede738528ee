// Stand-in for CounterStrikeSharp.API's core types: only what the ElleLix plugin calls, wired to the
// stand-in game in StandInGame.cs instead of a CS2 server.
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

namespace CounterStrikeSharp.API.Core;

public abstract class BasePlugin
{
    protected BasePlugin() => Logger = StandInGame.CreateLogger(GetType().FullName!);

    public abstract string ModuleName { get; }
    public abstract string ModuleVersion { get; }
    public abstract string ModuleAuthor { get; }
    public ILogger Logger { get; }

    public virtual void Load(bool hotReload)
    {
    }

    public void RegisterListener<T>(T handler) where T : Delegate => StandInGame.Handlers.Add(handler);

    /// <summary>
    /// The hook mode is ignored: the handler only joins StandInGame's list, where Fire finds it by
    /// its event type.
    /// </summary>
    public void RegisterEventHandler<T>(GameEventHandler<T> handler, HookMode hookMode) where T : GameEvent =>
        StandInGame.Handlers.Add(handler);

    public Modules.Timers.Timer AddTimer(float interval, Action callback, TimerFlags flags = 0) =>
        StandInGame.AddTimer(interval, callback, flags);
}

public static class Listeners
{
    public delegate void OnMapStart(string mapName);

    public delegate void OnTick();
}

public delegate HookResult GameEventHandler<in T>(T @event, GameEventInfo info) where T : GameEvent;

public enum HookMode
{
    Post,
}

public enum HookResult
{
    Continue,
}

public sealed class GameEventInfo
{
}

public abstract class GameEvent
{
    public CCSPlayerController? Userid { get; init; }
}

public sealed class EventPlayerDeath : GameEvent;

public sealed class EventRoundStart : GameEvent;

public sealed class EventPlayerSpawn : GameEvent;

public sealed class CCSPlayerController
{
    internal CCSPlayerController(string name, bool isBot, CsTeam team)
    {
        PlayerName = name;
        IsBot = isBot;
        Team = team;
        PlayerPawn = new PawnHandle(new CCSPlayerPawn(this));
    }

    public string PlayerName { get; }
    public bool IsBot { get; }
    public CsTeam Team { get; internal set; }

    // False once the player has been kicked; its pawn goes with it.
    public bool IsValid { get; internal set; } = true;
    public PawnHandle PlayerPawn { get; }

    /// <summary>
    /// Only writes to standard output with the player's name; CounterStrikeSharp shows the message
    /// in that player's chat.
    /// </summary>
    public void PrintToChat(string message) => Console.WriteLine($"[chat to {PlayerName}] {message}");

    public void PrintToCenter(string message) => Console.WriteLine($"[center to {PlayerName}] {message}");

    /// <summary>
    /// Only adds the name to the pawn's item list that Status prints; CounterStrikeSharp gives the
    /// player the item.
    /// </summary>
    public void GiveNamedItem(string item) => PlayerPawn.Value.Items.Add(item);

    public void RemoveWeapons() => PlayerPawn.Value.Items.Clear();

    public void ExecuteClientCommand(string command) => Console.WriteLine($"[client {PlayerName}] {command}");
}

public sealed class PawnHandle(CCSPlayerPawn pawn)
{
    public CCSPlayerPawn Value { get; } = pawn;
}

public sealed class CCSPlayerPawn
{
    internal CCSPlayerPawn(CCSPlayerController controller) => Controller = controller;

    internal CCSPlayerController Controller { get; }
    internal Vector Velocity { get; set; } = new(0, 0, 0);
    internal List<string> Items { get; } = [];

    public bool IsValid => Controller.IsValid;

    // 0 is alive.
    public byte LifeState { get; internal set; } = 1;
    public Vector AbsOrigin { get; internal set; } = new(0, 0, 0);
    public QAngle EyeAngles { get; private set; } = new(0, 0, 0);
    public PawnMovementServices MovementServices { get; } = new();

    // A null argument keeps that part as it is. Values are copied, so a caller's shared vector is never moved.
    public void Teleport(Vector? position, QAngle? angles, Vector? velocity)
    {
        if (position != null) AbsOrigin = new Vector(position.X, position.Y, position.Z);
        if (angles != null) EyeAngles = new QAngle(angles.X, angles.Y, angles.Z);
        if (velocity != null) Velocity = new Vector(velocity.X, velocity.Y, velocity.Z);
    }
}

public sealed class PawnMovementServices
{
    public PawnButtons Buttons { get; } = new();
}

public sealed class PawnButtons
{
    // [0] is the mask of buttons held now.
    public ulong[] ButtonStates { get; } = new ulong[3];
}
